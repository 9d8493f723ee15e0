/*
 * Rewrites text smiley shortcuts into emoji by plain substring replacement, applying each pair of
 * the table in order to the output of the earlier ones; null or empty input comes back unchanged.
 */
namespace TypeMe.Desktop.Services;

/// <summary>Replaces classic ASCII smiley shortcuts (:) ;) :D ...) with emoji.</summary>
public static class Emoticons
{
    /// <summary>
    /// Pairs of shortcut and replacement; matching is case-sensitive, which is why ":p" and ":P"
    /// need separate entries.
    /// </summary>
    private static readonly (string, string)[] Map = {
        (":-)", "🙂"), (":)", "🙂"),
        (":-(", "🙁"), (":(", "🙁"),
        (";-)", "😉"), (";)", "😉"),
        (":-P", "😛"), (":P", "😛"), (":p", "😛"),
        (":-D", "😄"), (":D", "😄"),
        (":-O", "😮"), (":o", "😮"), (":O", "😮"),
        (":'(", "😢"),
        ("<3", "❤\uFE0F"),
        ("(y)", "👍"),
        ("(n)", "👎"),
        ("(blume)", "✽"),
    };

    public static string Apply(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        string result = text;
        foreach (var (ascii, emoji) in Map)
        {
            // plain substring replacement
            if (result.Contains(ascii))
                result = result.Replace(ascii, emoji);
        }
        return result;
    }
}
