/*
 * Two inbound message types, one for a warning and one for an error; each passes the raw string to
 * the base message and keeps its text separately.
 */
namespace Firefly2.Serial.Firmata2;

public sealed class BoardWarningEvent : InboundMessage
{
    internal BoardWarningEvent(string raw,string text) : base(raw)
    {
        Text=text;
    }
    public string Text
    {
        get;
    }
}

public sealed class BoardErrorEvent : InboundMessage
{
    internal BoardErrorEvent(string raw,string text) : base(raw)
    {
        Text=text;
    }
    public string Text
    {
        get;
    }
}
