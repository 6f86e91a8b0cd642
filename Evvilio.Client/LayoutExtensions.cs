/*
 * Fluent helpers that set a control's Grid row or column and return that same control, so
 * placement can be chained.
 */
using Avalonia.Controls;

namespace Evvilio.Client;

internal static class LayoutExtensions
{
    public static T WithRow<T>(this T control, int row) where T : Control
    {
        Grid.SetRow(control, row);
        return control;
    }

    public static T WithColumn<T>(this T control, int column) where T : Control
    {
        Grid.SetColumn(control, column);
        return control;
    }
}
