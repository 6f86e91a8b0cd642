/*
 * Draws a pair of dice as two 42-pixel rounded squares placed side by side, with a 12-pixel gap
 * between them (3+42=45 up to 57). Render reads Die1 and Die2 and chooses between two empty faces
 * and two faces with pips.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Evvilio.Client;

public sealed class DiceControl : Control
{
    /// <summary>
    /// These are plain properties that do not request a redraw themselves, so new values appear
    /// only on the next Render.
    /// </summary>
    public int Die1 { get; set; }
    public int Die2 { get; set; }

    public override void Render(DrawingContext context)
    {
        base.Render(context);
        // Only Die1 is tested. A zero there blanks both faces, whatever Die2 holds.
        if (Die1 == 0) { DrawEmpty(context, new Rect(3, 3, 42, 42)); DrawEmpty(context, new Rect(57, 3, 42, 42)); return; }
        DrawDie(context, new Rect(3, 3, 42, 42), Die1);
        DrawDie(context, new Rect(57, 3, 42, 42), Die2);
    }

    private static void DrawEmpty(DrawingContext c, Rect r)
    {
        c.FillRectangle(new SolidColorBrush(Color.Parse("#31444B")), r, 8);
        c.DrawRectangle(null, new Pen(new SolidColorBrush(Color.Parse("#789098"))), r, 8, 8);
    }
    private static void DrawDie(DrawingContext c, Rect r, int value)
    {
        c.FillRectangle(new SolidColorBrush(Color.Parse("#FFF4DB")), r, 8);
        // Pips sit 11 pixels in from each edge. For r=(3,3,42,42), the top-left pip is at (14,14),
        // the bottom-right at (34,34) and the center at (24,24). Any value other than 1 to 5,
        // including 0 in Die2, draws the six-pip layout.
        Point[] points = value switch
        {
            1 => [r.Center],
            2 => [new(r.X + 11, r.Y + 11), new(r.Right - 11, r.Bottom - 11)],
            3 => [new(r.X + 11, r.Y + 11), r.Center, new(r.Right - 11, r.Bottom - 11)],
            4 => [new(r.X + 11, r.Y + 11), new(r.Right - 11, r.Y + 11), new(r.X + 11, r.Bottom - 11), new(r.Right - 11, r.Bottom - 11)],
            5 => [new(r.X + 11, r.Y + 11), new(r.Right - 11, r.Y + 11), r.Center, new(r.X + 11, r.Bottom - 11), new(r.Right - 11, r.Bottom - 11)],
            _ => [new(r.X + 11, r.Y + 11), new(r.X + 11, r.Center.Y), new(r.X + 11, r.Bottom - 11), new(r.Right - 11, r.Y + 11), new(r.Right - 11, r.Center.Y), new(r.Right - 11, r.Bottom - 11)]
        };
        foreach (Point p in points) c.DrawEllipse(new SolidColorBrush(Color.Parse("#17222A")), null, p, 3.2, 3.2);
    }
}
