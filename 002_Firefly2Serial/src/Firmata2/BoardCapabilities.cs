using System;
using System.Collections.Generic;
using System.Linq;

namespace Firefly2.Serial.Firmata2
{
    /// <summary>
    /// The parsed Query Capabilities dump: the ordered tuple list and the queries a host runs against it.
    /// </summary>
    public sealed class BoardCapabilities
    {
        public BoardCapabilities(IEnumerable<CapabilityEntry> entries)
        {
            // The entries are copied once here, so later changes to the caller's sequence do not
            // show up.
            Entries = (entries ?? Enumerable.Empty<CapabilityEntry>()).ToArray();
        }

        /// <summary>Every declared tuple, in firmware order.</summary>
        public IReadOnlyList<CapabilityEntry> Entries { get; }

        public int Count
        { get { return Entries.Count; } }

        /// <summary>The entry for an exact token name (“d3”, “a0”, “s1”), or null if absent.</summary>
        public CapabilityEntry Find(string name)
        {
            for (var i = 0; i < Entries.Count; i++)
            {
                // If two entries share a name, the first one in firmware order wins.
                if (string.Equals(Entries[i].Name, name, StringComparison.Ordinal))
                {
                    return Entries[i];
                }
            }
            return null;
        }

        /// <summary>All entries whose mode list contains <paramref name="mode"/>.</summary>
        public IEnumerable<CapabilityEntry> Supporting(string mode)
        {
            // The result is lazy, so the filter runs again each time it is enumerated.
            return Entries.Where(e => e.Supports(mode));
        }
    }
}
