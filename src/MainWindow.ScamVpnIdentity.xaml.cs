/*
 * Drives four pages of the main window: a scam checker for pasted text, a scam-number report form,
 * a VPN location picker with an on/off ring, and an email breach lookup with a password leak
 * check. Each page handler reads the controls, awaits one call into ScamDesk, VpnClient or
 * Identity, and then rebuilds its part of the UI from the returned result. Fields such as
 * _lastNumber, _reportPrefill, _vpnPick, _vpnBusy and _idEmail carry state between calls. The
 * identity flow must run in order: IdentitySend sets _idEmail, IdentityVerify then uses it, and
 * both hand off to IdentityShow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using VelmeTix.Core;

namespace VelmeTix
{
    public partial class MainWindow
    {
        // ---------------- Scam detector ----------------
        private void ScamOpen()
        {
            // The case number is 2041 plus the whole days elapsed since a fixed start, modulo 900,
            // so it cycles between 2041 and 2940; for example, 1000 days gives 2041 + 100 = 2141.
            EvCase.Text = "EVIDENCE #" + (2041 + (int)(DateTime.Now - new DateTime(2026, 1, 1)).TotalDays % 900);
            EvTime.Text = DateTime.Now.ToString("h:mm tt");
            // The sample buttons are added only on the first visit, so reopening the page doesn't
            // duplicate them.
            if (!_scamBuilt)
            {
                _scamBuilt = true;
                foreach (var (label, target) in new[] {
                    ("Fake USPS text", "USPS: Your parcel is on hold due to an incomplete address. Pay the $1.99 fee at usps-redeliver.top/x7 within 24 hours."),
                    ("\"Grandma, it's me\"", "Grandma it's me, I'm in jail and need bail money. Please don't tell mom. Can you send it in gift cards?"),
                    ("Look-alike link", "paypa1-account-verify.com/login"),
                    ("Real IRS site", "https://www.irs.gov") })
                {
                    var b = new Button {
                        Content = label, Cursor = Cursors.Hand,
                        Margin = new Thickness(0, 0, 6, 6), Padding = new Thickness(8, 3, 8, 3),
                        FontFamily = new FontFamily("Consolas"), FontSize = 11.5,
                        Foreground = Ui.B("#2E2A25"), Background = Ui.B("#F5F1E8"),
                        BorderBrush = Ui.B("#0B0B0B"),
                    };
                    // A sample fills the input box and runs the same check as typing the text by
                    // hand.
                    b.Click += async (_, _) => { EvInput.Text = target; await ScamCheck(); };
                    EvTries.Children.Add(b);
                }
            }
            EvInput.Focus();
        }

        private async Task ScamCheck()
        {
            string text = EvInput.Text.Trim();
            // Blank or whitespace-only input does nothing except put focus back in the box.
            if (text.Length == 0) { EvInput.Focus(); return; }
            // The button and the samples stay disabled while the check is awaited, so a second click
            // can't start an overlapping check.
            BtnEvCheck.IsEnabled = false;
            EvTries.IsEnabled = false;
            BtnEvCheck.Content = "Checking...";
            // The old stamp is hidden until the new one's fade-in starts below.
            EvStamp.Opacity = 0;
            EvTime.Text = DateTime.Now.ToString("h:mm tt");

            ScamVerdict v = await ScamDesk.Check(text);

            BtnEvCheck.IsEnabled = true;
            EvTries.IsEnabled = true;
            BtnEvCheck.Content = "Check it";
            EvTitle.Text = v.Title;
            EvReasons.Children.Clear();
            foreach (string r in v.Reasons)
            {
                var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 2) };
                // Every reason row gets the same mark, taken from the overall verdict level: a
                // green check for level 0 and a red cross for any higher level.
                row.Children.Add(new TextBlock { Text = v.Level == 0 ? "✓" : "✕", Width = 20, FontWeight = FontWeights.Bold, FontSize = 14,
                    Foreground = Ui.B(v.Level == 0 ? "#0E7A43" : "#E3170A") });
                row.Children.Add(new TextBlock { Text = r, FontSize = 14, Foreground = Ui.B("#2E2A25"), TextWrapping = TextWrapping.Wrap, MaxWidth = 560 });
                EvReasons.Children.Add(row);
            }
            // The number is kept only for number verdicts; any other kind clears it, so an earlier
            // number doesn't carry over.
            _lastNumber = v.Kind == "number" ? v.Number : "";
            // The report button appears only for a number judged level 1 or 2.
            BtnEvReport.Visibility = v.Kind == "number" && v.Level > 0 ? Visibility.Visible : Visibility.Collapsed;
            EvResult.Visibility = Visibility.Visible;

            // the rubber stamp lands with a small bounce
            var (label, color) = v.Level == 2 ? ("SCAM", "#E3170A") : v.Level == 1 ? ("Careful", "#B26A00") : ("Looks safe", "#0E7A43");
            // The border and the text share one brush, so the stamp's outline and label always
            // match in colour.
            EvStampText.Text = label;
            EvStampText.Foreground = EvStamp.BorderBrush = Ui.B(color);
            var ease = new BackEase { Amplitude = 0.5, EasingMode = EasingMode.EaseOut };
            // The stamp shrinks from 2.4 times its size down to 1 over 420 ms, and the BackEase
            // makes it overshoot slightly before settling.
            var stampAnim = new DoubleAnimation(2.4, 1, TimeSpan.FromMilliseconds(420))
            { EasingFunction = ease };
            // Using one animation object for both axes keeps the X and Y scales exactly in step.
            EvStampScale.BeginAnimation(ScaleTransform.ScaleXProperty, stampAnim);
            EvStampScale.BeginAnimation(ScaleTransform.ScaleYProperty, stampAnim);
            // The fade from 0 to 0.9 takes 260 ms, which is why the shake below is delayed by that
            // same amount.
            EvStamp.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 0.9, TimeSpan.FromMilliseconds(260)));

            // a scam shakes the card once, like a door someone leans on
            if (v.Level == 2)
            {
                // After a 260 ms delay, the card moves to 3, -3, 2 and then 0 pixels at each
                // quarter of 300 ms, so it always ends back at rest.
                EvShake.BeginAnimation(TranslateTransform.XProperty,
                    new DoubleAnimationUsingKeyFrames
                    {
                        BeginTime = TimeSpan.FromMilliseconds(260), Duration = TimeSpan.FromMilliseconds(300),
                        KeyFrames =
                        {
                            new LinearDoubleKeyFrame(3, KeyTime.FromPercent(0.25)),
                            new LinearDoubleKeyFrame(-3, KeyTime.FromPercent(0.5)),
                            new LinearDoubleKeyFrame(2, KeyTime.FromPercent(0.75)),
                            new LinearDoubleKeyFrame(0, KeyTime.FromPercent(1)),
                        }
                    });
            }
        }

        // ---------------- Report a scammer ----------------
        private void ReportOpen()
        {
            // The chips are built only while the panel is still empty, and the first kind starts
            // checked.
            if (RepKinds.Children.Count == 0)
            {
                foreach (string k in ReportKinds)
                    RepKinds.Children.Add(new RadioButton {
                        Content = k, Style = (Style)FindResource("Chip"), GroupName = "repkind",
                        Margin = new Thickness(0, 0, 8, 8), IsChecked = k == ReportKinds[0] });
            }
            // The prefill is used once and then cleared, so a later visit doesn't overwrite what
            // the user typed.
            if (_reportPrefill != "") { RepNumber.Text = _reportPrefill; _reportPrefill = ""; }
            // A banner left from an earlier send is hidden each time the page opens.
            RepBanner.Visibility = Visibility.Collapsed;
            RepNumber.Focus();
        }

        private async Task ReportSend()
        {
            // The kind falls back to "Other" when no chip is checked or the checked chip's content
            // isn't a string.
            string kind = RepKinds.Children.OfType<RadioButton>().FirstOrDefault(r => r.IsChecked == true)?.Content as string ?? "Other";
            BtnRepSend.IsEnabled = false;
            BtnRepSend.Content = "Sending...";
            // Report returns null on success, or otherwise a message that is shown as the banner
            // text.
            string? err = await ScamDesk.Report(RepNumber.Text, kind, RepNote.Text);
            BtnRepSend.IsEnabled = true;
            BtnRepSend.Content = "Send report";
            // Each Ui.Tone entry pairs a background colour (Item1) with a text colour (Item2).
            var tone = err == null ? Ui.Tone["ok"] : Ui.Tone["bad"];
            RepBanner.Background = Ui.B(tone.Item1);
            RepBannerText.Foreground = Ui.B(tone.Item2);
            RepBannerText.Text = err ?? "Thank you. That number is now in the AldeRen.us scam database, and ELLENIA users will be warned when it calls.";
            RepBanner.Visibility = Visibility.Visible;
            // Only the note is cleared after a success; the number stays so it can be seen or sent
            // again.
            if (err == null) RepNote.Text = "";
        }

        // ---------------- VPN ----------------

        // The add-ons show themselves once their page answers -- each vanishes
        // on its own when it's never been set up or isn't reachable.
        private async Task ShowOptionalFeatures()
        {
            var vpn = await VpnClient.Servers();
            // The VPN entry also stays visible while a connection is live, even if the location
            // list failed or came back empty, so the VPN can still be turned off.
            NavVpn.Visibility = (vpn != null && vpn.Count > 0) || VpnClient.IsConnected()
                ? Visibility.Visible : Visibility.Collapsed;
            NavIdentity.Visibility = await Identity.Enabled() ? Visibility.Visible : Visibility.Collapsed;
        }

        private void VpnShow(bool on, string? note = null)
        {
            // In the ring colour, being connected takes priority over being busy.
            VpnRing.Stroke = on ? Ui.B("#4ADE80") : _vpnBusy ? Ui.B("#A855F7") : Ui.B("#2A3557");
            VpnRing.Effect = on ? Ui.Glow("#22C55E", 26, 0.8) : null;
            // In the big label, being busy takes priority over being connected, so "Working..."
            // shows during both connecting and disconnecting.
            VpnBig.Text = _vpnBusy ? "Working..." : on ? "Protected" : "Connect";
            VpnBig.Foreground = on ? Ui.B("#4ADE80") : Ui.B("#E6EAF5");
            VpnSmall.Text = on ? _vpnPickName + " · click to turn off" : "Click to turn on";
            // A null note leaves the current message alone, while an empty string, as passed by
            // VpnOpen, clears it.
            if (note != null) VpnMsg.Text = note;
        }

        private async Task VpnOpen()
        {
            bool premium = License.IsPremium();
            VpnUpsell.Visibility = premium ? Visibility.Collapsed : Visibility.Visible;
            var saved = VpnClient.Saved();
            // The saved location is used only when nothing has been picked yet, so a choice made
            // during this run isn't replaced by the stored one.
            if (_vpnPick == "") { _vpnPick = saved.Server; _vpnPickName = saved.ServerName; }
            VpnShow(VpnClient.IsConnected(), "");

            VpnList.Children.Clear();
            VpnList.Children.Add(Ui.T("Loading locations...", 13, "#7D88A6"));
            List<VpnServer>? servers = await VpnClient.Servers();
            VpnList.Children.Clear();
            // A null list means the fetch failed, and an empty list means no locations exist yet;
            // each case gets its own message.
            if (servers == null) { VpnList.Children.Add(Ui.T("Couldn't load locations. Check your internet.", 13, "#FBBF24")); return; }
            if (servers.Count == 0) { VpnList.Children.Add(Ui.T("VPN locations are being set up. Check back soon.", 13, "#7D88A6")); return; }
            // whatever you picked earlier is gone? move to an open spot
            if (servers.All(s => s.Id != _vpnPick))
            {
                // The first online location is preferred; if none is online, the first one is
                // chosen anyway so a pick always exists.
                var pick = servers.FirstOrDefault(s => s.Online) ?? servers[0];
                _vpnPick = pick.Id; _vpnPickName = pick.Name;
            }

            foreach (var s in servers)
            {
                bool chosen = s.Id == _vpnPick;
                var row = new Grid();
                row.ColumnDefinitions.Add(new ColumnDefinition());
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var left = new StackPanel();
                left.Children.Add(Ui.T(s.Name, 14, "#E6EAF5", true));
                if (!string.IsNullOrWhiteSpace(s.Location)) left.Children.Add(Ui.T(s.Location, 12, "#7D88A6"));
                var dot = Ui.TonePill(s.Online ? "Online" : "Offline", s.Online ? "ok" : "bad");
                Grid.SetColumn(dot, 1);
                row.Children.Add(left);
                row.Children.Add(dot);
                var box = new Border
                {
                    Child = row, CornerRadius = new CornerRadius(12),
                    Padding = new Thickness(14, 10, 14, 10), Margin = new Thickness(0, 0, 0, 8),
                    Background = Ui.B(chosen ? "#1A1430" : "#0D1222"),
                    BorderBrush = Ui.B(chosen ? "#A855F7" : "#1F2940"),
                    BorderThickness = new Thickness(chosen ? 2 : 1),
                    Cursor = s.Online ? Cursors.Hand : Cursors.Arrow,
                };
                // Each row handler captures its own server so a click picks the row that was
                // clicked.
                box.MouseLeftButtonUp += async (_, _) =>
                {
                    // Offline rows and clicks made during a connect or disconnect are ignored.
                    if (!s.Online || _vpnBusy) return;
                    if (VpnClient.IsConnected())
                    { VpnMsg.Text = "Turn the VPN off first, then pick another location."; return; }
                    _vpnPick = s.Id; _vpnPickName = s.Name;
                    // Reopening the page redraws the highlight, and it also fetches the location
                    // list again.
                    await VpnOpen();
                };
                VpnList.Children.Add(box);
            }
        }

        private async Task VpnToggle()
        {
            // This guard ignores repeated clicks while a connect or disconnect is still running.
            if (_vpnBusy) return;
            if (!License.IsPremium()) { VpnShow(false, "The VPN comes with Premium. Add your key on the Premium page."); return; }
            if (_vpnPick == "") { VpnShow(false, "Pick a location first."); return; }
            // The busy flag is set before VpnShow so the ring shows the working colour and label.
            _vpnBusy = true;
            // The direction is taken from the live connection state, not from the ring, which may
            // be out of date.
            bool on = VpnClient.IsConnected();
            // one spot shows the whole story on the ring: resting -> starting -> on
            VpnShow(on, on ? "Turning off..." : "Starting...");
            string? err = null;
            // Disconnect produces no error text, while Connect returns an error or null and
            // reports its progress into VpnMsg as it goes.
            if (on) await VpnClient.Disconnect();
            else err = await VpnClient.Connect(_vpnPick, _vpnPickName,
                new Progress<string>(m => VpnMsg.Text = m));
            // The busy flag is cleared before the final redraw, which reads the connection state
            // again rather than assuming the call worked.
            _vpnBusy = false;
            bool now = VpnClient.IsConnected();
            VpnShow(now, err ?? (now ? "Your connection is protected." : "VPN is off."));
        }

        // ---------------- Identity watch ----------------
        private void IdNote(string text, string tone)
        {
            // The tone key selects a colour pair; the keys used in this window are "ok", "bad" and
            // "mid".
            IdBanner.Background = Ui.B(Ui.Tone[tone].Item1);
            IdBannerText.Foreground = Ui.B(Ui.Tone[tone].Item2);
            IdBannerText.Text = text;
            IdBanner.Visibility = Visibility.Visible;
        }

        private async Task IdentityOpen()
        {
            var (savedEmail, savedToken) = Identity.Load();
            // The saved email fills the box only when it is empty, so text the user typed is kept.
            if (IdEmail.Text == "") IdEmail.Text = savedEmail;
            // The automatic check runs only when both an email and a token are saved and the
            // results list isn't already showing, so switching pages doesn't repeat the lookup.
            if (savedEmail != "" && savedToken != "" && IdListCard.Visibility != Visibility.Visible)
            {
                _idEmail = savedEmail;
                IdNote("Checking " + savedEmail + "...", "mid");
                // If the check fails, the banner is hidden without any message and the user can
                // request a code as usual.
                IdResult again = await Identity.Check(savedEmail, savedToken);
                if (again.Ok) IdentityShow(again);
                else IdBanner.Visibility = Visibility.Collapsed;
            }
        }

        private async Task IdentitySend()
        {
            string email = IdEmail.Text.Trim().ToLowerInvariant();
            if (!email.Contains('@') || !email.Contains('.'))
            { IdNote("Type a full email address, like you@gmail.com.", "bad"); return; }
            _idEmail = email;
            BtnIdSend.IsEnabled = false;
            var (savedEmail, savedToken) = Identity.Load();
            // A saved token for this same address is tried first, which skips emailing a code; if
            // it fails, the code is requested below.
            if (savedEmail == email && savedToken != "")
            {
                IdResult quick = await Identity.Check(email, savedToken);
                if (quick.Ok) { BtnIdSend.IsEnabled = true; IdentityShow(quick); return; }
            }
            IdResult r = await Identity.SendCode(email);
            BtnIdSend.IsEnabled = true;
            if (!r.Ok) { IdNote(r.Error ?? "Something went wrong.", "bad"); return; }
            IdNote(r.Message ?? "We emailed you a 6-digit code.", "ok");
            // Swapping the rows moves the user from typing the email to entering the code.
            IdEmailRow.Visibility = Visibility.Collapsed;
            IdCodeRow.Visibility = Visibility.Visible;
            IdCode.Text = "";
            IdCode.Focus();
        }

        private async Task IdentityVerify()
        {
            BtnIdVerify.IsEnabled = false;
            BtnIdVerify.Content = "Scanning...";
            // Verification uses the address stored by IdentitySend, not whatever is currently in
            // the email box.
            IdResult r = await Identity.Verify(_idEmail, IdCode.Text);
            BtnIdVerify.IsEnabled = true;
            BtnIdVerify.Content = "Show my results";
            if (!r.Ok) { IdNote(r.Error ?? "Something went wrong.", "bad"); return; }
            // A token is saved only when one comes back, and the later quick checks in
            // IdentityOpen and IdentitySend rely on it.
            if (!string.IsNullOrEmpty(r.Token)) Identity.Save(_idEmail, r.Token);
            IdentityShow(r);
        }

        private void IdentityShow(IdResult r)
        {
            // The email row comes back and the code row hides, so the page is ready to look up
            // another address.
            IdCodeRow.Visibility = Visibility.Collapsed;
            IdEmailRow.Visibility = Visibility.Visible;
            IdEmail.Text = _idEmail;

            (string risk, string color) = r.Risk switch
            {
                "high" => ("High", "#F87171"),
                "medium" => ("Medium", "#FBBF24"),
                "low" => ("Low", "#67E8F9"),
                _ => ("All clear", "#4ADE80"),
            };
            IdRisk.Text = risk;
            IdRisk.Foreground = Ui.B(color);
            IdCount.Text = r.Count.ToString();
            IdPw.Text = r.Passwords.ToString();
            IdSummary.Visibility = Visibility.Visible;

            IdList.Children.Clear();
            // The wording adds "es" for any count other than 1, so 1 gives "breach" and 3 gives
            // "breaches"; only "high" risk uses the bad tone.
            if (r.Count == 0)
                IdNote("Good news: " + _idEmail + " isn't in any known data breach.", "ok");
            else
                IdNote($"{_idEmail} showed up in {r.Count} data breach{(r.Count == 1 ? "" : "es")}. Open each one to see what to do.",
                    r.Risk == "high" ? "bad" : "mid");

            foreach (IdBreach b in r.Breaches)
            {
                var head = new StackPanel { Orientation = Orientation.Horizontal };
                head.Children.Add(Ui.T(b.Name, 15, "#E6EAF5", true));
                // Only the first four characters of the date are shown, and only when the date is
                // at least that long; account counts use group separators, so 1234567 shows as
                // 1,234,567 in an en-US culture.
                head.Children.Add(Ui.T("   " + (b.Date.Length >= 4 ? b.Date[..4] : "") +
                    (b.Accounts > 0 ? $" · {b.Accounts:N0} accounts" : ""), 12, "#7D88A6"));

                var leaks = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
                foreach (string what in b.Leaked)
                {
                    // These are case-sensitive substring matches, so an item such as "Passwords"
                    // is marked bad while "password" is not.
                    bool bad = what.Contains("Password") || what.Contains("Credit") || what.Contains("Bank")
                        || what.Contains("Social security");
                    var p = Ui.Pill(what, bad ? "#3B1219" : "#3A2A0A", bad ? "#F87171" : "#FBBF24");
                    p.HorizontalAlignment = HorizontalAlignment.Left;
                    p.Margin = new Thickness(0, 0, 6, 6);
                    leaks.Children.Add(p);
                }
                var tips = new StackPanel { Margin = new Thickness(0, 4, 0, 0) };
                foreach (string tip in b.Advice)
                {
                    var t = Ui.T("•  " + tip, 13, "#C9D1E8");
                    t.TextWrapping = TextWrapping.Wrap;
                    t.TextTrimming = TextTrimming.None;
                    t.Margin = new Thickness(0, 2, 0, 2);
                    tips.Children.Add(t);
                }
                var expander = new Expander
                {
                    Header = head, Foreground = Ui.B("#E6EAF5"),
                    Margin = new Thickness(0, 6, 0, 6),
                    Content = new StackPanel { Margin = new Thickness(24, 0, 0, 6), Children = { leaks, tips } },
                };
                // Each breach sits in a border with only a bottom edge, which draws a divider line
                // between entries.
                IdList.Children.Add(new Border { BorderBrush = Ui.B("#1A2236"), BorderThickness = new Thickness(0, 0, 0, 1), Child = expander });
            }
            // IdentityOpen checks this card's visibility, so showing it only when breaches exist
            // lets an empty result be checked again on the next visit.
            IdListCard.Visibility = r.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private async Task PasswordCheck()
        {
            string pw = PwBox.Password;
            // An empty password is ignored and no lookup is made.
            if (pw.Length == 0) return;
            BtnPwCheck.IsEnabled = false;
            // A null result means the lookup failed, and a number is how many times the password
            // was seen.
            long? seen = await Identity.PasswordLeaks(pw);
            PwBox.Clear();   // the box is wiped right after the check
            BtnPwCheck.IsEnabled = true;
            // The box has already been cleared before any of these three messages appears, whether
            // or not the lookup worked.
            if (seen == null)
            { PwResult.Text = "Couldn't check right now. Try again."; PwResult.Foreground = Ui.B("#FBBF24"); }
            else if (seen > 0)
            { PwResult.Text = $"This password has leaked {seen:N0} times. Stop using it everywhere and pick a new one."; PwResult.Foreground = Ui.B("#F87171"); }
            else
            { PwResult.Text = "Good: this password isn't in any known leak. Use it on one site only."; PwResult.Foreground = Ui.B("#4ADE80"); }
        }

        // ---------------- Chart vs stages ----------------
        private void ShowStages(bool on)
        {
            // The stages panel and the chart panel are always shown one at a time, never together.
            StagesPanel.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
            ChartPanel.Visibility = on ? Visibility.Collapsed : Visibility.Visible;
            // Only when switching back to the chart are the back button hidden and _stagesHide
            // stopped; turning stages on leaves both as they are.
            if (!on) { BtnStagesBack.Visibility = Visibility.Collapsed; _stagesHide.Stop(); }
        }
    }
}
