/*
 * Defines fixed player ranks, each with a minimum point score, and looks up a rank by score or by
 * display name. Rank lookup by score depends on All being in ascending MinimumPoints order.
 */
namespace Evvilio.Game;

/// <summary>
/// Progression band reached at a minimum number of points.
/// </summary>
public sealed record PlayerRank(
    string Name,
    int MinimumPoints,
    string Icon,
    string Color,
    string EngineLevel
);

public static class PlayerRanks
{
    public static readonly PlayerRank Beginner = new(
        "Beginner",
        0,
        "◆",
        "#78909C",
        "Beginner"
    );

    public static readonly PlayerRank Casual = new(
        "Casual Player",
        400,
        "●",
        "#5C9FB3",
        "Casual"
    );

    public static readonly PlayerRank Intermediate = new(
        "Intermediate",
        600,
        "▲",
        "#2E9F72",
        "Intermediate"
    );

    public static readonly PlayerRank Advanced = new(
        "Advanced",
        900,
        "★",
        "#D18B31",
        "Advanced"
    );

    public static readonly PlayerRank Expert = new(
        "Expert",
        1300,
        "♛",
        "#9B6DE3",
        "Expert"
    );

    public static readonly PlayerRank WorldClass = new(
        "World Class",
        1800,
        "♜",
        "#C45EDB",
        "WorldClass"
    );

    public static readonly PlayerRank Grandmaster = new(
        "Grandmaster",
        5000,
        "♚",
        "#E0AD45",
        "Grandmaster"
    );

    /// <summary>
    /// Kept in ascending MinimumPoints order, which FromPoints relies on.
    /// </summary>
    public static IReadOnlyList<PlayerRank> All { get; } =
    [
        Beginner,
        Casual,
        Intermediate,
        Advanced,
        Expert,
        WorldClass,
        Grandmaster
    ];

    /// <summary>
    /// Takes the last rank whose minimum is met, so 1000 points gives Advanced. Negative points
    /// match no rank, and Last then throws.
    /// </summary>
    public static PlayerRank FromPoints(int points) =>
        All.Last(rank => points >= rank.MinimumPoints);

    /// <summary>
    /// Matches the display Name case-insensitively, not EngineLevel; a null or unknown name gives
    /// Beginner.
    /// </summary>
    public static PlayerRank ByName(string? name) =>
        All.FirstOrDefault(rank => rank.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
        ?? Beginner;
}
