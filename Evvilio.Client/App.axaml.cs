/*
 * Starts the desktop client in one of two modes, chosen by command-line arguments. With
 * --self-test-game-view it opens a bare window and runs the game view's network regression once
 * that window has opened. It then writes either the checks or the error to the data folder and
 * exits with code 0 or 1. Otherwise it opens the main window, which tells the launcher it is
 * healthy. Unless --visual-qa is given, it also uploads queued crash reports and reports an
 * installed launch.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Evvilio.Game;
using Evvilio.Update;

namespace Evvilio.Client;

public partial class App:Avalonia.Application{
    public override void Initialize(){AvaloniaXamlLoader.Load(this);}
    public override void OnFrameworkInitializationCompleted(){
        if(ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop){
            if(Environment.GetCommandLineArgs().Contains("--self-test-game-view")){
                var window=new Window{Title="Evvilio isolated view regression",Width=1000,Height=750};
                desktop.MainWindow=window;
                // The regression runs from Opened, after the window is shown; a calling script can
                // read the exit code, 0 on success or 1 on any exception.
                window.Opened+=async(_,_)=>{
                    try{
                        var checks=await GameView.RunNetworkRegression(window);
                        Directory.CreateDirectory(ClientPaths.DataDirectory);
                        File.WriteAllText(Path.Combine(ClientPaths.DataDirectory,"game-view-regression.json"),JsonSerializer.Serialize(new{checks}));
                        Console.WriteLine("game_view_regression passed "+checks.Length);
                        desktop.Shutdown();
                    }catch(Exception exception){
                        Directory.CreateDirectory(ClientPaths.DataDirectory);
                        File.WriteAllText(Path.Combine(ClientPaths.DataDirectory,"game-view-regression-error.log"),exception.ToString());
                        Console.Error.WriteLine(exception);
                        desktop.Shutdown(1);
                    }
                };
                // Returning here skips the main window and its launch handlers.
                base.OnFrameworkInitializationCompleted();
                return;
            }
            var main=new MainWindow(Program.InstanceIndex,null);
            desktop.MainWindow=main;
            // The later Opened handlers are async lambdas, so they do not wait for each other and
            // run alongside one another after their first await.
            main.Opened+=(_,_)=>LauncherHealth.Ready();
            if(!Environment.GetCommandLineArgs().Contains("--visual-qa")){
                main.Opened+=async(_,_)=>await CrashQueue.UploadAsync();
                main.Opened+=async(_,_)=>await ReportDownloadLaunchAsync();
            }}
        base.OnFrameworkInitializationCompleted();}
    // Reports the start of an installed build (the launcher passes --installed when it runs from
    // Setup); a failed report is dropped.
    private static async Task ReportDownloadLaunchAsync(){
        if(!Environment.GetCommandLineArgs().Contains("--installed"))return;
        try{
            // The 10-second timeout bounds how long a report can hang; the response is disposed
            // unread.
            using var http=new HttpClient(new SessionIdentityHandler()){BaseAddress=ClientConnection.BaseAddress,Timeout=TimeSpan.FromSeconds(10)};
            using var response=await http.PostAsJsonAsync("api/client/launch-report",new{version=typeof(App).Assembly.GetName().Version!.ToString(3),installed=true});
        }catch(Exception){}}
}
