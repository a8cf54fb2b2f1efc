/*
 * Converts incoming byte chunks to ASCII text and splits off each complete newline-terminated
 * line. Any unterminated tail stays buffered until a later call completes it.
 */
namespace Firefly2.Serial.Firmata2;

using System;
using System.Collections.Generic;
using System.Text;

public sealed class LineAssembler
{
    private const int MaxBufferLength=4096;
    private readonly StringBuilder _buffer=new StringBuilder();

    public IReadOnlyList<string> Append(byte[] data)
    {
        if(data==null || data.Length==0)
        {
            return Array.Empty<string>();
        }
        _=_buffer.Append(Encoding.ASCII.GetString(data));
        List<string> lines=null;
        int index;
        while((index=IndexOf(_buffer,'\n'))>=0)
        {
            // Trailing carriage returns are trimmed so that CRLF and LF endings yield identical
            // lines.
            string line=_buffer.ToString(0,index).TrimEnd('\r');
            _=_buffer.Remove(0,index+1);
            (lines??=new List<string>()).Add(line);
        }
        // A leftover partial line longer than 4096 characters is dropped entirely, so a stream
        // that never sends a newline cannot grow the buffer without bound.
        if(_buffer.Length>MaxBufferLength)
        {
            _=_buffer.Clear();
        }
        return (IReadOnlyList<string>)lines??Array.Empty<string>();
    }
    public void Clear()
    {
        _=_buffer.Clear();
    }
    private static int IndexOf(StringBuilder sb,char value)
    {
        for(int i=0;i<sb.Length;i++)
        {
            if(sb[i]==value)
            {
                return i;
            }
        }
        return -1;
    }
}
