using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using Evvilio.Build;
using Evvilio.Game;
using Evvilio.Update;

namespace Evvilio.Client;

public sealed partial class MainWindow : Window
{
    private sealed partial record FriendList
    {
        /// <summary>
        /// Backed by the field bdk; init-only, so the list is fixed once the record is built and
        /// changes go through a new instance made with a with-expression.
        /// </summary>
        public FriendRow[] Friends
        {
            get => bdk;
            init => bdk = value;
        }

        public string[] RequestedPlayers
        {
            get => bdl;
            init => bdl = value;
        }

        public bool AcceptsInvitations
        {
            get => bdm;
            init => bdm = value;
        }
    }

    private sealed record FriendPreview(string Contact, long Expires, string Proof, string Name);

    private sealed record FriendError(string ErrorCode);

    /// <summary>
    /// Derives from HttpRequestException so callers catching HTTP failures also catch friend
    /// request rejections, with the error code carried in Code.
    /// </summary>
    private sealed class FriendRequestException : HttpRequestException
    {
        public FriendRequestException(string code)
        {
            Code = code;
        }

        public string Code { get; }
    }

    private sealed record MessageButton(string Id, string Label, string Action, string Value, bool Primary);

    private sealed record LobbyMessage(
        string Id,
        int Revision,
        string Mode,
        string MinimumVersion,
        string Start,
        bool AutoUpdate,
        Dictionary<string, string> Pages,
        Dictionary<string, MessageButton[]> Buttons);

    /// <summary>
    /// Pairs one announcement with a separate game-wide minimum version string, distinct from the
    /// message's own MinimumVersion.
    /// </summary>
    private sealed record LobbyMessageFeed(LobbyMessage Message, string GameMinimum);

    /// <summary>
    /// Position is whole pixels while size is fractional; State holds the window state as a plain
    /// integer.
    /// </summary>
    private sealed record WindowPlacement(int X, int Y, double Width, double Height, int State);
}
