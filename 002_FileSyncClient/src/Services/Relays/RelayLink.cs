using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Text.Json;
using System.Threading.Tasks;

namespace FileSyncClient.Services.Relays
{
    /// <summary>
    /// The long‑term link to a relay: one held‑open request per relayed remote that
    /// needs the way back in. Each link waits for work: the moment the member behind
    /// it is told about something, the wait comes back, the link raises
    /// <see cref="Wake"/>, and the manager runs a normal pass.
    ///
    /// <para>Not a new protocol: "something happened" carries no data — the pass that
    /// follows does the work over the ordinary server APIs.
    /// <see cref="SetAssignments"/> decides which lines run.</para>
    /// </summary>
    public sealed class RelayLink : IDisposable
    {
        private readonly object _lock = new();
        private readonly Dictionary<string, Line> _lines = new();
        private DateTime _lastWake = DateTime.MinValue;
        private bool _wakePending;

        /// <summary>Held briefly, so the server's own wait runs out first and the
        /// normal empty answer comes back cleanly rather than a dropped connection.</summary>
        public int WaitSeconds { get; set; } = 45;

        /// <summary>Something happened — find out. An event can arrive in bursts, so
        /// those are coalesced into one pass rather than one each. Sending the event on
        /// is not this class's affair: it goes to the manager.</summary>
        public event Action? Wake;

        /// <summary>How close together two events do not need two passes. Short enough
        /// to be invisible; long enough for the burst that one thing produces.</summary>
        public TimeSpan WakeGap { get; set; } = TimeSpan.FromSeconds(2);

        /// <summary>Lines that are actually waiting — shown alongside the link, because
        /// "should be listening" and "is listening" differ for real.</summary>
        public int Alive
        {
            get { lock (_lock) return _lines.Values.Count(l => l.Alive); }
        }

        public int Count
        {
            get { lock (_lock) return _lines.Count; }
        }

        /// <summary>Make the open lines match exactly the given assignments: lines no
        /// longer listed are stopped, new ones are started.</summary>
        public void SetAssignments(IReadOnlyList<RelayAssignment> list)
        {
            lock (_lock)
            {
                // After Dispose no line is ever started again.
                if (_disposed) return;
                var keep = list.Select(a => a.Key).ToHashSet();
                // Snapshot the keys first, because removing from the dictionary while enumerating
                // it would throw.
                foreach (var key in _lines.Keys.Where(k => !keep.Contains(k)).ToList())
                {
                    _lines[key].Cts.Cancel();
                    _lines.Remove(key);
                }
                foreach (var a in list)
                {
                    // A key that stays listed keeps its running line and its original assignment,
                    // including host and pin.
                    if (_lines.ContainsKey(a.Key)) continue;
                    var line = new Line { Assignment = a };
                    _lines[a.Key] = line;
                    // The loop runs on the thread pool, so none of it runs under the caller's
                    // lock.
                    line.Loop = Task.Run(() => RunAsync(line));
                }
            }
        }

        /// <summary>
        /// One relayed remote, one line: a held-open wait that raises a wake when it is
        /// answered, stays quiet on an empty answer, and backs off after a failure until
        /// the line is cancelled.
        /// </summary>
        private async Task RunAsync(Line line)
        {
            var a = line.Assignment;
            using var http = new HttpClient(new SocketsHttpHandler
            {
                SslOptions = new SslClientAuthenticationOptions
                {
                    RemoteCertificateValidationCallback = (_, cert, _, _) =>
                        cert != null && PinMatches(cert, a.Pin),
                },
                PooledConnectionLifetime = TimeSpan.FromMinutes(5),
                ConnectTimeout = TimeSpan.FromSeconds(8),
            })
            { Timeout = TimeSpan.FromSeconds(WaitSeconds + 20) };
            var uri = new UriBuilder("https", a.Host, a.Port, "/v1/wait")
            { Query = $"t={a.Token}&w={WaitSeconds}" }.Uri;
            int failures = 0;

            while (!line.Cts.IsCancellationRequested)
            {
                try
                {
                    using var r = await http.GetAsync(uri, line.Cts.Token);
                    if (r.StatusCode == HttpStatusCode.OK)
                    {
                        line.Alive = true;
                        failures = 0;
                        Raise();                       // something — a pass will say what
                    }
                    else if (r.StatusCode == HttpStatusCode.NoContent)
                    {
                        line.Alive = true;             // quiet, all the same
                        failures = 0;
                    }
                    else throw new HttpRequestException("relay said " + (int)r.StatusCode);
                }
                catch (OperationCanceledException) when (line.Cts.IsCancellationRequested) { break; }
                catch (Exception)
                {
                    line.Alive = false;
                    failures++;
                    // Waits 2 << failures seconds, capped at 30: 4, 8, 16, then 30 from the fourth
                    // failure on. Cancelling the line ends the wait at once.
                    try { await Task.Delay(TimeSpan.FromSeconds(Math.Min(30, 2 << Math.Min(failures, 4))), line.Cts.Token); }
                    catch (OperationCanceledException) { break; }
                }
            }
            // A stopped line never counts as alive.
            line.Alive = false;
        }

        /// <summary>An event can burst. Each is a genuine change, but one pass over the
        /// whole delta delivers all of them — so they are coalesced into one rather than
        /// each driving a pass in turn.</summary>
        private void Raise()
        {
            lock (_lock)
            {
                // A wake within WakeGap of the last raised one is delayed to the end of the window,
                // and any others in that window share it. The window runs from the last wake raised.
                var since = DateTime.UtcNow - _lastWake;
                if (since < WakeGap)
                {
                    if (_wakePending) return;
                    _wakePending = true;
                    _ = Task.Delay(WakeGap - since).ContinueWith(_ =>
                    {
                        lock (_lock) _wakePending = false;
                        Raise();
                    });
                    return;
                }
                _lastWake = DateTime.UtcNow;
            }
            // Raised outside the lock, so subscribers never run while _lock is held.
            Wake?.Invoke();
        }

        /// <summary>The certificate's public key must be the one pinned for this
        /// assignment.</summary>
        private static bool PinMatches(X509Certificate cert, string pin)
        {
            using var c = new X509Certificate2(cert);
            var mine = Convert.ToBase64String(SHA256.HashData(c.PublicKey.ExportSubjectPublicKeyInfo()));
            // Compares base64 SHA-256 digests of the certificate's public key in fixed time. Pins
            // of a different length never match.
            return CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(mine), Encoding.ASCII.GetBytes(pin));
        }

        public void Dispose()
        {
            lock (_lock)
            {
                _disposed = true;
                // Cancelled loops end on their own and are not awaited here.
                foreach (var l in _lines.Values) l.Cts.Cancel();
                _lines.Clear();
            }
        }
        private bool _disposed;

        private sealed class Line
        {
            public required RelayAssignment Assignment;
            public readonly CancellationTokenSource Cts = new();
            public Task? Loop;
            /// <summary>
            /// Written by each loop's task and read from other threads under _lock.
            /// </summary>
            public volatile bool Alive;
        }
    }
}
