/*
 * Shows a circular portrait image in place of a text avatar when the key names one of 60 bundled
 * portraits, and shows the text otherwise. Decoded bitmaps go into a static cache shared by every
 * call.
 */
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Evvilio.Client;

internal static class AvatarPortrait
{
    /// <summary>
    /// Keys are checked before insertion, so this holds at most 60 bitmaps.
    /// </summary>
    private static readonly Dictionary<string, Bitmap> portraits = new(StringComparer.Ordinal);

    internal static void Show(TextBlock fallback, string avatar, string portrait)
    {
        fallback.Text = avatar;
        var circle = (fallback.Parent as Grid)?.Children.OfType<Ellipse>().FirstOrDefault();
        // Only "portrait-" plus two digits from 01 to 60 passes. "portrait-07" parses to 7, while
        // "portrait-00" and "portrait-61" fall back to text.
        if (portrait is not { Length: 11 } ||
            !portrait.StartsWith("portrait-", StringComparison.Ordinal) ||
            !char.IsAsciiDigit(portrait[9]) ||
            !char.IsAsciiDigit(portrait[10]) ||
            !int.TryParse(portrait.AsSpan(9), out int number) ||
            number < 1 ||
            number > 60)
        {
            if (circle != null) circle.IsVisible = false;
            fallback.IsVisible = true;
            return;
        }
        if (circle == null)
        {
            if (fallback.Parent is Border border)
            {
                // Detaching first matters because a control may have only one parent.
                border.Child = null;
                var ring = new Ellipse { IsHitTestVisible = false };
                circle = ring;
                border.Child = new Grid { Children = { fallback, ring } };
            }
        }
        // Any other parent type leaves only the text updated.
        if (circle == null) return;
        if (!portraits.TryGetValue(portrait, out var source))
        {
            using var stream = AssetLoader.Open(new Uri($"avares://Evvilio.Client/Assets/{portrait}.jpg"));
            portraits[portrait] = source = new Bitmap(stream);
        }
        // Reusing the brush avoids replacing the fill on repeated calls with one key.
        if (circle.Fill is not ImageBrush { Source: Bitmap shown } || !ReferenceEquals(shown, source))
        {
            circle.Fill = new ImageBrush { Source = source, Stretch = Stretch.UniformToFill };
        }
        fallback.IsVisible = false;
        circle.IsVisible = true;
    }
}
