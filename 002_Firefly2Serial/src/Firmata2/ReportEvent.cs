/*
 * Turns a tokenized line into an ordered list of name and integer pairs, and offers ordinal lookup
 * by name.
 */
namespace Firefly2.Serial.Firmata2;

using System;
using System.Collections.Generic;

public sealed class ReportEvent : InboundMessage
{
    private ReportEvent(string raw,IReadOnlyList<KeyValuePair<string,int>> values) : base(raw)
    {
        Values=values;
    }
    public IReadOnlyList<KeyValuePair<string,int>> Values
    {
        get;
    }
    /// <summary>
    /// A linear ordinal scan returns the first match, so a duplicated name yields its earliest
    /// value. An absent name returns false with value 0.
    /// </summary>
    public bool TryGetValue(string pin,out int value)
    {
        for(int i=0;i<Values.Count;i++)
        {
            if(string.Equals(Values[i].Key,pin,StringComparison.Ordinal))
            {
                value=Values[i].Value;
                return true;
            }
        }
        value=0;
        return false;
    }
    internal static ReportEvent FromTokens(string raw,IReadOnlyList<string> tokens)
    {
        List<KeyValuePair<string,int>> values=new List<KeyValuePair<string,int>>(tokens.Count);
        foreach(string token in tokens)
        {
            // Tokens that fail key/value parsing or integer parsing are skipped silently. If no
            // token survives, null is returned instead of an empty event.
            if(Firmata2Protocol.TryParseKeyValue(token,out string key,out string value)
                && Firmata2Protocol.TryParseInt(value,out int number))
            {
                values.Add(new KeyValuePair<string,int>(key,number));
            }
        }
        return values.Count==0?null:new ReportEvent(raw,values);
    }
}
