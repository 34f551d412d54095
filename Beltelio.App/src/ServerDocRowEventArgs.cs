/*
 * Wraps one slot string so handlers learn which server document row was acted on.
 */
using System;

namespace Beltelio.App
{
    /// <summary>Carries the server document slot ID that was interacted with.</summary>
    public sealed class ServerDocRowEventArgs : EventArgs
    {
        /// <summary>
        /// Stored as given, null included; the private setter keeps it fixed afterwards.
        /// </summary>
        public ServerDocRowEventArgs(string slot) { Slot = slot; }
        public string Slot { get; private set; }
    }
}
