namespace Firefly2.Serial.Firmata2;


/// <summary>
/// Three status levels a reply can carry: ok, warning or error.
/// </summary>
public enum ReplyStatus
{
    Ok,
    Warning,
    Error
}
