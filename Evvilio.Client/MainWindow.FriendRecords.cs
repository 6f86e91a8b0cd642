/*
 * Declares the immutable record types MainWindow uses for online players, account game history and
 * friend lists; only FriendRow derives a value from its fields.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using Avalonia.Threading;
using Evvilio.Game;
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Formats.Asn1;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using Timer = System.Timers.Timer;

namespace Evvilio.Client;

public sealed partial class MainWindow : Window
{
    private sealed record OnlinePlayer(string Id, string Name, string Avatar, int Rating, DateTimeOffset SeenAt);

    /// <summary>
    /// OpponentId and AcceptsInvitations are optional, so callers can omit them; AcceptsInvitations
    /// then defaults to true.
    /// </summary>
    private sealed record HistoryGame(string Id, int OpponentRating, string Opponent, string OpponentAvatar, string Result, int Points, string Reason, string PlayedAt,
        string? OpponentId = null, bool AcceptsInvitations = true);
    private sealed record AccountHistory(int Rating, HistoryGame[] Games);
    private sealed record FriendPlayer(string Name, string Avatar, string Portrait, int Rating);
    private sealed record PendingFriend(string Id, FriendPlayer Player);
    /// <summary>
    /// The trailing parameters default to false or null, so a row can be built from the first six
    /// values alone.
    /// </summary>
    private sealed record FriendRow(string Id, string FriendId, string? Name, string? Contact, bool EnteredGame, bool Online,
        bool Registered = false, FriendPlayer? Player = null, bool Incoming = false, string? Status = null)
    {
        /// <summary>
        /// A Name that differs from Player.Name shows both, so Name "Bo" with Player.Name "Robert"
        /// gives "Bo / Robert"; no Name and no Player gives "—".
        /// </summary>
        public string DisplayName => Name is not null
            ? Player is not null && Name != Player.Name ? $"{Name} / {Player.Name}" : Name
            : Player?.Name ?? "—";
    };

    /// <summary>
    /// AcceptsInvitations defaults to true when omitted.
    /// </summary>
    private sealed record FriendList(FriendRow[] Friends, string[] RequestedPlayers, bool AcceptsInvitations = true);
}
