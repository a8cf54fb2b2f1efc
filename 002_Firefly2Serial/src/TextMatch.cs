using System.Text.RegularExpressions;

namespace Firefly2.Serial;

/// <summary>
/// How serial plugins and Arduino workflows compare received text with a
/// configured pattern.
///
/// <para><b>Wildcard (default):</b> <c>*</c> matches any sequence of characters
/// and <c>?</c> matches exactly one character — matching is over the whole
/// message, not a substring (use <b>Contains</b> for substring semantics).
/// Matching is case-insensitive by default. For example,
/// <c>*NOSE DETECTED*</c> matches whenever a received line contains that
/// anywhere; <c>*30</c> only when the line ends in "30".
/// </para>
///
/// <para><b>Exact / contains / starts with / ends with / regex:</b> compare
/// the whole text, a substring, the start, the end, or a regular expression.</para>
/// </summary>
public static class TextMatch
{
    public static bool Matches(TextMatchMode mode, string? value, string? pattern, bool ignoreCase = true)
    {
        // An empty or null pattern matches everything in every mode, including Regex.
        if (string.IsNullOrEmpty(pattern)) return true;
        value ??= string.Empty;
        var comparison = ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        switch (mode)
        {
            case TextMatchMode.Equals:
                return string.Equals(value, pattern, comparison);
            case TextMatchMode.Contains:
                return value.IndexOf(pattern, comparison) >= 0;
            case TextMatchMode.StartsWith:
                return value.StartsWith(pattern, comparison);
            case TextMatchMode.EndsWith:
                return value.EndsWith(pattern, comparison);
            case TextMatchMode.Regex:
                return MatchRegex(value, pattern, ignoreCase);
            default:
                return MatchWildcard(value, pattern, ignoreCase);
        }
    }

    private static bool MatchWildcard(string value, string pattern, bool ignoreCase)
    {
        // Escaping first makes every other character literal. Only the escaped "\*" and "\?"
        // become ".*" and ".", so "a.b*" matches "a.bXYZ" but not "aXbZ".
        var regexPattern = "^" + Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$";
        // Singleline lets "*" span newlines in raw-mode chunks.
        var options = RegexOptions.Singleline | (ignoreCase ? RegexOptions.IgnoreCase : RegexOptions.None);
        return Regex.IsMatch(value, regexPattern, options);
    }

    private static bool MatchRegex(string value, string pattern, bool ignoreCase)
    {
        try
        {
            var options = ignoreCase ? RegexOptions.IgnoreCase : RegexOptions.None;
            return Regex.IsMatch(value, pattern, options);
        }
        catch (ArgumentException)
        {
            // An invalid regex simply fails to match instead of throwing into the caller.
            return false;
        }
    }
}
