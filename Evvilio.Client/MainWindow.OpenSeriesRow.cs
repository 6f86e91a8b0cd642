/*
 * Declares a private immutable record, nested in MainWindow, that bundles an id, host id and name,
 * target points, an expiry time, an availability flag and a pace string.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Win32;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Evvilio.Game;
using Evvilio.Update;

namespace Evvilio.Client;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Callers may omit the last two arguments, which then default to true and "normal"; being a
    /// record, two rows with equal field values compare equal.
    /// </summary>
    private sealed record OpenSeriesRow(
        string Id,
        string HostId,
        string HostName,
        int TargetPoints,
        DateTimeOffset ExpiresAt,
        bool Available = true,
        string Pace = "normal");
}
