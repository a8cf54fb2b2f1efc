/*
 * Builds a completion event from a tokenized line. The first token is taken as the motor, and an
 * optional pos token supplies the position.
 */
namespace Firefly2.Serial.Firmata2;

using System.Collections.Generic;

public sealed class DoneEvent : InboundMessage
{
    private DoneEvent(string raw,string motor,long position) : base(raw)
    {
        Motor=motor;
        Position=position;
    }
    public string Motor
    {
        get;
    }
    public long Position
    {
        get;
    }
    internal static DoneEvent FromTokens(string raw,IReadOnlyList<string> tokens)
    {
        // An empty token list produces null rather than an event with no motor.
        if(tokens.Count==0)
        {
            return null;
        }
        long position=0L;
        // Scanning starts after the motor token, and the last parsable pos wins, so tokens X,
        // pos=5, pos=9 give 9. A missing or unparsable pos leaves the position at 0.
        for(int i=1;i<tokens.Count;i++)
        {
            if(Firmata2Protocol.TryParseKeyValue(tokens[i],out string key,out string value)
                && key=="pos"
                && Firmata2Protocol.TryParseLong(value,out long parsed))
            {
                position=parsed;
            }
        }
        return new DoneEvent(raw,tokens[0],position);
    }
}
