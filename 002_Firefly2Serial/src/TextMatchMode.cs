namespace Firefly2.Serial;

/// <summary>
/// Ways text can be matched: exact, wildcard, regex, substring, prefix or suffix.
/// </summary>
public enum TextMatchMode
{
    Equals,
    Wildcard,
    Regex,
    Contains,
    StartsWith,
    EndsWith
}
