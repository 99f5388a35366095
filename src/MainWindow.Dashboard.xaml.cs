/*
 * Drives the dashboard's main window. RefreshAll loads a snapshot off the UI thread and scores
 * protection from the antivirus status and preferences. It then fills the status text, counters,
 * gauge, module rows, threat-type bars and quick-fix tips. A timer then counts the numbers and
 * gauge up from zero, reading targets that RefreshAll stores in shared fields. Update checking and
 * installing share the _update result and the _updating flag, so an install only proceeds after a
 * check has found a version and while no scan is busy.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using VelmeTix.Core;

namespace VelmeTix;

public partial class MainWindow : Window
{
    /// <summary>
    /// In quiet mode the check runs with no messages, and errors are dropped. It returns at once
    /// while an install is running.
    /// </summary>
    private async System.Threading.Tasks.Task CheckForUpdate(bool quiet)
    {
        if (_updating) return;
        if (!quiet)
        {
            BtnCheckUpdate.IsEnabled = false;
            CheckUpdateMsg.Text = "Checking...";
        }
        try
        {
            // _update is replaced on every check, and null means nothing newer, which makes
            // InstallUpdate return without doing anything.
            _update = await Updater.Check();
            if (_update is not null)
            {
                // Notes go on a second line only when non-empty, so empty notes leave just
                // "Version x".
                UpdateText.Text = $"Version {_update.Version}" + (string.IsNullOrEmpty(_update.Notes) ? "" : "\n" + _update.Notes);
                UpdateText.ToolTip = _update.Notes;
                UpdateCard.Visibility = Visibility.Visible;
                Ui.Animate(UpdateCard, OpacityProperty, 0, 1, 500);
                if (!quiet) CheckUpdateMsg.Text = $"Version {_update.Version} is ready. Use Install now in the sidebar.";
            }
            else if (!quiet)
            {
                CheckUpdateMsg.Text = $"You have the latest version ({Updater.Current}).";
            }
        }
        catch (Exception ex)
        {
            if (!quiet) CheckUpdateMsg.Text = "Couldn't check for updates: " + ex.Message;
        }
        finally
        {
            // Runs in quiet mode too, where the button was never disabled, so the button always
            // ends up enabled.
            BtnCheckUpdate.IsEnabled = true;
        }
    }

    private async System.Threading.Tasks.Task InstallUpdate()
    {
        // When a scan is busy, the reason goes in the progress text and nothing is downloaded.
        if (_update is null || _updating) return;
        if (_busy)
        {
            UpdateProgress.Visibility = Visibility.Visible;
            UpdateProgress.Text = "Finish or stop the current scan first.";
            return;
        }
        // Set before the first await, so a second click or a background check returns early during
        // the download.
        _updating = true;
        BtnInstallUpdate.IsEnabled = false;
        UpdateProgress.Visibility = Visibility.Visible;
        UpdateProgress.Text = "Downloading... 0%";
        try
        {
            // Progress<int> is created on the UI thread, so its reports come back there and the
            // handler can set the text directly.
            var progress = new Progress<int>(p => UpdateProgress.Text = $"Downloading... {p}%");
            await Updater.DownloadAndRun(_update, progress);
            UpdateProgress.Text = "Installing. VelmeTix will reopen in a moment.";
            // The short pause keeps the installing message visible before the app shuts down.
            await System.Threading.Tasks.Task.Delay(1200);
            Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            // Resetting the button and the flag allows a retry with the same _update.
            UpdateProgress.Text = "Update failed: " + ex.Message;
            BtnInstallUpdate.IsEnabled = true;
            _updating = false;
        }
    }

    private void ShowPrivacy(bool show)
    {
        // The two panels are always set opposite, so exactly one of them is visible.
        PrivacyFull.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        AboutCards.Visibility = show ? Visibility.Collapsed : Visibility.Visible;
    }

    // Opens a link through the Windows shell (explorer.exe), falling back to
    // shell execute if that fails.
    private void OpenExternal(string target)
    {
        try
        {
            // The target is wrapped in quotes so that spaces or & characters in a mailto line stay
            // one argument.
            var psi = new ProcessStartInfo("explorer.exe", "\"" + target + "\"") { UseShellExecute = false };
            using var _ = Process.Start(psi);
            return;
        }
        catch { }
        // Reached only when starting explorer threw. Failures here are ignored as well, so the
        // method never throws.
        try
        {
            var psi = new ProcessStartInfo(target) { UseShellExecute = true };
            using var _ = Process.Start(psi);
        }
        catch { }
    }

    // Opens a mailto: compose line with app details appended, and copies the
    // address so it can be pasted elsewhere.
    private void Mail(string subject, string body)
    {
        // The version parts use ?., so a missing assembly version leaves them blank instead of
        // throwing.
        var ver = typeof(MainWindow).Assembly.GetName().Version;
        // The details block is added to the body so support sees the app, Windows and definition
        // versions. It shows "unknown" when RefreshAll found no status.
        var meta = $"\n---\nELLENIA Shield {ver?.Major}.{ver?.Minor}.{ver?.Build}" +
                   $"\nWindows {Environment.OSVersion.Version}" +
                   $"\nDefender definitions {_data?.Status?.SigVersion ?? "unknown"}\n";
        // EscapeDataString keeps spaces, newlines, & and ? from breaking the query; for example, a
        // space becomes %20 and a newline becomes %0A.
        var url = $"mailto:{SupportEmail}?subject={Uri.EscapeDataString(subject)}" +
                  $"&body={Uri.EscapeDataString(body + meta)}";
        OpenExternal(url);
        // A clipboard failure is ignored so that the message below still appears.
        try { Clipboard.SetText(SupportEmail); } catch { }
        AboutMsg.Text = $"Opening your email app. No email app? {SupportEmail} is copied, so paste it into any email.";
    }

    private async System.Threading.Tasks.Task RefreshAll()
    {
        // Snapshot.Load runs on the thread pool, and everything after the await touches controls
        // back on the UI thread.
        _data = await System.Threading.Tasks.Task.Run(Snapshot.Load);
        var s = _data.Status;
        int active = _data.Threats.Count(t => t.IsActive);
        int removed = _data.Named.Count(d => d.Removed);
        // Maps each counter TextBlock to its final value, which AnimTick counts up toward.
        _targets = new Dictionary<TextBlock, int>
        {
            [StatDetected] = _data.Named.Count,
            [StatRemoved] = removed,
            [StatActive] = active,
            [StatScans] = _data.History.Count,
        };

        // Protection score = how fully Defender is protecting you, 0-100.
        var (score, tips) = Score(s, active, _data.Pref);
        // Saved for AnimTick and for the gauge colour bands below.
        _scoreTarget = score;
        string chipBg, chipFg;
        // Chip bands are 100 for green, 70 to 99 for amber and below 70 for red; for example, a
        // score of 85 gives an amber chip.
        if (score >= 100) { chipBg = "#0F3B2E"; chipFg = "#4ADE80"; }
        else if (score >= 70) { chipBg = "#3A2A0A"; chipFg = "#FBBF24"; }
        else { chipBg = "#3B1219"; chipFg = "#F87171"; }
        TitleScore.Background = Ui.B(chipBg);
        TitleScoreText.Foreground = TitleScoreIcon.Foreground = Ui.B(chipFg);
        TitleScoreIcon.Text = score >= 100 ? "\uE73E" : "\uE7BA";
        TitleScoreText.Text = $"{score}% PROTECTION";
        TitleScore.Visibility = Visibility.Visible;
        FillTips(tips, score);

        if (active > 0)
        {
            StatActive.Foreground = Ui.B("#F87171");
            StatActive.Effect = Ui.Glow("#EF4444", 26, 0.9);
            SubActive.Text = "needs action now";
            BtnRemove.Visibility = Visibility.Visible;
        }
        else
        {
            StatActive.Foreground = Ui.B("#FBBF24");
            StatActive.Effect = Ui.Glow("#F59E0B", 22, 0.7);
            SubActive.Text = "all clear";
            BtnRemove.Visibility = Visibility.Collapsed;
        }
        // The newest scan is picked by start time, and an empty history asks the user to run the
        // first one.
        var last = _data.History.OrderBy(h => h.Start).LastOrDefault();
        SubScans.Text = last is not null ? "last one " + Ui.Ago(last.Start) : "run your first one";
        // Detections without a time are skipped, so the latest timed detection is shown.
        var det = _data.Named.Where(d => d.Time.HasValue).OrderBy(d => d.Time).LastOrDefault();
        SubDetected.Text = det is not null ? det.Name + ", " + Ui.Ago(det.Time) : "none on record";
        SubDetected.ToolTip = det is not null ? det.Name + "\n" + det.Path : null;

        // At most two threat names go into the subtext.
        var activeNames = _data.Threats.Where(t => t.IsActive).Select(t => t.Name).Take(2).ToList();
        // Checks run in priority order and the first match wins, so with active threats and
        // real-time off, only the threats message is shown.
        if (s is null)
        {
            StatusText.Text = "Defender unavailable";
            StatusText.Foreground = Ui.G("#F97316", "#EF4444");
            SubText.Text = "The antivirus engine built into Windows is turned off, so VelmeTix has nothing to scan with.";
        }
        else if (active > 0)
        {
            StatusText.Text = $"{active} threat{(active > 1 ? "s" : "")} found";
            StatusText.Foreground = Ui.G("#F97316", "#EF4444", "#EC4899");
            SubText.Text = string.Join(", ", activeNames) + ". Hit Remove threats to wipe them out.";
        }
        else if (!string.IsNullOrEmpty(s.Mode) && s.Mode != "Normal")
        {
            StatusText.Text = "Defender is passive";
            StatusText.Foreground = Ui.G("#FBBF24", "#F97316");
            SubText.Text = "Another antivirus is in charge, so Defender scans may not run.";
        }
        else if (!s.RealTime)
        {
            StatusText.Text = "Real-time shield is OFF";
            StatusText.Foreground = Ui.G("#FBBF24", "#F97316");
            SubText.Text = "Turn it on in Windows Security > Virus & threat protection.";
        }
        else
        {
            StatusText.Text = "You're protected";
            StatusText.Foreground = Ui.G("#4ADE80", "#22D3EE", "#A855F7");
            SubText.Text = "100% clean: no active threats  |  Last scan " + Ui.Ago(s.LastScan);
        }

        // Gauge, colored by how protected you are.
        if (_scoreTarget >= 85)
        {
            // Gauge bands are 85 and up, 60 to 84, and below 60, unlike the chip's bands; for
            // example, a score of 90 gets an amber chip but this cyan-to-pink arc.
            GaugeArc.Stroke = Ui.G("#22D3EE", "#A855F7", "#EC4899");
            GaugeArc.Effect = Ui.Glow("#22D3EE", 18, 0.8);
            ScoreLabel.Text = "PROTECTION";
        }
        else if (_scoreTarget >= 60)
        {
            GaugeArc.Stroke = Ui.G("#FBBF24", "#F97316");
            GaugeArc.Effect = Ui.Glow("#F59E0B", 18, 0.8);
            ScoreLabel.Text = "PROTECTION";
        }
        else
        {
            GaugeArc.Stroke = Ui.G("#F97316", "#EF4444");
            GaugeArc.Effect = Ui.Glow("#EF4444", 18, 0.9);
            ScoreLabel.Text = "PROTECTION";
        }
        if (s is not null)
        {
            EngineText.Text = $"Windows security engine\n{s.ProductVersion}, {s.Mode} mode";
            DefText.Text = s.SigVersion + "\n" + Ui.Ago(s.SigUpdated);
            FillModules(s);
        }
        else
        {
            EngineText.Text = "Not available";
            DefText.Text = "-";
        }
        FillTypes();
        DrawChart();
        FillHistory();

        // Resetting the step before starting the timer makes every refresh animate from zero.
        _animStep = 0;
        _anim.Start();
        await UpdateNextScan();
    }

    // 100 minus what's missing, each gap priced by what closing it is worth.
    private (int score, List<(string text, int pts, Action fix)> tips) Score(DefStatus? s, int active, DefPref pref)
    {
        // Each missing protection adds a tip worth some points, and the score is 100 minus their
        // sum, clamped to 0 to 100. For example, real-time off (30) plus definitions five days old
        // (6) gives 64.
        var tips = new List<(string text, int pts, Action fix)>();
        // With no status, the score is 0 and no tips are produced.
        if (s is null) return (0, tips);
        // The local helper adds a tip only when its condition is true.
        void gap(bool missing, string text, int pts, Action fix) { if (missing) tips.Add((text, pts, fix)); }
        // Each active threat costs 15, so three cost 45, and seven or more push the score to 0
        // through the clamp.
        gap(active > 0, "Remove threats", 15 * active, RemoveThreats);
        gap(!string.IsNullOrEmpty(s.Mode) && s.Mode != "Normal", "Make Defender your main antivirus", 25, MakeMainAv);
        gap(!s.RealTime, "Turn on real-time protection", 30, OpenThreatSettings);
        gap(!s.Behavior, "Turn on behavior monitor", 12, OpenThreatSettings);
        // The two definition gaps never both apply: an age over 7 costs 15, over 2 up to 7 costs
        // 6, and 2 or less costs nothing.
        gap(s.SigAge > 7, "Update definitions", 15, UpdateDefs);
        gap(s.SigAge is > 2 and <= 7, "Update definitions", 6, UpdateDefs);
        gap(!s.Ioav, "Turn on download scanning", 8, OpenThreatSettings);
        gap(!s.Tamper, "Turn on tamper protection", 8, OpenThreatSettings);
        // No recorded scan counts the same as a scan older than seven days.
        gap(s.LastScan is null || (DateTime.Now - s.LastScan.Value).TotalDays > 7, "Run a quick scan", 8, QuickScan);
        gap(!s.Antispyware, "Turn on anti-spyware", 7, OpenThreatSettings);
        gap(!s.Nis, "Turn on network inspection", 5, OpenThreatSettings);
        // Preference gaps count only when preferences were read, and each value other than exactly
        // 1 counts as missing.
        if (pref is not null)
        {
            gap(pref.NetProt != 1, "Network protection", 4, TurnOnPrefs);
            gap(pref.Cfa != 1, "Folder lockdown", 4, TurnOnPrefs);
            gap(pref.Pua != 1, "Junk-app blocking", 3, TurnOnPrefs);
        }
        // Sorting by points puts the largest gains first for FillTips; the sort is stable, so
        // equal points keep the order above.
        return (Math.Clamp(100 - tips.Sum(t => t.pts), 0, 100),
                tips.OrderByDescending(t => t.pts).ToList());
    }

    private void FillTips(List<(string text, int pts, Action fix)> tips, int score)
    {
        // The panel is rebuilt from scratch on every refresh.
        TipsPanel.Children.Clear();
        // No tips and a score under 100 means Defender's status couldn't be read: nothing to claim.
        if (tips.Count == 0)
        {
            if (score == 100) TipsPanel.Children.Add(Ui.T("Perfect score. Every shield is up.", 13, "#4ADE80", true));
            return;
        }
        TipsPanel.Children.Add(new TextBlock
        {
            Text = "Get to 100:", FontSize = 12,
            Foreground = Ui.B("#7D88A6"), VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 6),
        });
        // Only the three most valuable tips become buttons, though the score counts every gap.
        foreach (var (text, pts, fix) in tips.Take(3))
        {
            var chip = new StackPanel { Orientation = Orientation.Horizontal };
            chip.Children.Add(Ui.T(text, 12, "#E6EAF5"));
            chip.Children.Add(Ui.T($"  +{pts}", 12, "#4ADE80", true));
            var btn = new Button
            {
                Style = (Style)FindResource("Btn"),
                Padding = new Thickness(10, 5, 10, 5),
                Margin = new Thickness(0, 0, 6, 6),
                Content = chip,
                ToolTip = $"Adds {pts} points to your protection score"
            };
            // Each button's lambda captures its own fix from the deconstructed loop variable.
            btn.Click += (_, _) => fix();
            TipsPanel.Children.Add(btn);
        }
    }

    private void AnimTick(object? sender, EventArgs e)
    {
        _animStep++;
        // The animation runs over 50 ticks.
        double p = Math.Min(1.0, _animStep / 50.0);
        // Cubic ease-out: at step 25, p is 0.5 and eased is 0.875, so a target of 8 shows 7.
        double eased = 1 - Math.Pow(1 - p, 3);
        foreach (var (tb, target) in _targets!)
            tb.Text = ((int)Math.Round(target * eased)).ToString();
        ScoreText.Text = ((int)Math.Round(_scoreTarget * eased)).ToString();
        SetGauge(_scoreTarget * eased);
        // On the last tick eased is exactly 1, so the exact targets are shown before the timer
        // stops.
        if (p >= 1.0) _anim.Stop();
    }

    private void SetGauge(double pct)
    {
        // Below half a percent, no arc is drawn, so a score of 0 shows an empty gauge.
        if (pct < 0.5) { GaugeArc.Data = null; return; }
        // The 99.99 cap keeps the end point apart from the start, because an arc whose two ends
        // coincide draws nothing.
        pct = Math.Clamp(pct, 0.01, 99.99);
        const double cx = 95, cy = 95, r = 80;
        // Subtracting 90 degrees starts the sweep at the top instead of the right; for example,
        // 25% gives a of 90, rad of 0 and the end point (175,95).
        double a = pct / 100 * 360;
        double rad = (a - 90) * Math.PI / 180;
        double ex = cx + r * Math.Cos(rad), ey = cy + r * Math.Sin(rad);
        // Past half a circle the large-arc flag is set, so the long way round is drawn.
        int large = a > 180 ? 1 : 0;
        // The path starts at the top of the circle (95,15) and sweeps clockwise with radius 80 to
        // the end point, written to two decimals.
        GaugeArc.Data = Geometry.Parse(string.Create(Ui.Inv, $"M {cx},{cy - r} A {r},{r} 0 {large} 1 {ex:0.##},{ey:0.##}"));
    }

    private void FillModules(DefStatus s)
    {
        ModulesPanel.Children.Clear();
        (string name, bool on)[] items =
        {
            ("Real-time protection", s.RealTime), ("Behavior monitor", s.Behavior),
            ("Download scanning", s.Ioav), ("Network inspection", s.Nis),
            ("Anti-spyware", s.Antispyware), ("Tamper protection", s.Tamper),
        };
        // Each module gets one row with an ON or OFF pill.
        foreach (var (name, on) in items)
            ModulesPanel.Children.Add(Ui.Row(Ui.T(name, 13, "#C9D1E8"), on ? Ui.TonePill("ON", "on") : Ui.TonePill("OFF", "off")));
    }

    private void FillTypes()
    {
        TypesPanel.Children.Clear();
        if (_data!.Named.Count == 0)
        {
            var empty = Ui.T("No threats on record. Clean as a whistle.", 13, "#4ADE80");
            empty.TextWrapping = TextWrapping.Wrap;
            TypesPanel.Children.Add(empty);
            return;
        }
        // Names are grouped by the text before the first ':', '/' or space, with null names as
        // "Unknown"; for example, "Trojan:Win32/X" groups under "Trojan". The three largest groups
        // are kept.
        var groups = _data.Named.GroupBy(d => (d.Name ?? "Unknown").Split(':', '/', ' ')[0])
            .OrderByDescending(g => g.Count()).Take(3).ToList();
        // Never zero here, because the empty list returned earlier.
        int max = groups.Max(g => g.Count());
        // There is one colour pair per row, and there are never more than three groups.
        string[][] colors = { new[] { "#EC4899", "#A855F7" }, new[] { "#F59E0B", "#EF4444" }, new[] { "#22D3EE", "#6366F1" } };
        for (int i = 0; i < groups.Count; i++)
        {
            var row = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
            row.Children.Add(Ui.Row(Ui.T(groups[i].Key, 12, "#C9D1E8"), Ui.T(groups[i].Count().ToString(), 12, "#E6EAF5", true)));
            var track = new Border { Height = 6, CornerRadius = new CornerRadius(3), Background = Ui.B("#1A2236") };
            var bar = new Border { Height = 6, CornerRadius = new CornerRadius(3), HorizontalAlignment = HorizontalAlignment.Left, Background = Ui.G(colors[i]) };
            bar.Effect = Ui.Glow(colors[i][0], 10, 0.8);
            track.Child = bar;
            row.Children.Add(track);
            TypesPanel.Children.Add(row);
            // Widths are scaled so the largest group fills 290; for example, counts of 6 and 3
            // give 290 and 145.
            Ui.Animate(bar, FrameworkElement.WidthProperty, 0, 290.0 * groups[i].Count() / max, 1200);
        }
    }
}
