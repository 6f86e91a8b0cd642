/*
 * Test bot that plays a uniformly random legal turn sequence.
 */
namespace Evvilio.Game;

public sealed class RandomTestBot(int? seed = null)
{
    private readonly Random random = seed is null ? new Random() : new Random(seed.Value);

    public IReadOnlyList<Move> ChooseTurn(GameState state)
    {
        var sequences = BackgammonRules.LegalTurnSequences(state);
        // An empty list means no legal sequence exists.
        return sequences.Count == 0 ? [] : sequences[random.Next(sequences.Count)];
    }
}
