/*
 * Collects telemetry events and sends them to the service's /telemetry address as one JSON array.
 * Events tracked before the outbox is attached wait in memory and move into it on attach; an event
 * leaves the outbox only once the service has taken it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;

using Newtonsoft.Json;

namespace Beltelio.Core
{
    /// <summary>
    /// Every field that Track, Flush and storage setup touch is read or changed under _sync, so
    /// events from several threads land in one order.
    /// </summary>
    public sealed class TelemetryClient
    {
        private const int SendTimeoutMs = 5000;
        private readonly object _sync = new object();
        /// <summary>
        /// Holds lines tracked before an outbox is attached; Flush sends from here while no outbox
        /// exists.
        /// </summary>
        private readonly List<string> _memory = new List<string>();
        private readonly string _deviceId;
        private readonly string _appTag;
        private readonly ApiHttp _http;
        /// <summary>
        /// Written by SetClientToken; InitializeStorageAsync also replaces _ownerHash. Each line
        /// records the owner current when it was tracked.
        /// </summary>
        private string _token;
        private string _ownerHash;
        private BoundedTelemetryOutbox _outbox;

        /// <summary>
        /// Only Track checks this; while it is false, events are dropped, not queued.
        /// </summary>
        public bool Enabled;

        public TelemetryClient(string baseUrl, string deviceId, string appTag)
        {
            _deviceId = deviceId;
            _appTag = appTag;
            _http = new ApiHttp(baseUrl, deviceId, appTag, SendTimeoutMs);
        }

        public void SetClientToken(string token, string ownerHash)
        {
            lock (_sync)
            {
                _token = token;
                _ownerHash = ownerHash;
            }
        }

        /// <summary>
        /// Runs on a pool thread. Memory lines move into the outbox in their tracked order under
        /// the given owner, then the optional flush runs after the lock is released, since Flush
        /// takes the lock itself.
        /// </summary>
        public Task InitializeStorageAsync(BoundedTelemetryOutbox outbox, string ownerHash, bool sendPending)
        {
            return Task.Run(delegate ()
            {
                lock (_sync)
                {
                    _outbox = outbox;
                    _ownerHash = ownerHash;
                    foreach (string line in _memory)
                        outbox.Add(ownerHash, line);
                    _memory.Clear();
                }
                if (sendPending) Flush();
            });
        }

        /// <summary>
        /// The line is built and stored under the lock, so its owner field matches the outbox file
        /// it is added to.
        /// </summary>
        public void Track(string type, string level, string message, IDictionary<string, string> data, Exception error)
        {
            if (!Enabled) return;
            lock (_sync)
            {
                string line = JsonConvert.SerializeObject(new
                {
                    time = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture),
                    type = type,
                    level = level,
                    message = message,
                    data = data,
                    error = error == null ? null : error.GetType().Name,
                    device_id = _deviceId,
                    app_tag = _appTag,
                    owner = _ownerHash
                });
                if (_outbox != null) _outbox.Add(_ownerHash, line);
                else _memory.Add(line);
            }
        }

        public void Flush()
        {
            lock (_sync)
            {
                // The snapshot's count is what gets removed later. Track waits on the same lock,
                // so nothing is appended between the send and the removal.
                List<string> pending = _outbox != null ? _outbox.Pending(_ownerHash) : new List<string>(_memory);
                if (pending.Count == 0) return;
                // A failed send keeps every event for the next Flush. The HTTP call runs inside
                // the lock, so Track calls on other threads wait up to the send timeout.
                if (_http.Send("POST", "/telemetry", _token, "[" + String.Join(",", pending) + "]") == null) return;
                // Drops the oldest pending.Count lines, which are exactly the ones just sent.
                if (_outbox != null) _outbox.Remove(_ownerHash, pending.Count);
                else _memory.RemoveRange(0, pending.Count);
            }
        }
    }
}
