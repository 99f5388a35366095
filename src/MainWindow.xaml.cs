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

        // ===== اللوحة والصفحات =====
        private Snapshot _data;                       // آخر قراءة لحالة Defender والسجل
        private Dictionary<TextBlock, int> _targets;  // العدّادات وقيمها النهائية
        private readonly System.Windows.Threading.DispatcherTimer _anim = new() { Interval = TimeSpan.FromMilliseconds(20) };
        private readonly System.Windows.Threading.DispatcherTimer _stagesHide = new() { Interval = TimeSpan.FromSeconds(12) };
        private string _lastNumber = "";              // آخر رقم فُحص
        private string _reportPrefill = "";           // رقم يُملأ في صفحة البلاغ
        private string _vpnPick = "", _vpnPickName = "";
        private string _idEmail = "";
    }
}
