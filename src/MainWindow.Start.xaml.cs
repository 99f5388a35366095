/*
 * Starts the window: loads the view (MainWindow.xaml, which has no class of its own), sets every
 * control field from it by name, wires each button to its job and switches the pages. It also
 * holds the dashboard's jobs (the scan runner with its stages, the quick fixes, the real-time
 * protection test, the USB scan card and the chart), the history lists, and the Protection and
 * Premium actions that the other parts call.
 */
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using VelmeTix.Core;
using Path = System.IO.Path;

namespace VelmeTix;

public partial class MainWindow : Window
{
    /// <summary>
    /// Base address for the website button; the Premium button appends "/premium" to it.
    /// </summary>
    private const string Website = "https://vendor.example";

    public MainWindow()
    {
        // The view is loaded as a plain element tree with no code-behind class, so nothing binds
        // its named controls to this window's fields until the loop below does it.
        var view = (FrameworkElement)Application.LoadComponent(new Uri("/VelmeTix;component/MainWindow.xaml", UriKind.Relative));
        // Every internal field is a control of the view with the same name and type.
        foreach (var f in typeof(MainWindow).GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly).Where(f => f.IsAssembly))
        {
            // The control's type must equal the field's type exactly: a derived control or a
            // missing name both throw. Any internal instance field declared on MainWindow that is
            // not a control of the view therefore stops the window from opening.
            var el = view.FindName(f.Name);
            if (el?.GetType() != f.FieldType)
                throw new InvalidOperationException($"The view has no {f.FieldType.Name} named {f.Name}.");
            f.SetValue(this, el);
        }
        // The view becomes the window's content only after every field is set, so no handler below
        // can see an empty field.
        Content = view;
        Title = "VelmeTix";
        // The height is capped by the work area, so on a screen whose usable height is 700 the
        // window opens at 700 rather than 800.
        Width = 1240; Height = Math.Min(800, SystemParameters.WorkArea.Height); MinWidth = 1100; MinHeight = 600;
        // With no system frame, the title bar's drag handler and the minimize and close buttons
        // below are the only way to move or close the window.
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.CanMinimize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = Ui.B("#0A0E1A");

        // _anim's interval and start are not set in this constructor; only its tick handler is
        // attached here.
        _anim.Tick += AnimTick;
        // _stagesHide is started when a scan ends and stopped when one begins, so the finished
        // stages stay up for one interval and then hide.
        _stagesHide.Tick += (_, _) => ShowStages(false);
        // Polls every three seconds so the USB scan card appears and disappears without any event
        // from Premium.
        var usbWatch = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        usbWatch.Tick += (_, _) => ShowUsbScan();
        usbWatch.Start();

        // Title bar and pages.
        TitleBar.MouseLeftButtonDown += (_, _) => DragMove();
        // Minimize is the only size change allowed, since ResizeMode is CanMinimize.
        BtnMin.Click += (_, _) => WindowState = WindowState.Minimized;
        BtnClose.Click += (_, _) => Close();
        (RadioButton Nav, UIElement Page, Func<Task> Open)[] pages =
        [
            (NavDash, PageDash, () => Task.CompletedTask),
            (NavProtect, PageProtect, RefreshProtect),
            (NavSchedule, PageSchedule, LoadPlanned),
            (NavVpn, PageVpn, VpnOpen),
            (NavScam, PageScam, () => { ScamOpen(); return Task.CompletedTask; }),
            (NavReport, PageReport, () => { ReportOpen(); return Task.CompletedTask; }),
            (NavIdentity, PageIdentity, IdentityOpen),
            (NavHistory, PageHistory, () => { FillHistory(); return Task.CompletedTask; }),
            (NavPremium, PagePremium, RefreshPremium),
            (NavAbout, PageAbout, () => Task.CompletedTask),
        ];
        // Each handler captures its own nav button. When a nav is checked, the loop below shows
        // that page and collapses the rest, then awaits the page's loader. Dashboard and About
        // load nothing.
        foreach (var (nav, _, open) in pages)
            nav.Checked += async (_, _) =>
            {
                // Pages are compared by their nav button, so one button always maps to exactly one
                // visible page.
                foreach (var p in pages) p.Page.Visibility = p.Nav == nav ? Visibility.Visible : Visibility.Collapsed;
                // The loader runs after the page is visible, so the page shows its old contents
                // until the refresh finishes.
                await open();
            };

        // Dashboard.
        BtnQuick.Click += (_, _) => QuickScan();
        // Full scan and quick scan pass no path, so RunScan picks the folders to count from the
        // scan type.
        BtnFull.Click += async (_, _) => await RunScan("FullScan", "Full scan", null);
        // FolderScan returns without scanning when the folder dialog is cancelled.
        BtnFolder.Click += async (_, _) => await FolderScan();
        // Has no effect unless a job is running and no stop is already in progress.
        BtnStop.Click += async (_, _) => await StopScan();
        // UpdateDefs and RemoveThreats are async void, so errors must be caught inside
        // DefenderJob, which they are.
        BtnUpdate.Click += (_, _) => UpdateDefs();
        BtnRemove.Click += (_, _) => RemoveThreats();
        // The test shares the busy flag with scans, so it cannot overlap one.
        BtnTest.Click += async (_, _) => await TestRealTime();
        // Whether or not stopping succeeds, the card is refreshed at once instead of waiting up to
        // three seconds for the next USB poll.
        BtnBgStop.Click += async (_, _) =>
        {
            try { await Premium.StopUsbScan(); }
            catch (Exception ex) { ShowBanner("Couldn't stop the USB scan: " + ex.Message, "bad"); }
            // Runs after the try and its catch, so the card reflects Premium's current state even
            // after a failure.
            ShowUsbScan();
        };
        // Hides the stage list at once instead of waiting for _stagesHide.
        BtnStagesBack.Click += (_, _) => ShowStages(false);
        // _data is filled by the refresh; until then a resize has nothing to draw, and DrawChart
        // dereferences _data without a check.
        Chart.SizeChanged += (_, _) => { if (_data is not null) DrawChart(); };
        // Starts the update install from the dashboard button.
        BtnInstallUpdate.Click += async (_, _) => await InstallUpdate();

        // Protection.
        SwNetProt.Click += async (_, _) => await ProtSwitch(SwNetProt, "Network protection", on => Defender.SetPref("EnableNetworkProtection", on));
        // Each switch hands ProtSwitch a setter that receives the box's new state; the Defender
        // preference names are passed through unchanged.
        SwCfa.Click += async (_, _) => await ProtSwitch(SwCfa, "Folder lockdown", on => Defender.SetPref("EnableControlledFolderAccess", on));
        SwPua.Click += async (_, _) => await ProtSwitch(SwPua, "Junk-app blocking", on => Defender.SetPref("PUAProtection", on));
        // The attack rules switch sets every id in AsrIds at once; RefreshProtect only shows it on
        // when all of them are on.
        SwAsr.Click += async (_, _) => await ProtSwitch(SwAsr, "Attack rules", on => Defender.SetAsr(AsrIds, on));
        // The hosts-file change runs on the thread pool so the UI stays responsive while the file
        // is rewritten.
        SwHosts.Click += async (_, _) => await ProtSwitch(SwHosts, "Malware site block", on => Task.Run(() => HostsBlock.Set(on)));
        // Blocks itself while any other busy job runs, since it uses SetBusy.
        BtnLists.Click += async (_, _) => await UpdateBlocklist();
        BtnAllowApp.Click += async (_, _) => await AllowApp();
        BtnProtectFolder.Click += async (_, _) => await ProtectFolder();
        BtnHarden.Click += async (_, _) => await Harden();
        BtnScanBrowsers.Click += async (_, _) => await ScanBrowsers();
        // CheckLink is synchronous; it checks the text locally and shows the result in the same
        // click.
        BtnCheckLink.Click += (_, _) => CheckLink();

        // Schedule and history.
        BtnAddSchedule.Click += async (_, _) => await AddSchedule();
        // Copies only detections, not scan history.
        BtnCopyThreats.Click += (_, _) => CopyThreats();

        // Scam check, report, VPN, identity.
        BtnEvCheck.Click += async (_, _) => await ScamCheck();
        // Saves the last checked number in _reportPrefill, then checks the Report nav, whose
        // Checked handler shows the page and runs ReportOpen.
        BtnEvReport.Click += (_, _) => { _reportPrefill = _lastNumber; NavReport.IsChecked = true; };
        // Clears the number field before switching, so the report page opens with an empty number.
        BtnGoReport.Click += (_, _) => { RepNumber.Text = ""; NavReport.IsChecked = true; };
        BtnRepSend.Click += async (_, _) => await ReportSend();
        // The VPN button is not a Button, so it reacts to the mouse release instead of Click.
        VpnButton.MouseLeftButtonUp += async (_, _) => await VpnToggle();
        // Sends the user to the Premium page to see plans.
        BtnVpnPlans.Click += (_, _) => NavPremium.IsChecked = true;
        BtnIdSend.Click += async (_, _) => await IdentitySend();
        BtnIdVerify.Click += async (_, _) => await IdentityVerify();
        // Returns from the code entry step to the email step without sending anything.
        BtnIdBack.Click += (_, _) => { IdCodeRow.Visibility = Visibility.Collapsed; IdEmailRow.Visibility = Visibility.Visible; };
        BtnIdForget.Click += (_, _) => IdentityForget();
        BtnPwCheck.Click += async (_, _) => await PasswordCheck();

        // Premium.
        BtnActivate.Click += async (_, _) => await ActivateKey();
        // Each Premium switch is tied to one Premium task, passed together with its display name.
        SwFeed.Click += async (_, _) => await PremiumSwitch(SwFeed, Premium.FeedTask, "Live threat feed");
        SwUsb.Click += async (_, _) => await PremiumSwitch(SwUsb, Premium.UsbTask, "USB auto-scan");
        SwReport.Click += async (_, _) => await PremiumSwitch(SwReport, Premium.ReportTask, "Weekly report");
        // Opens the vendor's Premium page in the default browser.
        BtnGetPremium.Click += (_, _) => OpenExternal(Website + "/premium");
        BtnRemoveKey.Click += async (_, _) => await RemoveKey();
        BtnOpenReport.Click += async (_, _) => await OpenWeeklyReport();
        // Checking the nav shows the Protection page first, so the link box is visible when it
        // takes focus.
        BtnTrySmart.Click += (_, _) => { NavProtect.IsChecked = true; LinkBox.Focus(); };

        // About.
        BtnCheckUpdate.Click += async (_, _) => await CheckForUpdate(false);
        // ShowPrivacy(true) shows the privacy text and ShowPrivacy(false) hides it again.
        BtnPrivacy.Click += (_, _) => ShowPrivacy(true);
        BtnPrivacyBack.Click += (_, _) => ShowPrivacy(false);
        // The three mail buttons differ only in subject and starting body.
        BtnEmail.Click += (_, _) => Mail("VelmeTix support", "Hi, I need help with:\n");
        BtnFeedback.Click += (_, _) => Mail("VelmeTix feedback", "My feedback:\n");
        BtnFalseAlarm.Click += (_, _) => Mail("False alarm", "This file or website was flagged, but I trust it:\n");
        BtnWebsite.Click += (_, _) => OpenExternal(Website);

        // Startup work waits for Loaded so the window is on screen before the slow checks. The
        // steps run in order, each awaited: version, full refresh, the report if the app was
        // started to open one, optional features, a quiet update check, then a quiet licence
        // check.
        Loaded += async (_, _) =>
        {
            // Both version labels get the same text from the updater.
            VersionText.Text = AboutVersion.Text = "Version " + Updater.Current;
            // Shown once, right after an update has been installed.
            if (App.JustUpdated) ShowBanner($"VelmeTix was updated to version {Updater.Current}.", "ok");
            await RefreshAll();
            // The weekly report opens at start only when the app was launched for it and the
            // licence is still Premium.
            if (App.OpenReport && License.IsPremium()) await OpenWeeklyReport();
            await ShowOptionalFeatures();
            // The true argument marks this as the startup check, unlike the About button, which
            // passes false.
            await CheckForUpdate(true);
            await CheckLicenseQuietly();
        };
    }

    // ============== Banners ==============

    private static void Note(Border banner, TextBlock text, string message, string tone)
    {
        // The tone key picks a pair from Ui.Tone: its first item colours the banner, its second
        // colours the text. The same tone names ("ok", "warn", "bad", "mid") are used throughout
        // this file.
        banner.Background = Ui.B(Ui.Tone[tone].Item1);
        text.Foreground = Ui.B(Ui.Tone[tone].Item2);
        text.Text = message;
        // Banners stay visible until something hides them; a new message replaces the old one in
        // place.
        banner.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// These three helpers differ only in which banner they fill: the dashboard's, the Protection
    /// page's or the Premium page's.
    /// </summary>
    private void ShowBanner(string text, string tone) => Note(Banner, BannerText, text, tone);

    private void ShowProtBanner(string text, string tone) => Note(ProtBanner, ProtBannerText, text, tone);

    private void ShowPremiumBanner(string text, string tone) => Note(PremiumBanner, PremiumBannerText, text, tone);

    /// <summary>
    /// _busy is the gate every long job checks first, so only one of them runs at a time; the
    /// listed buttons are greyed out to match.
    /// </summary>
    private void SetBusy(bool on)
    {
        _busy = on;
        // Enabled is the opposite of busy, so SetBusy(false) re-enables every listed button.
        foreach (var b in BusyButtons) b.IsEnabled = !on;
    }

    // ============== Quick fixes (the score's tips) ==============

    /// <summary>Defender's own switches live in Windows Security.</summary>
    private void OpenThreatSettings() => OpenExternal("windowsdefender://threatsettings");

    /// <summary>
    /// async void because it is a handler for a score tip. Its failures are caught here, and the
    /// refresh runs either way.
    /// </summary>
    private async void TurnOnPrefs()
    {
        try
        {
            // The three preferences are set one after another; the first failure stops the rest
            // and goes to the catch, so some may already be on.
            foreach (var name in new[] { "EnableNetworkProtection", "EnableControlledFolderAccess", "PUAProtection" })
                await Defender.SetPref(name, true);
            ShowBanner("Network protection, folder lockdown and junk-app blocking are on.", "ok");
        }
        catch (Exception ex) { ShowBanner("Couldn't turn them on: " + ex.Message, "bad"); }
        // Refreshes after success or failure so the score shows the real state.
        await RefreshAll();
    }

    /// <summary>Windows makes Defender passive while another antivirus is registered; its page says which.</summary>
    private void MakeMainAv()
    {
        // Opens the Windows Security page that lists security providers.
        OpenExternal("windowsdefender://providers");
        ShowBanner("Turn off or uninstall the other antivirus listed there, and Defender takes over again.", "warn");
    }

    private async void UpdateDefs() =>
        await DefenderJob(Defender.UpdateSignatures, "Updating virus definitions...", "Virus definitions are up to date.", "Couldn't update definitions: ");

    private async void RemoveThreats() =>
        await DefenderJob(Defender.RemoveThreats, "Removing threats...", "Threats removed.", "Couldn't remove the threats: ");

    /// <summary>
    /// Runs one Defender job under the busy gate and shows "mid", then "ok" or "bad" with the error
    /// text appended. A second call while busy returns at once without any message.
    /// </summary>
    private async Task DefenderJob(Func<Task> job, string doing, string done, string failed)
    {
        if (_busy) return;
        SetBusy(true);
        ShowBanner(doing, "mid");
        try
        {
            await job();
            ShowBanner(done, "ok");
        }
        catch (Exception ex) { ShowBanner(failed + ex.Message, "bad"); }
        finally { SetBusy(false); }
        // Comes after the finally, so the dashboard is refreshed even when the job fails.
        await RefreshAll();
    }

    // ============== Scans ==============

    private async void QuickScan() => await RunScan("QuickScan", "Quick scan", null);

    /// <summary>
    /// Scans the folder picked in the dialog.
    /// </summary>
    private async Task FolderScan()
    {
        var dlg = new Microsoft.Win32.OpenFolderDialog { Title = "Pick a folder to scan" };
        // A cancelled dialog returns before the busy flag is touched.
        if (dlg.ShowDialog(this) != true) return;
        // Passes the picked folder as both Defender's scan path and the only root for the file
        // count.
        await RunScan("CustomScan", "Folder scan", dlg.FolderName);
    }

    /// <summary>The one scan runner: stages on the dashboard, a count of the files in the scanned place,
    /// Defender's scan, then the result in the history.</summary>
    private async Task RunScan(string type, string label, string path)
    {
        // A scan started during any other busy job is dropped without a message.
        if (_busy) return;
        SetBusy(true);
        // These fields hold the state of the current scan and are shared with the stage drawing,
        // StopScan and the file walk. They must be reset before the walk starts.
        _stopping = false;
        _scanCts = new CancellationTokenSource();
        _jobStart = DateTime.Now;
        _filesSeen = 0;
        _walkDone = false;
        BtnStopText.Text = "Stop";
        BtnStop.Visibility = Visibility.Visible;
        ScanArc.Visibility = Visibility.Visible;
        // The spinner turns forever until the finally block clears the animation by passing null.
        ScanRotate.BeginAnimation(RotateTransform.AngleProperty, new DoubleAnimation(0, 360, TimeSpan.FromSeconds(1.4)) { RepeatBehavior = RepeatBehavior.Forever });
        // Stops a hide timer left from the previous scan, so the new stages are not hidden early.
        _stagesHide.Stop();
        BtnStagesBack.Visibility = Visibility.Collapsed;
        ShowStages(true);
        Banner.Visibility = Visibility.Collapsed;

        // The count covers the picked folder, or for a full scan every fixed drive that is ready,
        // or otherwise the user profile. A quick scan with no drives skipped counts only the
        // profile folder.
        string[] roots = path is not null ? [path]
            : type == "FullScan" ? DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady).Select(d => d.RootDirectory.FullName).ToArray()
            : [Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)];
        var token = _scanCts.Token;
        // The file count runs on the thread pool and is never awaited. It ends when every file has
        // been seen or when the token is cancelled, which the finally block below always does. The
        // count therefore stops once Defender's scan returns.
        _ = Task.Run(() =>
        {
            // Unreadable folders are skipped rather than ending the walk.
            var opts = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true };
            try
            {
                foreach (var root in roots)
                    foreach (var _ in Directory.EnumerateFiles(root, "*", opts))
                    {
                        // Checked once per file, so the walk ends within one file of a stop or of
                        // the scan ending.
                        if (token.IsCancellationRequested) return;
                        // Interlocked because the UI thread reads the count while the thread-pool
                        // walk writes it.
                        Interlocked.Increment(ref _filesSeen);
                    }
            }
            catch { }
            finally { _walkDone = true; }
        });

        // The first stages follow the clock, the file system stage lasts as long as Defender's scan.
        int stage = 0;
        // Ticks every half second to redraw the stages and the running time.
        var ticker = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        // The stage moves up one every three seconds and is capped at stage 4, the file system
        // stage. At 7.5 s it is stage 2; from 12 s on it stays at 4 until Defender returns. Max
        // keeps it from ever going back.
        ticker.Tick += (_, _) => { stage = Math.Max(stage, Math.Min(4, (int)((DateTime.Now - _jobStart).TotalSeconds / 3))); DrawStages(label, stage); };
        DrawStages(label, 0);
        ticker.Start();

        string outcome, tone;
        HistoryEntry entry = null;
        try
        {
            // Passing the token lets a stop cancel Defender's scan call as well as the walk.
            await Defender.Scan(type, path, token);
            stage = 5;
            DrawStages(label, stage);
            // Detections are counted from the scan's start time on the thread pool; the scan is
            // marked done only after this count.
            int threats = await Task.Run(() => Defender.CountDetectionsSince(_jobStart));
            // Setting the stage to the list's length marks every stage as done.
            DrawStages(label, stage = StageNames.Length);
            entry = new HistoryEntry { Start = _jobStart, End = DateTime.Now, Type = label, Threats = threats };
            // For example, 1 threat gives "found 1 threat", and 3 give "found 3 threats".
            outcome = threats == 0
                ? $"{label} finished in {Ui.Dur(DateTime.Now - _jobStart)}: no threats found."
                : $"{label} found {threats} threat{(threats > 1 ? "s" : "")}. Hit Remove threats, or see History.";
            tone = threats == 0 ? "ok" : "bad";
        }
        catch (Exception) when (_stopping)
        {
            // A stopped scan stays in the log without an end.
            entry = new HistoryEntry { Start = _jobStart, Type = label };
            (outcome, tone) = ($"{label} stopped.", "warn");
        }
        catch (Exception ex) { (outcome, tone) = ($"The {label.ToLowerInvariant()} couldn't run: {ex.Message}", "bad"); }
        finally
        {
            ticker.Stop();
            // Cancels the walk on every path, not only after a stop, so the count stops when the
            // scan ends.
            _scanCts.Cancel();
            ScanRotate.BeginAnimation(RotateTransform.AngleProperty, null);
            ScanArc.Visibility = Visibility.Collapsed;
            BtnStop.Visibility = Visibility.Collapsed;
            _stopping = false;
            SetBusy(false);
        }
        // Replaces the running title with the outcome, which stays until _stagesHide hides the
        // list.
        StagesTitle.Text = outcome;
        BtnStagesBack.Visibility = Visibility.Visible;
        _stagesHide.Start();
        // Only finished or stopped scans are logged; a scan that failed to run is not.
        if (entry is not null) HistoryStore.Add(entry);
        ShowBanner(outcome, tone);
        await RefreshAll();
    }

    /// <summary>
    /// Rebuilds the whole list on each call. Stages before current get a green check, the current
    /// one a purple dot and later ones a grey circle. With current at 2, stages 0 and 1 are
    /// checked.
    /// </summary>
    private void DrawStages(string label, int current)
    {
        StagesTitle.Text = $"{label} · {Ui.Dur(DateTime.Now - _jobStart)}";
        StagesList.Children.Clear();
        for (int i = 0; i < StageNames.Length; i++)
        {
            var (mark, color) = i < current ? ("✓", "#4ADE80") : i == current ? ("●", "#A855F7") : ("○", "#3A4563");
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 3, 0, 3) };
            row.Children.Add(Ui.T(mark, 13, color, true));
            row.Children.Add(Ui.T("  " + StageNames[i], 13, i <= current ? "#E6EAF5" : "#7D88A6"));
            // The live file count appears only on stage 4, once it is reached; the trailing dots
            // show the walk is still going.
            if (i == 4 && i <= current)
                row.Children.Add(Ui.T($"  {Interlocked.Read(ref _filesSeen):N0} files{(_walkDone ? "" : "...")}", 12, "#7D88A6"));
            StagesList.Children.Add(row);
        }
    }

    private async Task StopScan()
    {
        // Proceeds only while a job is busy and no stop has been requested yet, so repeated clicks
        // send one stop.
        if (!_busy || _stopping) return;
        // Must be set before cancelling, so RunScan's catch sees it when Defender's scan call
        // fails.
        _stopping = true;
        BtnStopText.Text = "Stopping...";
        // Cancelling the token ends the file walk, and the Defender call that was given the token,
        // before Defender is asked to cancel its own scan.
        _scanCts?.Cancel();
        try { await Defender.CancelScan(); }
        catch (Exception ex) { ShowBanner("Couldn't stop Defender's scan: " + ex.Message, "bad"); }
    }

    // ============== Real-time protection test ==============

    /// <summary>Writes the standard antivirus test file and waits to see Defender take it away.</summary>
    private async Task TestRealTime()
    {
        // The test uses the busy gate like the scans, so they cannot run together.
        if (_busy) return;
        SetBusy(true);
        // The caught flag and the file path are fields, set fresh on each run.
        _testCaught = false;
        _testFile = Path.Combine(AppPaths.TempDir, "realtime-test.txt");
        ShowBanner("Testing real-time protection with the harmless antivirus test file...", "mid");
        try
        {
            // The temp folder may not exist yet; creating it is harmless if it does.
            Directory.CreateDirectory(AppPaths.TempDir);
            // Joined at run time, so this program's own file doesn't hold the test file.
            await File.WriteAllTextAsync(_testFile, string.Concat(@"X5O!P%@AP[4\PZX54(P^)7CC)7}$", "EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*"));
            // Polls up to 20 times, every 500 ms, so Defender has about ten seconds to act.
            for (int i = 0; i < 20 && !_testCaught; i++)
            {
                await Task.Delay(500);
                // The file counts as caught when it is gone, emptied, or cannot be read.
                try { _testCaught = !File.Exists(_testFile) || File.ReadAllText(_testFile).Length == 0; }
                catch { _testCaught = true; }
            }
        }
        catch { _testCaught = true; }   // blocked while being written
        finally
        {
            // The file is always deleted if it is still there, and a failure to delete is ignored.
            try { File.Delete(_testFile); } catch { }
            SetBusy(false);
        }
        // The result and its tone both come from the same flag.
        ShowBanner(_testCaught
            ? "Real-time protection works: Defender caught the test file right away."
            : "Defender didn't catch the test file. Turn on real-time protection in Windows Security.", _testCaught ? "ok" : "bad");
        await RefreshAll();
    }

    // ============== USB scans in the background ==============

    private void ShowUsbScan()
    {
        // Premium reports the USB scan in progress, or null when none is running.
        var cur = Premium.CurrentUsbScan();
        BgScanCard.Visibility = cur is null ? Visibility.Collapsed : Visibility.Visible;
        // With no scan, the spinner animation is cleared as well as the card hidden.
        if (cur is null) { BgScanSpin.BeginAnimation(RotateTransform.AngleProperty, null); return; }
        // TrimEnd drops the trailing space when the drive has no label.
        BgScanText.Text = $"Scanning USB drive {cur.Drive} {cur.Label}".TrimEnd() + $", started {cur.Time:h:mm tt}";
        // The three-second poll would otherwise restart the spin each time; it starts only when
        // none is running.
        if (!BgScanSpin.HasAnimatedProperties)
            BgScanSpin.BeginAnimation(RotateTransform.AngleProperty, new DoubleAnimation(0, 360, TimeSpan.FromSeconds(1.4)) { RepeatBehavior = RepeatBehavior.Forever });
    }

    // ============== Chart, next scan, history ==============

    /// <summary>Scans (cyan) and detections (pink) of the last fourteen days.</summary>
    private void DrawChart()
    {
        // Redrawn from nothing on each call, such as on every resize.
        Chart.Children.Clear();
        const int days = 14;
        // Before layout the canvas has no size, so 560 by 150 is used. The bottom 18 units hold
        // the day labels: with a height of 150, bars stand on y = 132.
        double w = Chart.ActualWidth > 0 ? Chart.ActualWidth : 560, h = Chart.ActualHeight > 0 ? Chart.ActualHeight : 150, floor = h - 18;
        // The first day is 13 days before today, so today falls in the last slot.
        var first = DateTime.Today.AddDays(1 - days);
        var scans = new int[days];
        var found = new int[days];
        // Scans are counted by start day and detections by their time; detections with no time are
        // left out.
        foreach (var e in _data!.History) Count(scans, e.Start);
        foreach (var d in _data.Named) if (d.Time is { } t) Count(found, t);
        // At least 1, so an empty fortnight does not divide by zero.
        int max = Math.Max(1, Math.Max(scans.Max(), found.Max()));
        // With a width of 560, each day gets 40 units: the scan bar starts at 8, the detection bar
        // at 20, and each is 11.2 wide.
        double slot = w / days;
        for (int i = 0; i < days; i++)
        {
            Bar(i * slot + slot * 0.2, scans[i], "#22D3EE");
            Bar(i * slot + slot * 0.5, found[i], "#EC4899");
            // Only odd days are labelled, so seven labels fit under fourteen slots.
            if (i % 2 == 1)
            {
                var day = Ui.T(first.AddDays(i).ToString("MMM d", Ui.Inv), 10, "#7D88A6");
                Canvas.SetLeft(day, i * slot);
                Canvas.SetTop(day, floor + 2);
                Chart.Children.Add(day);
            }
        }

        void Count(int[] into, DateTime t)
        {
            // Maps a time to its day slot. Three days ago gives 10; anything older than 13 days,
            // or in the future, falls outside and is not counted.
            int i = (int)(t.Date - first).TotalDays;
            if (i is >= 0 and < days) into[i]++;
        }

        void Bar(double x, int n, string color)
        {
            if (n == 0) return;
            // Bars scale to the busiest day. With a floor of 132, 2 scans against a maximum of 4
            // give a bar 63 high.
            var r = new Rectangle { Width = slot * 0.28, Height = (floor - 6) * n / max, Fill = Ui.B(color), RadiusX = 3, RadiusY = 3, Effect = Ui.Glow(color, 10, 0.6) };
            Canvas.SetLeft(r, x);
            Canvas.SetTop(r, floor - r.Height);
            Chart.Children.Add(r);
        }
    }

    private async Task UpdateNextScan()
    {
        try
        {
            // Shows the earliest planned run that is still in the future.
            var next = (await Scheduler.List()).Where(s => s.Next > DateTime.Now).Min(s => s.Next);
            NextText.Text = next is { } n ? n.ToString("ddd MMM d, h:mm tt", Ui.Inv) : "None planned";
        }
        catch { NextText.Text = "Unknown"; }
    }

    private void FillHistory()
    {
        // Does nothing until the first refresh has filled _data.
        if (_data is null) return;
        ScanLogPanel.Children.Clear();
        if (_data.History.Count == 0) ScanLogPanel.Children.Add(Ui.T("No scans yet. Run a quick scan from the dashboard.", 13, "#7D88A6"));
        // Shows the 50 newest scans; an entry with no end is a stopped scan.
        foreach (var h in _data.History.OrderByDescending(h => h.Start).Take(50))
        {
            var text = new StackPanel();
            text.Children.Add(Ui.T(h.Type, 14, "#E6EAF5", true));
            text.Children.Add(Ui.T(h.Start.ToString("ddd MMM d, h:mm tt", Ui.Inv) +
                (h.End is { } end ? " · took " + Ui.Dur(end - h.Start) : " · stopped"), 12, "#7D88A6"));
            // Stopped beats clean: a stopped scan shows STOPPED whatever its threat count.
            var pill = h.End is null ? Ui.TonePill("STOPPED", "warn")
                : h.Threats == 0 ? Ui.TonePill("CLEAN", "ok") : Ui.TonePill($"{h.Threats} FOUND", "bad");
            ScanLogPanel.Children.Add(Ui.ListCard(Ui.Row(text, pill)));
        }

        DetectPanel.Children.Clear();
        if (_data.Named.Count == 0) DetectPanel.Children.Add(Ui.T("No threats on record.", 13, "#4ADE80"));
        // Shows the 100 newest detections, newest first.
        foreach (var d in _data.Named.OrderByDescending(d => d.Time).Take(100))
        {
            var text = new StackPanel();
            var name = new StackPanel { Orientation = Orientation.Horizontal };
            name.Children.Add(Ui.T(d.Name, 14, "#E6EAF5", true));
            // A missing or unlisted severity falls back to the colour for "Unknown".
            var sev = SevColors.TryGetValue(d.Severity ?? "", out var c) ? c : SevColors["Unknown"];
            name.Children.Add(Ui.T("  " + d.Severity, 12, sev, true));
            text.Children.Add(name);
            text.Children.Add(Ui.T((d.Time?.ToString("MMM d, h:mm tt", Ui.Inv) ?? "") + " · " + (d.Removed ? "removed" : "needs action") +
                (string.IsNullOrEmpty(d.Path) ? "" : " · " + d.Path), 12, "#7D88A6"));
            var restore = new Button
            {
                Content = "Restore", Style = (Style)FindResource("Btn"), Padding = new Thickness(10, 5, 10, 5),
                ToolTip = "A false alarm? Put it back and allow it from now on",
            };
            // Each button captures its own detection from this loop, so it restores that one.
            restore.Click += async (_, _) => await RestoreDetection(d);
            DetectPanel.Children.Add(Ui.ListCard(Ui.Row(text, restore)));
        }
    }

    private async Task RestoreDetection(Detection d)
    {
        // Anything but Yes cancels, and nothing is changed.
        if (MessageBox.Show(this, $"Restore {d.Name} and allow it from now on? Do this only if you're sure it's a false alarm.",
            "VelmeTix", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        try
        {
            // Defender returns the restored file's path.
            string path = await Defender.RestoreAndAllow(d);
            // A path of three characters or fewer is not shown; the detection's name is used
            // instead.
            CopyMsg.Text = (path.Length > 3 ? path : d.Name) + " is restored and allowed.";
        }
        catch (Exception ex) { CopyMsg.Text = "Couldn't restore it: " + ex.Message; }
        await RefreshAll();
    }

    private void CopyThreats()
    {
        // One tab-separated line per detection, newest first: time, severity, name, path. No data
        // gives an empty list.
        var lines = _data?.Named.OrderByDescending(d => d.Time)
            .Select(d => $"{d.Time:yyyy-MM-dd HH:mm}\t{d.Severity}\t{d.Name}\t{d.Path}").ToList() ?? [];
        if (lines.Count == 0) { CopyMsg.Text = "There are no threats to copy."; return; }
        try
        {
            // Clipboard access can fail when another program holds it, so the error is shown as a
            // message instead.
            Clipboard.SetText(string.Join(Environment.NewLine, lines));
            CopyMsg.Text = $"Copied {lines.Count} threat{(lines.Count > 1 ? "s" : "")}. Paste them anywhere.";
        }
        catch { CopyMsg.Text = "Couldn't use the clipboard. Try again."; }
    }

    // ============== Protection ==============

    private async Task RefreshProtect()
    {
        // Preferences are read off the UI thread; null means Defender could not be read, and the
        // Defender switches are then disabled.
        var pref = await Task.Run(Defender.GetPref);
        var meta = Blocklist.ReadMeta();
        bool hosts = HostsBlock.IsOn(), premium = License.IsPremium();

        foreach (var sw in new[] { SwNetProt, SwCfa, SwPua, SwAsr }) sw.IsEnabled = pref is not null;
        SwNetProt.IsChecked = pref?.NetProt == 1;
        SwCfa.IsChecked = pref?.Cfa == 1;
        SwPua.IsChecked = pref?.Pua == 1;
        // Counts the ids in AsrIds whose action in Defender's parallel arrays is 1. The switch
        // shows on only when all are on, so with 3 of 5 on it is off and the text reads "3 of 5
        // on".
        int asrOn = pref is null ? 0 : AsrIds.Count(id =>
        {
            int i = Array.FindIndex(pref.AsrIds, x => x.Equals(id, StringComparison.OrdinalIgnoreCase));
            return i >= 0 && i < pref.AsrActs.Length && pref.AsrActs[i] == 1;
        });
        SwAsr.IsChecked = asrOn == AsrIds.Length;
        AsrText.Text = $"Attack rules: {asrOn} of {AsrIds.Length} on";
        SwHosts.IsChecked = hosts;

        // Web protection counts as on if either network protection or the hosts block is on.
        WebBig.Text = pref?.NetProt == 1 || hosts ? "Web protection on" : "Web protection off";
        WebSub.Text = meta.Domains > 0
            ? $"{meta.Domains:N0} dangerous sites known, updated {Ui.Ago(meta.Updated)}." + (hosts ? $" {meta.Malware:N0} malware sites blocked on this PC." : "")
            : "Download the blocklist to know dangerous sites.";
        RansomBig.Text = pref?.Cfa == 1 ? "Folders locked down" : "Folder lockdown off";
        RansomSub.Text = pref is null ? "Defender isn't available."
            : pref.CfaFolders.Length > 0 ? $"Plus {pref.CfaFolders.Length} folder{(pref.CfaFolders.Length > 1 ? "s" : "")} you added." : "Your documents, pictures and desktop are guarded when it's on.";
        BrowserBig.Text = pref?.Pua == 1 ? "Junk apps blocked" : "Junk apps allowed";
        BrowserSub.Text = "Blocks adware, bundled toolbars and coin miners as they download.";

        PillSmartText.Text = premium ? "ON" : "PREMIUM";
        PillSmart.Background = Ui.B(Ui.Tone[premium ? "ok" : "mid"].Item1);
        PillSmartText.Foreground = Ui.B(Ui.Tone[premium ? "ok" : "mid"].Item2);

        string[] mit;
        try { mit = await Defender.GetMitigations(); }
        catch { mit = []; }
        // The exploit pill is "ok" when every mitigation reads ON, "warn" when only some do, and
        // UNKNOWN in "mid" when none could be read.
        int mitOn = mit.Count(m => m.Equals("ON", StringComparison.OrdinalIgnoreCase));
        string mitTone = mit.Length == 0 ? "mid" : mitOn == mit.Length ? "ok" : "warn";
        PillExploitText.Text = mit.Length == 0 ? "UNKNOWN" : $"{mitOn} OF {mit.Length} ON";
        PillExploit.Background = Ui.B(Ui.Tone[mitTone].Item1);
        PillExploitText.Foreground = Ui.B(Ui.Tone[mitTone].Item2);
    }

    /// <summary>One protection switch: the click already changed the box; on failure it goes back.</summary>
    private async Task ProtSwitch(CheckBox sw, string label, Func<bool, Task> set)
    {
        // The click has already flipped the box, so its state is the one wanted.
        bool want = sw.IsChecked == true;
        sw.IsEnabled = false;
        try
        {
            await set(want);
            ShowProtBanner(label + " is " + (want ? "on" : "off") + ".", want ? "ok" : "warn");
        }
        catch (Exception ex)
        {
            // On failure the box is flipped back; the refresh after the finally then re-reads the
            // real state either way.
            sw.IsChecked = !want;
            ShowProtBanner("Couldn't change " + label.ToLowerInvariant() + ": " + ex.Message, "bad");
        }
        finally { sw.IsEnabled = true; }
        await RefreshProtect();
    }

    private async Task UpdateBlocklist()
    {
        if (_busy) return;
        SetBusy(true);
        ShowProtBanner("Downloading the latest threat lists...", "mid");
        try
        {
            // Downloads the blocklist and then, if the hosts block is on, rewrites it with the new
            // list.
            await Blocklist.Download();
            // Rewrite the block so it holds the new list.
            if (HostsBlock.IsOn()) await Task.Run(() => HostsBlock.Set(true));
            ShowProtBanner($"Blocklist updated: {Blocklist.ReadMeta().Domains:N0} dangerous sites known." + Blocklist.LastNote, "ok");
        }
        catch (Exception ex) { ShowProtBanner(ex.Message, "bad"); }
        finally { SetBusy(false); }
        await RefreshProtect();
    }

    private async Task ScanBrowsers()
    {
        // Its own flag, not the busy gate, so a browser scan can run beside other jobs.
        if (_protLoading) return;
        _protLoading = true;
        BtnScanBrowsers.IsEnabled = false;
        BrowserRisk.Text = "Checking your browsers...";
        // The scan runs on the thread pool; the flag and button are reset even if it throws.
        try { _exts = await Task.Run(ExtensionScanner.Scan); }
        finally
        {
            _protLoading = false;
            BtnScanBrowsers.IsEnabled = true;
        }

        // Only extensions at level "bad" count as risky.
        int risky = _exts.Count(e => e.Level == "bad");
        BrowserRisk.Text = _exts.Count == 0 ? "No browser extensions found."
            : risky == 0 ? "No risky extensions." : $"{risky} extension{(risky > 1 ? "s" : "")} can see a lot. Remove what you don't use.";
        BrowserRisk.Foreground = Ui.B(risky == 0 ? "#4ADE80" : "#F87171");
        // With no extensions, the message names all four browsers checked instead of an empty
        // list.
        BrowserList.Text = $"{_exts.Count} extension{(_exts.Count == 1 ? "" : "s")} in " +
            (_exts.Count == 0 ? "Chrome, Edge, Brave and Firefox" : string.Join(", ", _exts.Select(e => e.Browser).Distinct()));
        ExtPanel.Children.Clear();
        foreach (var e in _exts)
        {
            var text = new StackPanel();
            text.Children.Add(Ui.T(e.Name + "  ·  " + e.Browser, 13, "#E6EAF5", true));
            foreach (var why in e.Why)
            {
                var t = Ui.T("•  " + why, 12, "#A3ADC8");
                t.TextWrapping = TextWrapping.Wrap;
                text.Children.Add(t);
            }
            ExtPanel.Children.Add(Ui.ListCard(Ui.Row(text, Ui.TonePill(e.Score.ToString(), e.Level))));
        }
    }

    /// <summary>Checks a link; for Premium, a whole message gets the smart scam check.</summary>
    private void CheckLink()
    {
        // Empty input just puts focus back in the box.
        string text = LinkBox.Text.Trim();
        if (text.Length == 0) { LinkBox.Focus(); return; }
        // The smart scam check is used only for Premium users and only when the text looks like a
        // message; otherwise it is checked as a link.
        bool smart = License.IsPremium() && ScamText.LooksLikeMessage(text);
        var r = smart ? ScamText.Check(text) : LinkChecker.Check(text);
        LinkResultPanel.Children.Clear();
        // Level "on" shows SAFE and "mid" shows CAREFUL; any other level shows DANGER.
        LinkResultPanel.Children.Add(Ui.Row(Ui.T(r.Verdict + (string.IsNullOrEmpty(r.Host) ? "" : "  ·  " + r.Host), 15, "#E6EAF5", true),
            Ui.TonePill(r.Level == "on" ? "SAFE" : r.Level == "mid" ? "CAREFUL" : "DANGER", r.Level)));
        foreach (var reason in r.Reasons)
        {
            var t = Ui.T("•  " + reason, 13, "#C9D1E8");
            t.TextWrapping = TextWrapping.Wrap;
            t.Margin = new Thickness(0, 2, 0, 2);
            LinkResultPanel.Children.Add(t);
        }
        LinkResult.Visibility = Visibility.Visible;
    }

    // ============== Premium ==============

    private async Task RefreshPremium()
    {
        // Any failure in loading the plan ends up in the Premium banner rather than being thrown.
        try { await RefreshPremiumInner(); }
        catch (Exception ex) { ShowPremiumBanner("Couldn't read your plan: " + ex.Message, "bad"); }
    }

    private async Task RemoveKey()
    {
        if (MessageBox.Show(this, "Remove your Premium key from this PC? Premium's features turn off.",
            "VelmeTix", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        // The licence is removed first, then Premium's tasks, and the page is refreshed last.
        License.Remove();
        await Premium.RemoveAll();
        ShowPremiumBanner("Your key was removed from this PC.", "warn");
        await RefreshPremium();
    }

    private async Task OpenWeeklyReport()
    {
        if (!License.IsPremium()) { ShowPremiumBanner("The weekly report is part of Premium.", "warn"); return; }
        // The report is built on the thread pool and then opened.
        Premium.Open(await Task.Run(Premium.BuildReport));
    }

    // ============== Identity ==============

    private void IdentityForget()
    {
        // Clears the saved check, the stored email and the shown results, then returns the page to
        // its empty state.
        Identity.Forget();
        _idEmail = "";
        IdEmail.Text = "";
        IdList.Children.Clear();
        IdListCard.Visibility = Visibility.Collapsed;
        IdSummary.Visibility = Visibility.Collapsed;
        IdNote("Your email and its saved check are forgotten on this PC.", "ok");
    }
}
