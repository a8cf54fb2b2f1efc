using System.Collections.Generic;

namespace Firefly2.Serial.Firmata2
{
    /// <summary>
    /// Holds one shared Firmata2 session per physical board, keyed by port name.
    /// Every <see cref="BoardSession"/> component in an open Grasshopper document
    /// pointing at the same port shares that board's single session — a board
    /// connected over USB is a physical resource that can only sensibly have one
    /// host driving it at a time.
    ///
    /// This is deliberately a small process-lived map, not a GH_Document wrapper.
    /// Every entry is reference-counted: <see cref="Acquire"/> adds a user,
    /// <see cref="Release"/> removes one and only closes the port when the last user
    /// lets go.
    /// </summary>
    public static class BoardSessionManager
    {
        /// <summary>
        /// Per-port bookkeeping. The handler is kept so Release can detach exactly the delegate
        /// that Acquire attached.
        /// </summary>
        private sealed class Entry
        {
            public Entry(SerialConnection connection, BoardSession session, System.EventHandler<DataReceivedArgs> handler, object scope)
            {
                Connection = connection;
                Session = session;
                Handler = handler;
                Scope = scope;
                // The Acquire that creates the entry counts as its first user.
                RefCount = 1;
            }

            public SerialConnection Connection { get; }
            public BoardSession Session { get; }
            public System.EventHandler<DataReceivedArgs> Handler { get; }
            public object Scope { get; }

            /// <summary>
            /// A plain field so it can be incremented and decremented in place while s_lock is
            /// held.
            /// </summary>
            public int RefCount;
        }

        private static readonly object s_lock = new object();
        /// <summary>
        /// Keys compare ordinal-ignore-case, so "COM3" and "com3" share one entry.
        /// </summary>
        private static readonly Dictionary<string, Entry> s_entries =
            new Dictionary<string, Entry>(System.StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Raised (on the thread that caused the change — never assume the UI
        /// thread) whenever a board session comes or goes.
        /// </summary>
        public static event System.EventHandler BoardsChanged;

        /// <summary>
        /// Acquire and Release call this only after s_lock is released, so handlers never run while
        /// the map is held.
        /// </summary>
        private static void RaiseBoardsChanged()
        {
            BoardsChanged?.Invoke(null, System.EventArgs.Empty);
        }

        /// <summary>
        /// Every session currently alive in this process — for providers that need
        /// to present, link to, or wait on a board they did not open themselves.
        /// </summary>
        public static System.Collections.Generic.IReadOnlyList<BoardSession> ActiveSessions
        {
            get
            {
                lock (s_lock)
                {
                    // The entries are copied into a fresh array under the lock, so callers can
                    // enumerate the result while sessions come and go.
                    var snapshot = new BoardSession[s_entries.Count];
                    var i = 0;
                    foreach (var entry in s_entries.Values)
                    {
                        snapshot[i++] = entry.Session;
                    }

                    return snapshot;
                }
            }
        }

        /// <summary>
        /// A full port name and its listing's plain display label both arrive
        /// here as the same thing. Hosts must not quietly get two sessions for
        /// one board just because their port listings read slightly differently.
        /// </summary>
        private static string CleanPortKey(string portName)
        {
            // "COM3 - USB Serial" becomes "COM3". Because the check is separator > 0, a name that
            // starts with " - " is left whole.
            var separator = portName.IndexOf(" - ", System.StringComparison.Ordinal);
            if (separator > 0)
            {
                portName = portName.Substring(0, separator);
            }

            return SerialPortInfo.StripDisplaySuffix(portName);
        }

        /// <summary>Returns the existing session for <paramref name="portName"/> (bumping its user count), or opens the port and starts one.</summary>
        /// <param name="scope">Who is claiming the board. Recorded the first time a
        /// board is opened and checked on every later acquire, so a board cannot
        /// silently end up driven by two hosts.</param>
        public static BoardSession Acquire(string portName, int baudRate = Firmata2Protocol.BaudRate, object scope = null)
        {
            // Every lookup goes through the cleaned key, so a full name and a display label reach
            // the same entry.
            var key = CleanPortKey(portName);

            BoardSession session;
            lock (s_lock)
            {
                if (s_entries.TryGetValue(key, out var existing))
                {
                    // Scope is compared by reference. A null scope matches only an entry that was
                    // also opened with a null scope.
                    if (!ReferenceEquals(existing.Scope, scope))
                    {
                        throw new System.InvalidOperationException(
                            "The board on " + key + " is already in use by another Grasshopper definition. Disable its Connect Board first.");
                    }

                    // If a later user asks for a different rate, the shared port switches to it
                    // for every user of that board.
                    if (existing.Connection.BaudRate != baudRate)
                    {
                        existing.Connection.ChangeBaudRate(baudRate);
                    }

                    // Reusing a session leaves the set of boards unchanged, so BoardsChanged is
                    // not raised on this path.
                    existing.RefCount++;
                    return existing.Session;
                }

                var connection = SerialConnectionManager.Open(key, baudRate);
                // Each line gets its newline terminator here. Writes to a closed port are skipped,
                // and write exceptions are swallowed.
                var created = new BoardSession(key, line =>
                {
                    try
                    {
                        if (connection.IsOpen)
                        {
                            connection.Write(line + "\n");
                        }
                    }
                    catch { /* board may have been unplugged mid-command */ }
                });

                // The delegate is held in a variable so the same instance can be removed again in
                // Release.
                System.EventHandler<DataReceivedArgs> handler =
                    (s, e) => created.ReceiveBytes(e?.Data);
                connection.DataReceived += handler;

                s_entries[key] = new Entry(connection, created, handler, scope);
                // Start sends hello, so it must run only after the receive handler is attached and
                // the entry is registered. Otherwise the first reply could be lost.
                created.Start();
                session = created;
            }

            RaiseBoardsChanged();
            return session;
        }

        /// <summary>Drops one user of the session; the port is only actually closed and the session shut down once the last user releases it.</summary>
        public static void Release(BoardSession session)
        {
            if (session == null)
            {
                return;
            }

            lock (s_lock)
            {
                // Unknown sessions, and sessions that are no longer the registered one for their
                // port, are ignored. This keeps a stale release from decrementing a newer
                // session's count.
                if (!s_entries.TryGetValue(session.PortName, out var existing) || !ReferenceEquals(existing.Session, session))
                {
                    return;
                }

                // The port is torn down only when the count reaches zero.
                if (--existing.RefCount > 0)
                {
                    return;
                }

                s_entries.Remove(session.PortName);
                existing.Session.Shutdown();
                // The handler is detached before the port closes, so no further bytes reach the
                // shut-down session.
                existing.Connection.DataReceived -= existing.Handler;
                SerialConnectionManager.Close(existing.Connection);
            }

            RaiseBoardsChanged();
        }

        /// <summary>
        /// Find a board's live session without taking a reference at all — for a
        /// host that only listens, never owns. <paramref name="scope"/>, when given,
        /// restricts the match to sessions that host opened itself.
        /// </summary>
        public static BoardSession Find(string portName, object scope = null)
        {
            // Blank or null names return null instead of reaching CleanPortKey.
            if (string.IsNullOrWhiteSpace(portName))
            {
                return null;
            }

            var key = CleanPortKey(portName);
            lock (s_lock)
            {
                if (!s_entries.TryGetValue(key, out var existing))
                {
                    return null;
                }

                // Without a scope, a session opened by any owner matches.
                if (scope != null && !ReferenceEquals(existing.Scope, scope))
                {
                    return null;
                }

                return existing.Session;
            }
        }
    }
}
