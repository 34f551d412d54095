/*
 * The modal uninstall retention form: the offer's title, one choice a period, the e-mail box when
 * the receipt needs an address, an error line, and the keep and continue buttons. Keep sets the
 * address when asked for, accepts the offer for the checked period and closes with Accepted set;
 * any failure shows on the error line and the form stays.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

using Beltelio.Core;

namespace Beltelio.App {
  /// <summary>
  /// Keep and continue are the form's only two exits that report to telemetry; closing the window
  /// any other way leaves Accepted false and tracks nothing.
  /// </summary>
  sealed class RetentionForm : Form {
    readonly RetentionOffer _offer;
    readonly BillingApi _api;
    readonly string _token;
    readonly Action<string, string> _track;
    readonly AuthApi _authApi;
    /// <summary>
    /// The radio buttons in the offer's period order. Keep reads the chosen period id from the
    /// checked one's Tag, and periodId stays null only when the offer has no periods.
    /// </summary>
    readonly List<RadioButton> _periods = new List<RadioButton>();
    /// <summary>
    /// Null when the e-mail step was not asked for; Keep uses that null to skip address handling
    /// entirely.
    /// </summary>
    readonly TextBox _email;
    readonly Label _error;

    /// <summary>
    /// Set only after the service accepted the offer, just before the form closes.
    /// </summary>
    internal bool Accepted { get; private set; }

    internal RetentionForm(RetentionOffer offer, BillingApi api, string token, Action<string, string> track, AuthApi authApi, bool emailStepRequired) {
      _offer = offer;
      _api = api;
      _token = token;
      _track = track;
      _authApi = authApi;

      Text = "Beltelio";
      FormBorderStyle = FormBorderStyle.FixedDialog;
      MaximizeBox = false;
      MinimizeBox = false;
      StartPosition = FormStartPosition.CenterScreen;
      AutoSize = true;
      AutoSizeMode = AutoSizeMode.GrowAndShrink;

      FlowLayoutPanel panel = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, Padding = new Padding(12) };
      panel.Controls.Add(new Label { Text = offer.Offer.Title, AutoSize = true, MaximumSize = new Size(420, 0), Font = new Font(Font, FontStyle.Bold) });
      foreach (RetentionPeriod period in offer.Offer.Periods) {
        // Only the first button added starts checked. For periods m1 and m3, m1 is checked until
        // the user picks m3.
        RadioButton choice = new RadioButton { Text = period.Title, Tag = period.Id, AutoSize = true, Checked = _periods.Count == 0 };
        _periods.Add(choice);
        panel.Controls.Add(choice);
      }
      if (emailStepRequired) {
        panel.Controls.Add(new Label { Text = "Электронная почта для чека:", AutoSize = true });
        _email = new TextBox { Width = 300 };
        panel.Controls.Add(_email);
      }
      _error = new Label { AutoSize = true, MaximumSize = new Size(420, 0), ForeColor = Color.Firebrick };
      panel.Controls.Add(_error);

      Button keep = new Button { Text = "Остаться с Beltelio", AutoSize = true };
      keep.Click += delegate { Keep(); };
      Button leave = new Button { Text = "Продолжить удаление", AutoSize = true };
      // Reports the decline with the campaign id and closes with Accepted still false.
      leave.Click += delegate {
        _track("uninstall_offer_declined", _offer.Offer.CampaignId);
        Close();
      };
      FlowLayoutPanel buttons = new FlowLayoutPanel { AutoSize = true };
      buttons.Controls.Add(keep);
      buttons.Controls.Add(leave);
      panel.Controls.Add(buttons);
      Controls.Add(panel);
    }

    /// <summary>
    /// Steps run in order: clear the error line, check and save the address, then accept the
    /// checked period. Any failed step writes the error line and returns, so the form stays open
    /// for another try. Once the address is saved, a failed accept sends the address again on the
    /// next press.
    /// </summary>
    void Keep() {
      _error.Text = string.Empty;
      if (_email != null) {
        string email = _email.Text.Trim();
        // A blank box trims to "" and "someone.example" has no '@'; both stop here without any
        // request to the service.
        if (email.Length == 0 || email.IndexOf('@') < 0) { _error.Text = "Укажите адрес электронной почты: на него придёт чек."; return; }
        if (!_authApi.SetEmail(_token, email)) { _error.Text = "Не удалось сохранить адрес почты. Попробуйте ещё раз."; return; }
      }
      string periodId = null;
      // Radio buttons sharing one panel exclude each other, so at most one matches.
      foreach (RadioButton choice in _periods)
        if (choice.Checked) periodId = (string)choice.Tag;
      // False when the request failed or the status was outside 2xx.
      if (!_api.AcceptRetentionOffer(_token, _offer.Offer.CampaignId, periodId)) {
        _error.Text = "Не удалось применить предложение. Проверьте подключение и попробуйте ещё раз.";
        return;
      }
      // Tracked only after the service took the offer, so a failed try reports nothing.
      _track("uninstall_offer_accepted", _offer.Offer.CampaignId);
      Accepted = true;
      Close();
    }
  }
}
