using System.Globalization;
using System.Runtime.InteropServices;

namespace Evvilio.Client;

/// <summary>
/// Window slots on this computer, each one a named mutex held by its window's process. Normal
/// windows take indexes 0-2, development windows the DevelopmentWindow.Limit indexes from 3 on.
/// </summary>
internal static class GameInstanceSlot
{
    private const int FirstDevelopmentIndex = 3;

    [DllImport("user32.dll", EntryPoint = "MessageBoxW", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern int MessageBox(nint owner, string text, string caption, uint type);

    /// <summary>Takes the lowest free slot of the window's kind; null when all are held.</summary>
    public static Mutex? TryAcquire(out int instanceIndex, bool developmentWindow)
    {
        int first = developmentWindow ? FirstDevelopmentIndex : 0;
        int end = developmentWindow ? FirstDevelopmentIndex + DevelopmentWindow.Limit : FirstDevelopmentIndex;
        for (instanceIndex = first; instanceIndex < end; instanceIndex++)
        {
            if (TryHold(FormattableString.Invariant($"{instanceIndex}")) is { } slot) return slot;
        }

        instanceIndex = 0;
        return null;
    }

    /// <summary>One slot per side of a test pair, so each side opens once.</summary>
    public static Mutex? TryAcquirePair(DevelopmentWindow.Pair pair) => TryHold(pair.ProfileKey);

    public static void ShowLimit(bool developmentWindow)
    {
        if (developmentWindow)
            ShowMessage(
                FormattableString.Invariant($"All {DevelopmentWindow.Limit} test windows are already open."),
                FormattableString.Invariant($"כל {DevelopmentWindow.Limit} חלונות הבדיקה כבר פתוחים."));
        else
            ShowMessage(
                FormattableString.Invariant($"Evvilio is already open in {FirstDevelopmentIndex} windows on this computer."),
                FormattableString.Invariant($"Evvilio כבר פתוח ב-{FirstDevelopmentIndex} חלונות במחשב הזה."));
    }

    /// <summary>
    /// Also runs before Avalonia starts, so it uses the system message box on Windows and the error
    /// stream elsewhere. Hebrew is shown when the system interface language is Hebrew.
    /// </summary>
    public static void ShowMessage(string english, string hebrew)
    {
        bool inHebrew = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "he";
        string text = inHebrew ? hebrew : english;
        // MB_ICONINFORMATION, plus MB_RIGHT | MB_RTLREADING for Hebrew.
        if (OperatingSystem.IsWindows()) MessageBox(0, text, "Evvilio", inHebrew ? 0x180040u : 0x40u);
        else Console.Error.WriteLine(text);
    }

    private static Mutex? TryHold(string slot)
    {
        Mutex mutex = new(true, "Local\\EvvilioWindowSlot-" + slot, out bool created);
        if (created) return mutex;
        mutex.Dispose();
        return null;
    }
}
