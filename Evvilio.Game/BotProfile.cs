/*
 * Defines the fixed set of bot player profiles and the enums the game uses with them. Each profile
 * gets its rank from its points through PlayerRanks and its avatar from the digits in its id.
 * Private profiles accept invitations only from listed inviter ids. BotRoster holds the fixed list
 * and finds entries by id without regard to case. ProtocolIds turns an actor and a request id into
 * a short, repeatable hex id.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Evvilio.Game;

public enum AccountPresence
{
	Public,
	Private
}

public enum MatchKind
{
	Single = 0,
	Match = 1
}

public enum Side
{
	White = 1,
	Red = -1
}

public enum WinKind
{
	Single = 1,
	Gammon = 2,
	Backgammon = 3
}

public sealed record BotProfile(
	string Id,
	string UserName,
	int Points,
	string LegacyRankName,
	AccountPresence Presence = AccountPresence.Public,
	IReadOnlyList<string>? AllowedInviterIds = null)
{
	private static readonly string[] Avatars =
		"🦊 🦁 🐺 🦅 🐯 🐼 🐲 🧙 🧝 🥷 👩‍🚀 👨‍🎨 👑 🌙 ⭐ 🎲".Split(' ');

	/// <summary>
	/// The rank is worked out from Points on each access, and LegacyRankName is never used here, so
	/// the two names can disagree.
	/// </summary>
	public PlayerRank Rank => PlayerRanks.FromPoints(Points);
	public string RankName => Rank.Name;

	/// <summary>
	/// All digits in Id are joined and parsed, so "bot-07" gives 7 and index 6. "bot-17" gives 17,
	/// and 16 % 16 wraps to index 0. A number of 0 is raised to 1. Ids with no digits, or with more
	/// digits than an int can hold, fall back to the die.
	/// </summary>
	public string Avatar =>
		int.TryParse(new string(Id.Where(char.IsDigit).ToArray()), out var number)
			? Avatars[(Math.Max(1, number) - 1) % Avatars.Length]
			: "🎲";

	public bool IsPrivate => Presence == AccountPresence.Private;
	/// <summary>
	/// Both flags default to true, and roster entries override them with object initializers.
	/// </summary>
	public InvitationAvailability Invitations { get; init; } = new(true, true);

	/// <summary>
	/// Public profiles accept anyone. Private ones accept only ids in AllowedInviterIds, compared
	/// without regard to case, so a private profile with a null list accepts no one.
	/// </summary>
	public bool CanReceiveInvitationFrom(string requesterId) =>
		!IsPrivate || (AllowedInviterIds?.Contains(requesterId, StringComparer.OrdinalIgnoreCase) ?? false);
}

public static class BotRoster
{
	/// <summary>
	/// Private entries name their allowed inviters by the ids of other entries in this same list.
	/// </summary>
	public static IReadOnlyList<BotProfile> All { get; } =
	[
		new("bot-01", "VERYLONGNAME", 318, "Rookie"),
		new("bot-02", "MaviTilki", 337, "Rookie") { Invitations = new(true, false) },
		new("bot-03", "Zerko9", 351, "Rookie") { Invitations = new(false, true) },
		new("bot-04", "LiorBG", 366, "Rookie") { Invitations = new(true, false) },
		new("bot-05", "Anka_24", 382, "Rookie") { Invitations = new(false, true) },
		new("bot-06", "QbitFox", 397, "Rookie"),
		new("bot-07", "MayaLevi", 526, "Challenger") { Invitations = new(true, false) },
		new("bot-08", "EmirDice", 584, "Challenger") { Invitations = new(false, true) },
		new("bot-09", "Noxira", 647, "Challenger") { Invitations = new(true, false) },
		new("bot-10", "YaelMoves", 713, "Challenger") { Invitations = new(false, true) },
		new("bot-11", "Baran_61", 805, "Challenger"),
		new("bot-12", "Vexa3", 889, "Challenger") { Invitations = new(true, false) },
		new("bot-13", "Tom65", 1048, "Pro"),
		new("bot-14", "KemalR", 1196, "Pro"),
		new("bot-15", "Orbito", 1375, "Pro") { Invitations = new(true, false) },
		new("bot-16", "Zafir_8", 1642, "Pro") { Invitations = new(false, true) },
		new("bot-17", "NyxBoard", 1938, "Pro"),
		new("bot-18", "SultanRoll", 5420, "Expert"),
		new("bot-19", "KryonX", 7385, "Expert"),
		new("bot-20", "Atlas_909", 9670, "Expert"),
		new("bot-21", "Duru_17", 309, "Rookie", AccountPresence.Private, ["bot-08"]) { Invitations = new(false, true) },
		new("bot-22", "PixelNomad", 328, "Rookie", AccountPresence.Private, ["bot-03", "bot-11"]) { Invitations = new(false, true) },
		new("bot-23", "RimaFox", 361, "Rookie", AccountPresence.Private, ["bot-14"]),
		new("bot-24", "Kavo_5", 394, "Rookie", AccountPresence.Private, ["bot-06"]) { Invitations = new(true, false) },
		new("bot-25", "EceRolls", 512, "Challenger", AccountPresence.Private, ["bot-02", "bot-18"]) { Invitations = new(true, false) },
		new("bot-26", "ZunoWave", 603, "Challenger", AccountPresence.Private, ["bot-09"]),
		new("bot-27", "Faris_88", 748, "Challenger", AccountPresence.Private, ["bot-16"]) { Invitations = new(false, true) },
		new("bot-28", "MiraQ", 897, "Challenger", AccountPresence.Private, ["bot-12"]) { Invitations = new(true, false) },
		new("bot-29", "BoraPrime", 1064, "Pro", AccountPresence.Private, ["bot-05"]),
		new("bot-30", "Flux_41", 1288, "Pro", AccountPresence.Private, ["bot-13", "bot-20"]) { Invitations = new(false, true) },
		new("bot-31", "NehirX", 1579, "Pro", AccountPresence.Private, ["bot-01"]) { Invitations = new(true, false) },
		new("bot-32", "QuasarSix", 1886, "Pro", AccountPresence.Private, ["bot-17"]),
		new("bot-33", "AylaCrown", 5280, "Expert", AccountPresence.Private, ["bot-10"]),
		new("bot-34", "Onyx_707", 7145, "Expert", AccountPresence.Private, ["bot-19"]),
		new("bot-35", "ZenithPasha", 9840, "Expert", AccountPresence.Private, ["bot-04", "bot-15"])
	];

	/// <summary>
	/// This is the entry with id bot-01.
	/// </summary>
	public static BotProfile Default => All[0];

	/// <summary>
	/// Returns null when no entry's id matches.
	/// </summary>
	public static BotProfile? Find(string id) =>
		All.FirstOrDefault(bot => bot.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
}

public static class ProtocolIds
{
	public static string Invitation(string actor, string requestId)
	{
		// Each part is prefixed with its length and a colon, so the part boundaries cannot shift.
		// Actor "a|b" with request "c" hashes "3:a|b|1:c", while actor "a" with request "b|c"
		// hashes "1:a|3:b|c". A null argument throws when its Length is read.
		var raw = "nino65-invitation-v1|" + actor.Length.ToString(CultureInfo.InvariantCulture) + ":" + actor + "|" +
			requestId.Length.ToString(CultureInfo.InvariantCulture) + ":" + requestId;
		// SHA-256 yields 64 hex characters. Lowercasing them and keeping the first 32 gives the
		// first 16 bytes of the hash, and equal inputs always give the same id.
		return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw))).ToLowerInvariant()[..32];
	}
}
