/*
 * Holds the counts, flags and outcome of one legacy tunnel adapter cleanup as plain public fields,
 * and renders them as a single log line through Summary. Nothing is computed here, so each field
 * keeps its default until something assigns it.
 */
namespace Beltelio.Core {
    public sealed class LegacyTunCleanupResult {
        public bool InventoryAvailable;
        /// <summary>
        /// Starts as "missing", and Summary prints it verbatim as the first key.
        /// </summary>
        public string MarkerState = "missing";
        public int TotalAdapters;
        public int WintunAdapters;
        public int StrictOwnedShape;
        public int LegacyAddressCandidates;
        public int LegacyNetworkCandidates;
        public int LegacyNetworkSteps;
        public int LegacyNetworkFailures;
        public int MarkerMatches;
        public bool RemoveAttempted;
        public bool Removed;
        public bool MarkerDeleted;
        /// <summary>
        /// Starts as "nothing_owned", and Summary prints it verbatim.
        /// </summary>
        public string Outcome = "nothing_owned";
        /// <summary>
        /// Zero means no error, and Summary then leaves out the winerr key entirely.
        /// </summary>
        public uint NativeError;

        public string Summary() {
            // Builds space-separated key=value pairs with invariant-culture numbers, turning the
            // two booleans into words; for example, NativeError 5 gives " winerr=0x00000005" as
            // eight uppercase hex digits.
            return "marker=" + MarkerState
                + " inventory=" + (InventoryAvailable ? "ok" : "failed")
                + " total=" + TotalAdapters.ToString(System.Globalization.CultureInfo.InvariantCulture)
                + " wintun=" + WintunAdapters.ToString(System.Globalization.CultureInfo.InvariantCulture)
                + " owned_shape=" + StrictOwnedShape.ToString(System.Globalization.CultureInfo.InvariantCulture)
                + " legacy_addr=" + LegacyAddressCandidates.ToString(System.Globalization.CultureInfo.InvariantCulture)
                + " network_candidates=" + LegacyNetworkCandidates.ToString(System.Globalization.CultureInfo.InvariantCulture)
                + " network_steps=" + LegacyNetworkSteps.ToString(System.Globalization.CultureInfo.InvariantCulture)
                + " network_failures=" + LegacyNetworkFailures.ToString(System.Globalization.CultureInfo.InvariantCulture)
                + " marker_match=" + MarkerMatches.ToString(System.Globalization.CultureInfo.InvariantCulture)
                + " remove=" + (RemoveAttempted ? "attempted" : "no")
                + " outcome=" + Outcome
                + (NativeError == 0 ? string.Empty : " winerr=0x" + NativeError.ToString("X8", System.Globalization.CultureInfo.InvariantCulture));
        }
    }
}
