// Stands in for the Evvilio game server and its website, which are outside this code: one process
// on 127.0.0.1 that keeps everything in memory. Start:
//   dotnet run --project stubs/Evvilio.ServerStub -- --port 5080 [--https-port 5443 --certificate <pfx>]
//     [--messages <file>] [--releases <dir>] [--development <accountName,...>] [--seed <n>]
using System.Net;
using Evvilio.ServerStub;

var builder = WebApplication.CreateBuilder(args);
var port = builder.Configuration.GetValue("port", 5080);
var httpsPort = builder.Configuration.GetValue<int?>("https-port");
var certificate = builder.Configuration["certificate"];
builder.WebHost.ConfigureKestrel(kestrel =>
{
    kestrel.Listen(IPAddress.Loopback, port);
    if (httpsPort is int secure)
        kestrel.Listen(IPAddress.Loopback, secure, listen => listen.UseHttps(
            certificate ?? throw new ArgumentException("--https-port needs --certificate <pfx>")));
});
var app = builder.Build();
Stub.Configure(builder.Configuration);
Stub.MapWebsite(app);
Stub.MapLobby(app);
Stub.MapFriends(app);
Stub.MapInvitations(app);
Stub.MapGames(app);
app.Run();
