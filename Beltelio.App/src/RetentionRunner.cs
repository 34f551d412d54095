/*
 * Runs an uninstall-time retention check. It asks the billing service for an offer, shows a modal
 * form if one is available, and turns the user's choice into a process exit code. Run wraps Show
 * so that any failure falls back to continuing the uninstall, then records completion and flushes
 * telemetry within a bounded wait. The telemetry client and campaign id are static state that Show
 * sets and Run and Track read later. A background watchdog force-exits with the continue code once
 * the hard limit passes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows.Forms;

using Beltelio.Core;

namespace Beltelio.App {
  /// <summary>
  /// Headless retention offer run:
  /// `Beltelio.exe --retention-offer`.
  /// Shows the retention form when the server has an offer. Exit codes:
  /// 0 = continue uninstall, 1 = keep Beltelio.
  /// </summary>
  static class RetentionRunner {
    internal const string Argument = "--retention-offer";
    internal const int ExitContinue = 0;
    internal const int ExitKeep = 1;
    /// <summary>
    /// 1800000 ms is 30 minutes, the watchdog's sleep before it forces an exit.
    /// </summary>
    internal const int HardLimitMs = 1800000;
    const int FlushWaitMs = 4000;
    /// <summary>
    /// Stays null when telemetry is disabled or failed to start, and Track and SendFunnel then do
    /// nothing.
    /// </summary>
    static TelemetryClient _telemetry;
    /// <summary>
    /// Set only after an offer is shown, so Run reports offer_shown as "1" when it is non-null and
    /// "0" otherwise.
    /// </summary>
    static string _campaignId;

    internal static int Run() {
      // Started first so that a hung server call or a form left open still ends within the hard
      // limit.
      StartWatchdog();
      int code = ExitContinue;
      try { code = Show(); }
      catch (Exception e) { AppLog.Write("retention_fail " + e.GetType().Name); code = ExitContinue; }
      try {
        // Only the continue path reports completion; keeping the app sends no uninstall_completed
        // event.
        if (code == ExitContinue) Track("uninstall_completed", null, "offer_shown", _campaignId == null ? "0" : "1");
        SendFunnel();
      } catch (Exception) { }
      return code;
    }

    static int Show() {
      string deviceId = DeviceIdCache.Load() ?? string.Empty;
      StartTelemetry(deviceId);
      Track("uninstall_started", null, null, null);

      string token = null;
      // A missing or unreadable token is treated as null, and the offer request still goes ahead.
      try { token = new DpapiStore(null).Load(); } catch (Exception) { token = null; }
      BillingApi api = new BillingApi(AppSettings.ApiUrl, deviceId, AppSettings.AppTag, 3000);
      RetentionOffer offer = api.GetRetentionOffer(token, "legacy", "1.4.136");
      // A null offer is logged as server_error; an unavailable one uses the server's own Reason.
      if (offer == null || !offer.Available) {
        string why = offer == null ? "server_error" : offer.Reason;
        AppLog.Write("retention_skip reason=" + why);
        Track("uninstall_offer_skipped", null, "reason", why);
        return ExitContinue;
      }

      _campaignId = offer.Offer.CampaignId;
      AppLog.Write("retention_show campaign=" + _campaignId + " periods=" + offer.Offer.Periods.Count);
      Track("uninstall_offer_shown", _campaignId, null, null);
      Application.EnableVisualStyles();
      Application.SetCompatibleTextRenderingDefault(false);
      string email = null;
      try { email = AppSettings.AccountEmail; } catch (Exception) { }
      bool emailStepRequired = PaymentForm.EmailStepRequired(false, true, email, false);
      AuthApi authApi = new AuthApi(AppSettings.ApiUrl, deviceId, AppSettings.AppTag, 9000);
      using (RetentionForm form = new RetentionForm(offer, api, token, TrackCampaign, authApi, emailStepRequired)) {
        form.ShowDialog();
        // Closing the form without accepting counts as continuing the uninstall.
        return form.Accepted ? ExitKeep : ExitContinue;
      }
    }

    static void StartWatchdog() {
      new Thread(delegate () {
        Thread.Sleep(HardLimitMs);
        try { AppLog.Write("retention_watchdog"); } catch (Exception) { }
        // Environment.Exit ends the process even while the modal form is open; IsBackground keeps
        // this thread from holding the process alive after Run returns.
        Environment.Exit(ExitContinue);
      }) { IsBackground = true }.Start();
    }

    static void StartTelemetry(string deviceId) {
      try {
        bool enabled = true;
        // If the setting can't be read, telemetry defaults to enabled.
        try { enabled = AppSettings.TelemetryEnabled; } catch (Exception) { enabled = true; }
        if (!enabled) return;
        _telemetry = new TelemetryClient(AppSettings.ApiUrl, deviceId, AppSettings.AppTag) { Enabled = true };
        string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Beltelio", "diagnostics", "legacy");
        string token = null;
        try { token = new DpapiStore(null).Load(); } catch (Exception) { token = null; }
        string ownerHash = new TelemetryOwnerCache(Path.Combine(root, "owner.json")).Load(token);
        // Unless both a token and a cached owner hash exist, telemetry is sent anonymously with no
        // token.
        if (string.IsNullOrEmpty(token) || ownerHash == null) { token = null; ownerHash = "anonymous"; }
        _telemetry.SetClientToken(token, ownerHash);
        // Waits at most 2 s for storage setup; a slower setup continues without blocking the run.
        _telemetry.InitializeStorageAsync(new BoundedTelemetryOutbox(Path.Combine(root, "telemetry")), ownerHash, false).Wait(2000);
      } catch (Exception e) { AppLog.Write("retention_telemetry_fail " + e.GetType().Name); _telemetry = null; }
    }

    static void TrackCampaign(string type, string campaignId) { Track(type, campaignId, null, null); }

    static void Track(string type, string campaignId, string key, string value) {
      if (_telemetry == null) return;
      try {
        Dictionary<string, string> data = new Dictionary<string, string>(StringComparer.Ordinal);
        data["build"] = "legacy";
        data["version"] = "1.4.136";
        if (!string.IsNullOrEmpty(campaignId)) data["campaign_id"] = campaignId;
        // A null value is stored as an empty string so the key is still recorded.
        if (!string.IsNullOrEmpty(key)) data[key] = value ?? string.Empty;
        _telemetry.Track(type, "info", null, data, null);
      } catch (Exception) { }
    }

    static void SendFunnel() {
      if (_telemetry == null) return;
      try {
        // The flush runs on a pool thread and the wait is capped at 4 s; a flush still running is
        // cut off when the process exits.
        System.Threading.Tasks.Task.Run(delegate () { _telemetry.Flush(); }).Wait(FlushWaitMs);
      } catch (Exception) { }
    }
  }
}
