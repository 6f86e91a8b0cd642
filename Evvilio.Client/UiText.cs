using Evvilio.Game;

namespace Evvilio.Client;

/// <summary>
/// The interface languages. Every caller gives its text in English and Hebrew: Hebrew is shown
/// for "he" and English for every other language.
/// </summary>
internal static class UiText
{
    /// <summary>
    /// The order is that of the LanguageBox items and of the label rows in ApplyPickerLanguage.
    /// </summary>
    public static readonly string[] Codes = ["he", "en", "tr", "fa", "el", "ru", "de", "ar", "ja", "ka"];

    private static readonly string[] RightToLeft = ["he", "fa", "ar"];

    public static string Translate(string languageCode, string english, string hebrew) =>
        languageCode == "he" ? hebrew : english;

    public static bool IsRtl(string languageCode) => Array.IndexOf(RightToLeft, languageCode) >= 0;

    /// <summary>Rank names are given in English only, so every language shows them as they are.</summary>
    public static string Rank(string languageCode, string rankName) => rankName;

    public static string OpponentLeft(string languageCode) =>
        Translate(languageCode, "Opponent left", "היריב עזב");

    public static void RuntimeSelfTest()
    {
        Require(Codes.Length == 10 && Codes.Distinct(StringComparer.Ordinal).Count() == Codes.Length,
            "the ten language codes are not distinct");
        Require(Codes.All(code => code.Length == 2 && code.All(char.IsAsciiLetterLower)),
            "a language code is not two lower-case letters");
        Require(RightToLeft.All(code => Codes.Contains(code)), "a right-to-left code is not offered");
        Require(IsRtl("he") && !IsRtl("en"), "Hebrew and English text direction");
        foreach (var code in Codes)
        {
            Require(Translate(code, "english", "hebrew") == (code == "he" ? "hebrew" : "english"),
                $"{code} picks the wrong text");
            Require(!string.IsNullOrWhiteSpace(OpponentLeft(code)), $"{code} has no opponent-left text");
            Require(PlayerRanks.All.All(rank => !string.IsNullOrWhiteSpace(Rank(code, rank.Name))),
                $"{code} has an empty rank name");
        }
    }

    private static void Require(bool success, string message)
    {
        if (!success)
        {
            throw new InvalidOperationException($"Interface text regression: {message}");
        }
    }
}
