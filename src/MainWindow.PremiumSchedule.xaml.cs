/*
 * Drives the Premium page and the Protection page's folder, exploit and scheduled-scan actions. A
 * licence is loaded or refreshed through License, and its state decides the plan pill, the licence
 * card and whether the feature switches can be used. Activating a key or switching a feature
 * changes state through License or Premium, then the page is always redrawn in a finally block.
 * Protection actions open a Windows dialog or confirmation first and act only on a positive
 * answer. Scheduled scans are read into cards built from scratch, and adding or deleting one
 * reloads the list and the next-scan display.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using VelmeTix.Core;
using Path = System.IO.Path;

namespace VelmeTix;

public partial class MainWindow : Window
{
    // ============== Premium & Smart Protection ==============

    private async Task RefreshPremiumInner()
    {
        var license = License.Load();
        bool premium = License.IsPremium(license);

        // The plan pill.
        PlanPillText.Text = premium ? "PREMIUM" : "FREE";
        PlanPill.Background = premium ? Ui.G("#7C3AED", "#EC4899") : Ui.B("#1A2140");
        PlanPillText.Foreground = premium ? Ui.B("#FFFFFF") : Ui.B("#C4B5FD");

        // The License card.
        if (premium)
        {
            // Only the first eleven characters of the key are shown, and the rest is masked; the
            // device count is added only when the plan covers more than one.
            PlanText.Text = $"{license.PlanName} · key {license.Key[..11]}-••••-••••" +
                (license.Devices > 1 ? $" · up to {license.Devices} devices" : "") +
                ". Thank you for supporting VelmeTix!";
            KeyMsg.Text = "Premium is on. Turn on the features below.";
        }
        else if (license.Key != "")
        {
            // A key that is stored but not premium is split in two: a known end status names that
            // status, and any other status is treated as a check that could not be made.
            PlanText.Text = license.Status is "cancelled" or "suspended" or "expired" or "revoked"
                ? $"Your Premium key is {license.Status}. Renew on renewals.example, or contact support@helpdesk.example."
                : "We couldn't confirm your key for a while. Connect to the internet and open this page again.";
        }
        else
        {
            PlanText.Text = "Free plan. Upgrade for the live threat feed, USB auto-scan, weekly report and smart scam check.";
        }
        BtnGetPremium.Visibility = premium ? Visibility.Collapsed : Visibility.Visible;
        BtnRemoveKey.Visibility = license.Key != "" ? Visibility.Visible : Visibility.Collapsed;

        // Free users get an empty set, so every switch below ends up unchecked as well as
        // disabled.
        var on = premium ? await Premium.On() : new HashSet<string>();

        (CheckBox Switch, string Task, TextBlock Note, string Text)[] rows =
        [
            (SwFeed,   Premium.FeedTask,   FeedNote,   "Lists refresh every hour."),
            (SwUsb,    Premium.UsbTask,    UsbNote,    "Plug in a USB drive and it's scanned automatically."),
            (SwReport, Premium.ReportTask, ReportNote, "Your report opens every Sunday at 10 AM."),
        ];
        foreach (var (sw, task, note, text) in rows)
        {
            sw.IsEnabled = premium;
            sw.IsChecked = on.Contains(task);
            // Three outcomes: free shows "Premium", premium and checked shows "On." plus the row's
            // text, premium and unchecked shows "Off".
            note.Text = !premium ? "Premium" : sw.IsChecked == true ? "On. " + text : "Off";
        }

        // Live feed: when it refreshed.
        var meta = Blocklist.ReadMeta();
        // Runs after the loop so that it replaces the generic note for the feed with the last
        // refresh time, and only when a time was recorded.
        if (premium && on.Contains(Premium.FeedTask) && meta.Updated is { } updated)
            FeedNote.Text = $"On. Last refresh {updated:MMM d, h:mm tt}.";

        // USB auto-scan: what happened to the last plugged-in drive.
        var usbScans = Premium.UsbScans();
        if (premium && on.Contains(Premium.UsbTask) && usbScans.Count > 0)
        {
            // Only the last entry in the list is reported.
            var last = usbScans[^1];
            // A scan marked running is shown as in progress only within three hours of its start;
            // an older one falls through to the stopped or result text. For example, one that
            // started five hours ago and has Found equal to 2 shows "2 threat(s) found."
            UsbNote.Text = last.Running && DateTime.Now - last.Time < TimeSpan.FromHours(3)
                ? $"Scanning {last.Drive} now (started {last.Time:h:mm tt}). Big drives take a few minutes."
                : last.Stopped ? $"On. Scan of {last.Drive} was stopped at {last.Time:h:mm tt}."
                : "On. Last drive scanned " + last.Time.ToString("MMM d, h:mm tt") + ": " +
                  (last.Found == 0 ? "clean." : $"{last.Found} threat(s) found.");
        }

        SmartNote.Text = premium ? "On. Use the Check a link box on the Protection page." : "Premium";
        BtnOpenReport.IsEnabled = premium;
        BtnTrySmart.IsEnabled = premium;
    }

    /// <summary>Redeem a Premium key (ELLENIA-XXXX-...) or an invite code (SHIELD-...)
    /// from the key box. Invite codes need the email that was invited.</summary>
    private async Task ActivateKey()
    {
        string box = KeyBox.Text;
        if (string.IsNullOrWhiteSpace(box))
        {
            KeyMsg.Text = "Paste your Premium key (ELLENIA-XXXX-…) or an invite code (SHIELD-…) first.";
            return;
        }
        // Any text that License.IsKey does not accept is treated as an invite code.
        bool isInvite = !License.IsKey(box);

        // An invite code needs the invited email.
        if (isInvite && !InviteEmail.Text.Contains('@'))
        {
            InviteEmailRow.Visibility = Visibility.Visible;
            KeyMsg.Text = "That's an invite code. Type your email above, then click Activate again.";
            InviteEmail.Focus();
            return;
        }

        // The button stays disabled while the request runs, so a second click cannot start a
        // second activation; the finally block turns it back on.
        BtnActivate.IsEnabled = false;
        KeyMsg.Text = isInvite ? "Redeeming your invite code..." : "Checking your key...";
        try
        {
            var (state, msg, ok) = isInvite
                ? await License.Redeem(box, InviteEmail.Text)
                : await License.Activate(box);
            // The email is cleared only on success, so after a failed redeem the user can retry
            // without typing it again.
            if (ok)
            {
                InviteEmail.Text = "";
                InviteEmailRow.Visibility = Visibility.Collapsed;
            }
            // The message returned by License is shown whether or not it succeeded.
            KeyMsg.Text = msg;

            // Premium just turned on: turn on its features automatically. The customer can
            // still switch any of them off right away.
            if (ok)
            {
                KeyBox.Text = "";
                foreach (var task in new[]
                {
                    Premium.FeedTask,
                    Premium.UsbTask, Premium.ReportTask,
                })
                {
                    // Each feature is set on its own and failures are ignored, so one feature that
                    // cannot be turned on does not stop the others or the success banner.
                    try { await Premium.Set(task, true); } catch { }
                }
                ShowPremiumBanner(msg + " Live threat feed, USB auto-scan and the weekly report are on.", "ok");
                System.Media.SystemSounds.Asterisk.Play();
            }
        }
        finally
        {
            BtnActivate.IsEnabled = true;
            // Runs even if activation throws, so the page always matches the stored licence
            // afterwards.
            await RefreshPremium();
        }
    }

    private async Task PremiumSwitch(CheckBox sw, string task, string label)
    {
        // The wanted state is read first, because the click has already changed the box and every
        // later path either keeps it or reverts it.
        bool want = sw.IsChecked == true;
        if (!License.IsPremium(null))
        {
            // Reverting the box keeps a free user from seeing a switch that looks on.
            sw.IsChecked = false;
            ShowPremiumBanner(label + " is part of Premium.", "warn");
            return;
        }
        // Disabled during the change so that quick repeated clicks cannot send overlapping Set
        // calls.
        sw.IsEnabled = false;
        try
        {
            await Premium.Set(task, want);
            ShowPremiumBanner(label + " is " + (want ? "on" : "off") + ".", want ? "ok" : "warn");
        }
        catch (Exception ex)
        {
            // On failure the box goes back to its previous state, the opposite of what was asked
            // for.
            sw.IsChecked = !want;
            ShowPremiumBanner("Couldn't change " + label + ": " + ex.Message, "bad");
        }
        finally { await RefreshPremium(); }
    }

    /// <summary>Checks the Premium key in the background, so a key that stopped working
    /// while the app was open is noticed.</summary>
    private async Task CheckLicenseQuietly()
    {
        try
        {
            var license = await License.Refresh();
            // A stored key that is no longer premium turns every feature off. A premium licence
            // sets each feature that is already on again, with failures skipped one by one.
            if (license.Key != "" && !License.IsPremium(license))
                await Premium.RemoveAll();          // licence lapsed: keep none on
            else if (License.IsPremium(license))
                foreach (var task in await Premium.On())
                    try { await Premium.Set(task, true); } catch { }
            // The page is redrawn only when it is showing; other pages are left alone.
            if (PagePremium.Visibility == Visibility.Visible)
                await RefreshPremium();
        }
        catch { }
    }

    // ============== Protection ==============

    /// <summary>Let one app change the protected folders, using Windows' own dialog.</summary>
    private async Task AllowApp()
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Pick an app you trust to change your files",
            Filter = "Programs (*.exe)|*.exe",
        };
        // A cancelled dialog does nothing.
        if (dlg.ShowDialog(this) != true) return;
        try
        {
            await Defender.AllowApp(dlg.FileName);
            ShowProtBanner(System.IO.Path.GetFileName(dlg.FileName) + " can now change your protected folders.", "ok");
        }
        catch (Exception ex) { ShowProtBanner("Couldn't allow that app: " + ex.Message, "bad"); }
    }

    /// <summary>Pick any folder to lock down against ransomware.</summary>
    private async Task ProtectFolder()
    {
        var dlg = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "Pick a folder to lock down against ransomware",
        };
        if (dlg.ShowDialog(this) != true) return;
        try
        {
            await Defender.ProtectFolder(dlg.FolderName);
            // The protection view is refreshed before the banner, so the new folder is listed when
            // the message appears.
            await RefreshProtect();
            ShowProtBanner(dlg.FolderName + " is now protected.", "ok");
        }
        catch (Exception ex) { ShowProtBanner("Couldn't protect that folder: " + ex.Message, "bad"); }
    }

    /// <summary>Turn on the system exploit defenses.</summary>
    private async Task Harden()
    {
        // Nothing changes unless the user answers Yes; closing the box or choosing No returns at
        // once.
        if (MessageBox.Show(this,
            "Turn on all system exploit defenses (DEP, ASLR, CFG, SEHOP)? Very old programs can misbehave. Takes effect after a restart.",
            "VelmeTix", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        try
        {
            await Defender.HardenMitigations();
            await RefreshProtect();
            ShowProtBanner("Exploit guard hardened. Restart your PC to finish.", "ok");
        }
        catch (Exception ex) { ShowProtBanner("Couldn't harden: " + ex.Message, "bad"); }
    }


    // ------------- Planned scans: list -------------
    private async Task LoadPlanned()
    {
        // Existing cards are removed first, so reloading after an add or delete does not duplicate
        // them.
        PlannedPanel.Children.Clear();
        List<PlannedScan> scans;
        try { scans = await Scheduler.List(); }
        catch (Exception ex)
        {
            PlannedPanel.Children.Add(Ui.T("Couldn't read scheduled scans: " + ex.Message, 13, "#F87171"));
            return;
        }
        if (scans.Count == 0)
            PlannedPanel.Children.Add(Ui.T("No scans planned yet.", 13, "#7D88A6"));

        foreach (var s in scans)
        {
            var text = new StackPanel();
            text.Children.Add(Ui.T(s.Description, 14, "#E6EAF5", true));
            // A scan with no next run time, or one that is already in the past, is shown as
            // "Finished".
            string next = s.Next.HasValue && s.Next.Value > DateTime.Now
                ? "Next: " + s.Next.Value.ToString("ddd MMM d, h:mm tt", Ui.Inv)
                : "Finished";
            text.Children.Add(Ui.T(next, 12, "#7D88A6"));

            var icon = Ui.T("\uE74D", 12, "#F87171");
            icon.FontFamily = new FontFamily("Segoe MDL2 Assets");
            var del = new Button
            {
                Content = icon,
                Style = (Style)FindResource("Btn"), Margin = new Thickness(0), Padding = new Thickness(10, 6, 10, 6),
                ToolTip = "Delete this schedule",
            };
            del.Click += async (_, _) =>
            {
                // A failed delete still reloads the list and the next-scan display, so the cards
                // show what is really scheduled.
                try { await Scheduler.Delete(s.Path, s.Name); }
                catch (Exception ex) { ScheduleMsg.Foreground = Ui.B("#F87171"); ScheduleMsg.Text = "Couldn't delete: " + ex.Message; }
                await LoadPlanned();
                await UpdateNextScan();
            };

            PlannedPanel.Children.Add(Ui.ListCard(Ui.Row(text, del)));
        }
    }

    private async Task AddSchedule()
    {
        // Red is set in advance because every early exit is an error; only a successful save turns
        // the message green.
        ScheduleMsg.Foreground = Ui.B("#F87171");
        if (PickDate.SelectedDate is not { } day)
        {
            ScheduleMsg.Text = "Pick a date first.";
            return;
        }
        // Only a 1 to 12 clock is accepted. For example "0:30" or "13" is rejected, and "12:15"
        // with AM gives hour 12 % 12 = 0, which is 00:15.
        if (!DateTime.TryParseExact(TimeBox.Text.Trim(), ["H:mm", "HH:mm", "%H", "HH"],
                Ui.Inv, System.Globalization.DateTimeStyles.None, out var clock) || clock.Hour == 0 || clock.Hour > 12)
        {
            ScheduleMsg.Text = "Type the time like 2:00 or 11:30, then pick AM or PM.";
            return;
        }
        // For example "2:30" with PM gives 2 % 12 + 12 = 14, so the scan runs at 14:30 on the
        // chosen day.
        int hour = clock.Hour % 12 + (ChipPM.IsChecked == true ? 12 : 0);
        var when = day.Date.AddHours(hour).AddMinutes(clock.Minute);
        // When neither once nor weekly is selected, the scan repeats daily.
        string repeat = ChipOnce.IsChecked == true ? "once" : ChipWeekly.IsChecked == true ? "weekly" : "daily";

        // Only one-time scans are checked against the present; a daily or weekly start in the past
        // is accepted.
        if (repeat == "once" && when <= DateTime.Now)
        {
            ScheduleMsg.Text = "That time already passed. Pick a time in the future.";
            return;
        }

        bool full = ChipFull.IsChecked == true;
        string kind = full ? "Full scan" : "Quick scan";
        string time = when.ToString("h:mm tt", Ui.Inv);
        // For example, weekly with a Tuesday at 2:30 PM gives "every Tuesday at 2:30 PM"; once
        // gives a text such as "once on Mar 4 at 2:30 PM".
        string timing = repeat switch
        {
            "once" => "once on " + when.ToString("MMM d", Ui.Inv) + " at " + time,
            "weekly" => $"every {when.DayOfWeek} at {time}",
            _ => "every day at " + time,
        };
        var desc = kind + ", " + timing;

        BtnAddSchedule.IsEnabled = false;
        try
        {
            await Scheduler.Add(when, full, repeat, ChkAutoRemove.IsChecked == true, desc);
            ScheduleMsg.Foreground = Ui.B("#4ADE80");
            ScheduleMsg.Text = "Saved: " + desc + ".";
        }
        catch (Exception ex) { ScheduleMsg.Text = "Couldn't save the schedule: " + ex.Message; }
        finally
        {
            // The button comes back only if _busy is false.
            BtnAddSchedule.IsEnabled = !_busy;
        }

        // The list is reloaded whether or not the save worked.
        await LoadPlanned();
        await UpdateNextScan();
    }
}
