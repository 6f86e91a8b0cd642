/*
 * Declares private data shapes nested in the main window: a friend preview and friend error code,
 * an HTTP exception subtype that carries a code string, lobby messages with per-page text and
 * button sets plus the reply to a button press, and a saved window placement.
 */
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
using Evvilio.Game;
using Evvilio.Update;

namespace Evvilio.Client;

public sealed partial class MainWindow : Window
{
    private sealed record FriendPreview(string Contact, long Expires, string Proof, string Name);

    private sealed record FriendError(string ErrorCode);

    /// <summary>
    /// Because it derives from HttpRequestException, any handler that catches HttpRequestException
    /// also catches this type.
    /// </summary>
    private sealed class FriendRequestException : HttpRequestException
    {
        /// <summary>
        /// The base parameterless constructor runs implicitly, so Message keeps its default text
        /// and the code is available only through Code.
        /// </summary>
        public FriendRequestException(string code)
        {
            Code = code;
        }

        /// <summary>
        /// Code is set once in the constructor and cannot change afterward.
        /// </summary>
        public string Code { get; }
    }

    /// <summary>
    /// The answer to a lobby message: which button of which message revision was pressed.
    /// </summary>
    private sealed record PostedMessageResult(string Id, int Revision, string ButtonId);

    private sealed record MessageButton(string Id, string Label, string Action, string Value, bool Primary);

    /// <summary>
    /// Pages and Buttons are separate string-keyed dictionaries, so a key present in one need not
    /// exist in the other.
    /// </summary>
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
    /// GameMinimum travels beside the message's own MinimumVersion as a second, independent string.
    /// </summary>
    private sealed record LobbyMessageFeed(LobbyMessage Message, string GameMinimum);

    /// <summary>
    /// Position is kept in whole numbers while size is kept as doubles; State is a plain int.
    /// </summary>
    private sealed record WindowPlacement(int X, int Y, double Width, double Height, int State);
}
