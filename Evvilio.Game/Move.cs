/*
 * One checker step using a die; Bar and Off lie outside points 1–24.
 */
namespace Evvilio.Game;

public sealed record Move(int From, int To, int Die, bool Hit = false)
{
    public const int Bar = 25;
    public const int Off = 0;
}
