/*
 * Declares the window's shared state and typed references to its named controls; only fields and
 * one computed property appear, with no methods. Boolean flags such as _busy, _stopping, _updating
 * and _vpnBusy mark long-running jobs in progress. _scanCts carries the cancellation signal for a
 * scan, and _filesSeen with _walkDone track scan progress. Every control field is internal, has no
 * initializer and stays null until something assigns it, so any code reading them, BusyButtons
 * included, must run after they are set.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using VelmeTix.Core;

namespace VelmeTix
{
    public partial class MainWindow : Window
    {
        // ===== الحالة =====
        private bool _busy;
        /// <summary>
        /// Kept apart from _busy, so a job can be marked busy and stopping at the same time.
        /// </summary>
        private bool _stopping;
        /// <summary>
        /// Holds null until a source is assigned. A CancellationTokenSource can be cancelled only
        /// once and cannot be reset, so each new scan needs a fresh instance.
        /// </summary>
        private CancellationTokenSource _scanCts;     // لإيقاف الفحص
        /// <summary>
        /// Until assigned this is DateTime.MinValue, so an elapsed time measured against it before
        /// a job starts would come out very large.
        /// </summary>
        private DateTime _jobStart;
        /// <summary>
        /// Both counters default to zero until assigned.
        /// </summary>
        private int _animStep;
        private int _scoreTarget;
        /// <summary>
        /// Builds a new array on every read, so it always reflects the current control fields. Read
        /// before those fields are assigned, it holds eight nulls. BtnStop is not in this set.
        /// </summary>
        private Button[] BusyButtons => new[] { BtnQuick, BtnFull, BtnFolder, BtnUpdate, BtnTest, BtnRemove, BtnAddSchedule, BtnLists };

        // ===== صفحة الحماية — إضافات المتصفح =====
        private List<ExtensionInfo> _exts;
        /// <summary>
        /// _exts has no initializer, so it is null until a list is assigned; code reading it must
        /// allow for that.
        /// </summary>
        private bool _protLoading;

        // ===== الاختبار وقت الحدوث =====
        private string _testFile;             // ملف الاختبار على القرص
        /// <summary>
        /// Starts false; _testFile starts null, so there is no test file path until one is
        /// assigned.
        /// </summary>
        private bool _testCaught;

        // ===== التحديثات التلقائية =====
        private UpdateInfo _update;           // تحديث متاح (أو null)
        private bool _updating;               // أثناء التنزيل
        /// <summary>
        /// A compile-time constant, fixed in the build and not read from settings.
        /// </summary>
        private const string SupportEmail = "support@shield-support.example";   // بريد الدعم والبلاغات

        // ===== بطاقات «تحقّق قبل أن تدفع» =====
        private bool _scamBuilt;              // هل بُنيت البطاقات لهذه الجلسة؟
        private bool _vpnBusy;                // أثناء تشغيل/إيقاف الـ VPN

        // ===== تقدّم الفحص =====
        private long _filesSeen;                      // عدّاد الملفات المفحوصة
        /// <summary>
        /// _filesSeen above is a long, so counts past int's limit of 2,147,483,647 cannot overflow.
        /// This flag records a separate fact: whether the disk walk itself has finished.
        /// </summary>
        private bool _walkDone;                       // انتهى المشي على القرص؟

        // ===== عناصر الواجهة =====
        internal Grid TitleBar;
        /// <summary>
        /// Title bar controls. TitleScore, TitleScoreIcon and TitleScoreText together form the
        /// compact score badge shown there.
        /// </summary>
        internal TextBlock VersionText;
        internal Border TitleScore;
        internal TextBlock TitleScoreIcon;
        internal TextBlock TitleScoreText;
        internal Button BtnMin;
        internal Button BtnClose;
        /// <summary>
        /// One RadioButton per page, ten in all, from the dashboard to the about page.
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
        /// <summary>
        /// Update notice: UpdateCard with its text, an install button and a progress line. The
        /// install action relates to _update and _updating above.
        /// </summary>
        internal Border UpdateCard;
        internal TextBlock UpdateText;
        internal Button BtnInstallUpdate;
        internal TextBlock UpdateProgress;
        internal TextBlock EngineText;
        internal TextBlock DefText;
        internal TextBlock NextText;
        /// <summary>
        /// Dashboard page. GaugeArc and ScanArc are Path shapes, so their drawn outline depends on
        /// the geometry assigned to them.
        /// </summary>
        internal Grid PageDash;
        internal Path GaugeArc;
        internal Path ScanArc;
        /// <summary>
        /// A RotateTransform turns the element it is attached to by its Angle; BgScanSpin below is
        /// the same kind of object.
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
        /// <summary>
        /// The first five buttons, together with BtnRemove, are all in BusyButtons.
        /// </summary>
        internal Button BtnQuick;
        internal Button BtnFull;
        internal Button BtnFolder;
        internal Button BtnUpdate;
        internal Button BtnTest;
        internal Button BtnStop;
        internal TextBlock BtnStopText;
        internal Button BtnRemove;
        /// <summary>
        /// Stat tiles, each a value TextBlock paired with a Sub caption.
        /// </summary>
        internal TextBlock StatDetected;
        internal TextBlock SubDetected;
        internal TextBlock StatRemoved;
        internal TextBlock SubRemoved;
        internal TextBlock StatActive;
        internal TextBlock SubActive;
        internal TextBlock StatScans;
        internal TextBlock SubScans;
        internal DockPanel StagesPanel;
        internal TextBlock StagesTitle;
        internal Button BtnStagesBack;
        internal StackPanel StagesList;
        internal DockPanel ChartPanel;
        internal Canvas Chart;
        internal StackPanel ModulesPanel;
        internal StackPanel TypesPanel;
        /// <summary>
        /// Protection page. Its CheckBox fields act as on/off switches, and each section pairs a
        /// large heading TextBlock with a smaller subtitle.
        /// </summary>
        internal Grid PageProtect;
        internal Border ProtBanner;
        internal TextBlock ProtBannerText;
        internal TextBlock WebBig;
        internal TextBlock WebSub;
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
        /// <summary>
        /// The link to check is entered here; results go into LinkResultPanel, which sits inside a
        /// ScrollViewer.
        /// </summary>
        internal TextBox LinkBox;
        internal Button BtnCheckLink;
        internal Border LinkResult;
        internal ScrollViewer LinkResultScroll;
        internal StackPanel LinkResultPanel;
        internal StackPanel ExtPanel;
        /// <summary>
        /// The schedule page is a Border, while the other pages are Grid elements.
        /// </summary>
        internal Border PageSchedule;
        /// <summary>
        /// DatePicker.SelectedDate is nullable, so a date may be missing. TimeBox takes free text,
        /// with AM/PM chosen separately through ChipAM and ChipPM.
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
        /// <summary>
        /// History page: the scan log, the detections list and the copy action with its message.
        /// </summary>
        internal Grid PageHistory;
        internal StackPanel ScanLogPanel;
        internal TextBlock CopyMsg;
        internal Button BtnCopyThreats;
        internal StackPanel DetectPanel;
        /// <summary>
        /// Premium page: plan status, key entry and activation, an invite email row, and feature
        /// switches with their notes.
        /// </summary>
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
        /// <summary>
        /// Scam check page. EvShake (a TranslateTransform) and EvStampScale (a ScaleTransform) move
        /// and resize the elements they are attached to.
        /// </summary>
        internal Grid PageScam;
        internal Border EvCard;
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
        internal ScaleTransform EvStampScale;
        internal TextBlock EvStampText;
        internal Button BtnGoReport;
        /// <summary>
        /// Report page. RepKinds is a WrapPanel, so its children flow onto new lines as the width
        /// runs out.
        /// </summary>
        internal Grid PageReport;
        internal TextBox RepNumber;
        internal WrapPanel RepKinds;
        internal TextBox RepNote;
        internal Button BtnRepSend;
        internal Border RepBanner;
        internal TextBlock RepBannerText;
        /// <summary>
        /// VPN page. VpnButton is a Grid, not a Button, so it has no Click event of its own.
        /// </summary>
        internal Grid PageVpn;
        internal Grid VpnButton;
        internal Ellipse VpnRing;
        internal TextBlock VpnBig;
        internal TextBlock VpnSmall;
        internal TextBlock VpnMsg;
        internal Border VpnUpsell;
        internal Button BtnVpnPlans;
        internal StackPanel VpnList;
        /// <summary>
        /// Identity page. The email row and code row are separate Grids; BtnIdBack sits with the
        /// code row.
        /// </summary>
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
        internal UniformGrid IdSummary;
        internal TextBlock IdRisk;
        internal TextBlock IdCount;
        internal TextBlock IdPw;
        internal Border IdListCard;
        internal Button BtnIdForget;
        internal StackPanel IdList;
        internal TextBlock PwResult;
        /// <summary>
        /// A PasswordBox exposes what was typed only through its Password property, not through a
        /// bindable Text.
        /// </summary>
        internal PasswordBox PwBox;
        internal Button BtnPwCheck;
        /// <summary>
        /// About page: version and update check, support actions, and a full privacy panel with its
        /// own back button.
        /// </summary>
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
    }
}
