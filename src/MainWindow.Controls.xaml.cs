/*
 * Holds typed references, grouped by page, to the window's WPF elements, plus static tables shared
 * by every instance and a small private record type. Each page is a separate container: every page
 * is a Grid except the schedule page, which is a Border, so code that shows or hides pages
 * together must treat them as UIElement. The fields are internal, so any code in the assembly can
 * read or replace them. The lookup tables are static readonly, so one copy is shared across
 * windows, and code cannot point the fields at a new array or dictionary.
 */
using System;

using System.Collections.Generic;

using System.Windows;

using System.Windows.Controls;

using System.Windows.Controls.Primitives;

using System.Windows.Media;

using System.Windows.Shapes;

namespace VelmeTix;

public partial class MainWindow : Window

{

    // ---------- Title bar and navigation ----------

    internal Grid TitleBar;

    /// <summary>
    /// None of the element fields has an initializer, so each holds null until assigned. Accessing
    /// a member on one before then throws NullReferenceException.
    /// </summary>
    internal TextBlock VersionText;

    internal Border TitleScore;

    internal TextBlock TitleScoreIcon;

    internal TextBlock TitleScoreText;

    internal Button BtnMin;

    internal Button BtnClose;

    /// <summary>
    /// These are RadioButtons, not Buttons, so WPF keeps at most one checked within a GroupName, or
    /// within the parent panel if no GroupName is set. IsChecked is a nullable bool, so test it
    /// with == true.
    /// </summary>
    internal RadioButton NavDash;

    internal RadioButton NavProtect;

    internal RadioButton NavSchedule;

    internal RadioButton NavVpn;

    internal RadioButton NavScam;

    internal RadioButton NavReport;

    internal RadioButton NavIdentity;

    internal RadioButton NavHistory;

    internal RadioButton NavPremium;

    internal RadioButton NavAbout;

    internal Border UpdateCard;

    internal TextBlock UpdateText;

    internal Button BtnInstallUpdate;

    internal TextBlock UpdateProgress;

    internal TextBlock EngineText;

    internal TextBlock DefText;

    internal TextBlock NextText;



    // ---------- Dashboard ----------

    internal Grid PageDash;

    /// <summary>
    /// Qualified in full so the name cannot be confused with System.IO.Path, which is a static
    /// helper class and not a drawable shape.
    /// </summary>
    internal System.Windows.Shapes.Path GaugeArc;

    internal System.Windows.Shapes.Path ScanArc;

    /// <summary>
    /// RotateTransform.Angle is in degrees and 360 draws the same as 0. A loop running from 0 to
    /// 360 therefore restarts without a visible jump.
    /// </summary>
    internal RotateTransform ScanRotate;

    internal TextBlock ScoreText;

    internal TextBlock ScoreLabel;

    internal TextBlock StatusText;

    internal TextBlock SubText;

    internal WrapPanel TipsPanel;

    internal Border BgScanCard;

    internal TextBlock BgScanIcon;

    internal RotateTransform BgScanSpin;

    internal TextBlock BgScanText;

    internal Button BtnBgStop;

    internal Border Banner;

    internal TextBlock BannerText;

    internal Button BtnQuick;

    internal Button BtnFull;

    internal Button BtnFolder;

    internal Button BtnUpdate;

    internal Button BtnTest;

    internal Button BtnStop;

    internal TextBlock BtnStopText;

    internal Button BtnRemove;

    internal TextBlock StatDetected;

    internal TextBlock SubDetected;

    internal TextBlock StatRemoved;

    internal TextBlock SubRemoved;

    internal TextBlock StatActive;

    internal TextBlock SubActive;

    internal TextBlock StatScans;

    internal TextBlock SubScans;

    /// <summary>
    /// DockPanel.LastChildFill defaults to true, so the last child added takes whatever space the
    /// docked siblings leave.
    /// </summary>
    internal DockPanel StagesPanel;

    internal TextBlock StagesTitle;

    internal Button BtnStagesBack;

    internal StackPanel StagesList;

    internal DockPanel ChartPanel;

    internal Canvas Chart;

    internal StackPanel ModulesPanel;

    internal StackPanel TypesPanel;



    // ---------- Protection ----------

    internal Grid PageProtect;

    internal Border ProtBanner;

    internal TextBlock ProtBannerText;

    internal TextBlock WebBig;

    internal TextBlock WebSub;

    /// <summary>
    /// CheckBox.IsChecked is bool?, and a three-state box can report null. Comparing it with ==
    /// true treats that middle state as off.
    /// </summary>
    internal CheckBox SwNetProt;

    internal CheckBox SwHosts;

    internal Border PillSmart;

    internal TextBlock PillSmartText;

    internal Button BtnLists;

    internal TextBlock RansomBig;

    internal TextBlock RansomSub;

    internal CheckBox SwCfa;

    internal TextBlock AsrText;

    internal CheckBox SwAsr;

    internal Border PillExploit;

    internal TextBlock PillExploitText;

    internal Button BtnAllowApp;

    internal Button BtnProtectFolder;

    internal Button BtnHarden;

    internal TextBlock BrowserBig;

    internal TextBlock BrowserSub;

    internal CheckBox SwPua;

    internal TextBlock BrowserRisk;

    internal TextBlock BrowserList;

    internal Button BtnScanBrowsers;

    internal TextBox LinkBox;

    internal Button BtnCheckLink;

    internal Border LinkResult;

    internal ScrollViewer LinkResultScroll;

    internal StackPanel LinkResultPanel;

    internal StackPanel ExtPanel;



    // ---------- Schedule ----------

    internal Border PageSchedule;

    /// <summary>
    /// SelectedDate is DateTime? and stays null until the user picks a day. Reading .Value without
    /// a check throws InvalidOperationException.
    /// </summary>
    internal DatePicker PickDate;

    internal TextBox TimeBox;

    internal RadioButton ChipAM;

    internal RadioButton ChipPM;

    internal RadioButton ChipQuick;

    internal RadioButton ChipFull;

    internal RadioButton ChipOnce;

    internal RadioButton ChipDaily;

    internal RadioButton ChipWeekly;

    internal CheckBox ChkAutoRemove;

    internal Button BtnAddSchedule;

    internal TextBlock ScheduleMsg;

    internal StackPanel PlannedPanel;



    // ---------- History ----------

    internal Grid PageHistory;

    internal StackPanel ScanLogPanel;

    internal TextBlock CopyMsg;

    internal Button BtnCopyThreats;

    internal StackPanel DetectPanel;



    // ---------- Premium ----------

    internal Grid PagePremium;

    internal Border PlanPill;

    internal TextBlock PlanPillText;

    internal TextBlock PlanText;

    internal Button BtnGetPremium;

    internal Button BtnRemoveKey;

    internal TextBox KeyBox;

    internal Button BtnActivate;

    internal StackPanel InviteEmailRow;

    internal TextBox InviteEmail;

    internal TextBlock KeyMsg;

    internal CheckBox SwFeed;

    internal TextBlock FeedNote;

    internal CheckBox SwUsb;

    internal TextBlock UsbNote;

    internal CheckBox SwReport;

    internal TextBlock ReportNote;

    internal Button BtnOpenReport;

    internal TextBlock SmartNote;

    internal Button BtnTrySmart;

    internal Border PremiumBanner;

    internal TextBlock PremiumBannerText;



    // ---------- Scam check ----------

    internal Grid PageScam;

    internal Border EvCard;

    /// <summary>
    /// X and Y are offsets in device-independent units of 1/96 inch, and 0 is the element's resting
    /// position. Animating X between small positive and negative values moves the card sideways and
    /// back.
    /// </summary>
    internal TranslateTransform EvShake;

    internal TextBlock EvCase;

    internal TextBlock EvTime;

    internal TextBox EvInput;

    internal Button BtnEvCheck;

    internal WrapPanel EvTries;

    internal StackPanel EvResult;

    internal TextBlock EvTitle;

    internal StackPanel EvReasons;

    internal Button BtnEvReport;

    internal Border EvStamp;

    /// <summary>
    /// A ScaleX and ScaleY of 1 draw the stamp at its natural size, 0 shrinks it to a point, and
    /// 1.5 draws it 50% larger. Scaling is measured from CenterX/CenterY, which default to the
    /// top-left corner.
    /// </summary>
    internal ScaleTransform EvStampScale;

    internal TextBlock EvStampText;

    internal Button BtnGoReport;



    // ---------- Report ----------

    internal Grid PageReport;

    internal TextBox RepNumber;

    internal WrapPanel RepKinds;

    internal TextBox RepNote;

    internal Button BtnRepSend;

    internal Border RepBanner;

    internal TextBlock RepBannerText;



    // ---------- VPN ----------

    internal Grid PageVpn;

    internal Grid VpnButton;

    internal Ellipse VpnRing;

    internal TextBlock VpnBig;

    internal TextBlock VpnSmall;

    internal TextBlock VpnMsg;

    internal Border VpnUpsell;

    internal Button BtnVpnPlans;

    internal StackPanel VpnList;



    // ---------- Identity ----------

    internal Grid PageIdentity;

    internal Grid IdEmailRow;

    internal TextBox IdEmail;

    internal Button BtnIdSend;

    internal Grid IdCodeRow;

    internal TextBox IdCode;

    internal Button BtnIdVerify;

    internal Button BtnIdBack;

    internal Border IdBanner;

    internal TextBlock IdBannerText;

    /// <summary>
    /// UniformGrid gives every cell the same size. With Rows and Columns unset and three children,
    /// it takes Columns as ceil(sqrt(3)) = 2 and Rows as 2, which leaves one cell empty.
    /// </summary>
    internal UniformGrid IdSummary;

    internal TextBlock IdRisk;

    internal TextBlock IdCount;

    internal TextBlock IdPw;

    internal Border IdListCard;

    internal Button BtnIdForget;

    internal StackPanel IdList;

    internal TextBlock PwResult;

    /// <summary>
    /// PasswordBox exposes its text only through the Password property, which WPF does not allow as
    /// a binding target, so code must read it directly.
    /// </summary>
    internal PasswordBox PwBox;

    internal Button BtnPwCheck;



    // ---------- About ----------

    internal Grid PageAbout;

    internal TextBlock AboutVersion;

    internal Button BtnCheckUpdate;

    internal TextBlock CheckUpdateMsg;

    internal Grid AboutCards;

    internal Button BtnPrivacy;

    internal Button BtnEmail;

    internal Button BtnWebsite;

    internal Button BtnFalseAlarm;

    internal Button BtnFeedback;

    internal TextBlock AboutMsg;

    internal Border PrivacyFull;

    internal Button BtnPrivacyBack;



    // ---------- Fixed data ----------

    static readonly string[] AsrIds =

    {

        "BE9BA2D9-53EA-4CDC-84E5-9B1EEEE46550",

        "D4F940AB-401B-4EFC-AADC-AD5F3C50688A",

        "3B576869-A4EC-4529-8536-B80A7769E899",

        "75668C1F-73B5-4CF0-BB93-3ECF5CB7CC84",

        "D3E037E1-3EB8-44C8-A917-57927947596D",

        "5BEB7EFE-FD9A-4556-801D-275E5FFC04CC",

        "92E97FA1-2EDF-4476-BDD6-9DD0B4DDDC7B",

        "9E6C4E1F-7D60-472F-BA1A-A39EF669E4B2",

        "B2B3F03D-6A65-4F7B-A9C7-1C7EF74A9BA4",

        "C1DB55AB-C21A-4637-BB3F-A12568109D35",

        "E6DB77E5-3DF2-4CF1-B95A-636979351E5B",

        "56A863A9-875E-4185-98A7-B882C64B5CE5"

    };



    /// <summary>
    /// Keys use the default case-sensitive comparer, so the indexer throws KeyNotFoundException for
    /// "severe" or for any name not listed. Each value is a #RRGGBB string that WPF's
    /// ColorConverter parses. For example, "#F59E0B" gives red 245, green 158 and blue 11.
    /// </summary>
    static readonly Dictionary<string, string> SevColors = new()

    {

        ["Unknown"]  = "#7D88A6",

        ["Low"]      = "#22D3EE",

        ["Moderate"] = "#F59E0B",

        ["High"]     = "#F97316",

        ["Severe"]   = "#EF4444"

    };



    /// <summary>
    /// Eight entries at indexes 0 to 7, with "Other" last as the catch-all. Any index outside that
    /// range throws IndexOutOfRangeException.
    /// </summary>
    static readonly string[] ReportKinds =

    {

        "Fake government", "Fake bank", "Robocall", "Fake delivery",

        "Tech support", "Prize or lottery", "Scam text", "Other"

    };



    /// <summary>
    /// Six names at indexes 0 to 5, listed in the order they are written here. An index of 6 or
    /// higher throws IndexOutOfRangeException.
    /// </summary>
    static readonly string[] StageNames =

    {

        "Checking definitions", "Scanning memory", "Scanning startup items",

        "Scanning registry", "Scanning file system", "Checking results"

    };



    /// <summary>
    /// A positional record, so Text, Points and Fix become init-only properties and equality
    /// compares all three values. Two tips with the same text and points but separate delegate
    /// instances for Fix compare as unequal. Being private and nested, the type can be used only
    /// inside MainWindow.
    /// </summary>
    private record Tip(string Text, int Points, Action Fix);

}
