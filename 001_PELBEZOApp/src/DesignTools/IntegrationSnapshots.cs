/*
 * Registers named window designs with SnapshotRegistry: the update window in its states, the power
 * countdown, the crash window and, when available, message prompts. Each registration passes a
 * factory that builds a fresh view model from fixed sample values with do-nothing actions, sets
 * its state, creates the window and passes it through KeepActive so it draws as an active window.
 * The update and power designs read time from a FrozenClock started at SampleNow. Names lists what
 * Register registers and adds PromptNames under the same MessagePromptPreview.IsAvailable test
 * that guards RegisterPrompts. MessagePromptPreview finds the message dialog by reflection once,
 * and Create fills its options property by property.
 */
using System.Reflection;
using System.Windows;
using Pelbezo.App.DesignTools;
using Pelbezo.App.Localization;
using Pelbezo.App.Views.Common;
using Pelbezo.Core;
using Pelbezo.Core.Models;

namespace Pelbezo.App.Services.Integration.Ui;

/// <summary>
/// Designs of the update offer/download/verify/ready sequence, the power announcement, crash
/// reports and message prompts. Each builds its window from fixed sample data.
/// </summary>
internal static class IntegrationSnapshots
{
    /// <summary>
    /// Every design name registered below, and every entry of Names, begins with this value.
    /// </summary>
    public const string Prefix = "app.";

    /// <summary>Registers every design of this class.</summary>
    [SnapshotProvider]
    internal static void Register()
    {
        // The checking state is given only the current version.
        Update("app.update.checking", vm => vm.SetChecking("1.0.0"));

        // Notes() is called inside the factory, so the notes follow the layout direction in force
        // when the design is built.
        Update("app.update.available", vm => vm.SetAvailable("1.0.0", "1.1.0",
            50_593_792, Notes(), required: false));

        // A release without any notes.
        Update("app.update.nonotes", vm => vm.SetAvailable("1.0.0", "1.0.1",
            50_331_648, notes: null, required: false));

        // The long notes are chosen by the same direction test as Notes(), inline.
        Update("app.update.longnotes", vm => vm.SetAvailable("1.0.0", "1.1.0",
            50_593_792, LocalizationManager.IsRightToLeft ? ArabicLongNotes : EnglishLongNotes, required: false));

        // An update marked as required.
        Update("app.update.required", vm => vm.SetAvailable("1.0.0", "1.2.0",
            51_904_512, Notes(), required: true));

        // The calls follow the sequence in order: offer, download start, then a progress report
        // whose second value equals the size given in the offer.
        Update("app.update.downloading", vm =>
        {
            vm.SetAvailable("1.0.0", "1.1.0", 50_593_792, Notes(), required: false);
            vm.SetDownloading();
            vm.SetProgress(new UpdateProgress(31_457_280, 50_593_792, 6_396_314));
        });

        // Continues from the long-notes offer after it was laid out.
        UpdateAfterOffer("app.update.longnotes.downloading", vm =>
        {
            // The view model already holds the long-notes offer set by UpdateAfterOffer, so only
            // the later states are applied here.
            vm.SetDownloading();
            vm.SetProgress(new UpdateProgress(31_457_280, 50_593_792, 6_396_314));
        });

        UpdateAfterOffer("app.update.longnotes.failed", vm =>
        {
            vm.SetDownloading();
            // The failure follows a started download and uses the Disk kind, unlike the Network
            // failure that follows a check.
            vm.SetFailed(UpdateFailure.Disk);
        });

        Update("app.update.verifying", vm =>
        {
            vm.SetAvailable("1.0.0", "1.1.0", 50_593_792, Notes(), required: false);
            vm.SetDownloading();
            // Verifying follows download start with no progress report in between.
            vm.SetVerifying();
        });

        Update("app.update.ready", vm =>
        {
            vm.SetAvailable("1.0.0", "1.1.0", 50_593_792, Notes(), required: false);
            // Ready is set straight after the offer, with no download or verifying step.
            vm.SetReady();
        });

        Update("app.update.required.ready", vm =>
        {
            vm.SetAvailable("1.0.0", "1.2.0", 51_904_512, Notes(), required: true);
            vm.SetReady();
        });

        // The check time is four seconds before SampleNow, which is also where the view model's
        // FrozenClock stands, so the design sees a check four seconds old.
        Update("app.update.uptodate", vm => vm.SetUpToDate("1.1.0",
            SampleNow.UtcDateTime.AddSeconds(-4)));

        Update("app.update.failed", vm =>
        {
            // The failure follows the checking state, not an offer.
            vm.SetChecking("1.0.0");
            vm.SetFailed(UpdateFailure.Network);
        });

        Update("app.update.failed.download", vm =>
        {
            vm.SetAvailable("1.0.0", "1.1.0", 50_593_792, Notes(), required: false);
            vm.SetDownloading();
            // The same failure call as above, reached after an offer and a download start and
            // using the Damaged kind.
            vm.SetFailed(UpdateFailure.Damaged);
        });

        // Each value is the countdown shown, out of a 60-second grace period; for 42, Power moves
        // the clock forward by 60 - 42 = 18 seconds.
        Power("app.power.shutdown", CompletionAction.Shutdown, secondsLeft: 42);
        Power("app.power.sleep", CompletionAction.Sleep, secondsLeft: 17);
        Power("app.power.hibernate", CompletionAction.Hibernate, secondsLeft: 55);
        Power("app.power.exit", CompletionAction.ExitApp, secondsLeft: 8);

        // The crash designs' actions do nothing.
        SnapshotRegistry.Register("app.crash", () => Crash(canContinue: true, expanded: false), width: 560, height: 160);
        // Identical to the first crash design except that the window's details are expanded after
        // it is created.
        SnapshotRegistry.Register("app.crash.details", () => Crash(canContinue: true, expanded: true), width: 560, height: 160);
        // Shows the state after ShowCopied is called on the view model.
        SnapshotRegistry.Register("app.crash.copied", () =>
            Crash(canContinue: true, expanded: false, copied: true), width: 560, height: 160);
        // canContinue false is passed into the sample report.
        SnapshotRegistry.Register("app.crash.fatal", () => Crash(canContinue: false, expanded: false), width: 560, height: 160);

        // The same screen when downloads were not written out and no restart is offered.
        SnapshotRegistry.Register("app.crash.fatal.unsaved", () =>
            Crash(canContinue: false, expanded: false, canRestart: false, saved: false), width: 560, height: 160);

        // Prompts are registered only when the dialog window was found; Names uses the same test,
        // so the two lists stay in step.
        if (MessagePromptPreview.IsAvailable)
            RegisterPrompts();
    }

    /// <summary>
    /// Each factory returns a tuple of title, message, kind, buttons and three optional texts that
    /// are passed to MessagePromptPreview.Create in that order.
    /// </summary>
    private static void RegisterPrompts()
    {
        // The file name goes through KeepTogether before being formatted into the message together
        // with a folder path; custom texts are given for both buttons and a check box.
        Prompt("app.flow.duplicate", () => (
            Loc.Get("S.Flow.Duplicate.Title"),
            Loc.Format("S.Flow.Duplicate.Message", DownloadFlowCore.KeepTogether("ubuntu-24.04.3-desktop-amd64.iso"), "C:\\Users\\jdoe\\Downloads\\Programs"),
            MessageKind.Question, MessageButtons.YesNoCancel,
            Loc.Get("S.Flow.Duplicate.KeepBoth"), Loc.Get("S.Flow.Duplicate.Replace"),
            Loc.Get("S.Flow.Duplicate.DontAskAgain")));

        // Two custom button texts and no check box text.
        Prompt("app.flow.listed", () => (
            Loc.Get("S.Flow.Listed.Title"),
            Loc.Format("S.Flow.Listed.Message", DownloadFlowCore.KeepTogether("PELBEZO-Setup-1.1.0.exe")),
            MessageKind.Question, MessageButtons.YesNoCancel,
            Loc.Get("S.Flow.Listed.Show"), Loc.Get("S.Flow.Listed.DownloadAgain"), null));

        // A file name long enough to wrap in the 452 px dialog.
        Prompt("app.flow.listed.long", () => (
            Loc.Get("S.Flow.Listed.Title"),
            Loc.Format("S.Flow.Listed.Message", DownloadFlowCore.KeepTogether(LongFileName)),
            MessageKind.Question, MessageButtons.YesNoCancel,
            Loc.Get("S.Flow.Listed.Resume"), Loc.Get("S.Flow.Listed.DownloadAgain"), null));

        // An Ok-only error with all three optional texts null.
        Prompt("app.flow.badurl", () => (
            Loc.Get("S.Flow.Error.BadUrlTitle"),
            Loc.Get("S.Flow.Error.BadUrl"),
            MessageKind.Error, MessageButtons.Ok, null, null, null));

        // The two numbers fill the format's two arguments.
        Prompt("app.flow.batch", () => (
            Loc.Get("S.Flow.Batch.Title"),
            Loc.Format("S.Flow.Batch.Refused", 3, 12),
            MessageKind.Warning, MessageButtons.Ok, null, null, null));

        Prompt("app.power.failed", () => (
            Loc.Get("S.Power.Failed.Title"),
            Loc.Get("S.Power.Failed.Message"),
            MessageKind.Warning, MessageButtons.Ok, null, null, null));

        Prompt("app.startup.pipebusy", () => (
            Loc.Get("S.Startup.PipeBusy.Title"),
            Loc.Get("S.Startup.PipeBusy.Message"),
            MessageKind.Warning, MessageButtons.Ok, null, null, null));
    }

    /// <summary>
    /// Registers a design of a message window built from the values <paramref name="prompt"/>
    /// returns, kept active like the other designs.
    /// </summary>
    private static void Prompt(
        string name, Func<(string Title, string Message, MessageKind Kind,
            MessageButtons Buttons, string? Primary, string? Secondary, string? CheckBox)> prompt) =>
        SnapshotRegistry.Register(name, () =>
        {
            // The prompt tuple is built inside the registered factory, so Loc lookups run each
            // time the design is built rather than once at registration.
            var (title, message, kind, buttons, primary, secondary, checkBox) = prompt();
            // Prompt designs are registered at 452 by 120.
            return KeepActive(MessagePromptPreview.Create(title, message, kind, buttons,
                primary, secondary, checkBox));
        }, width: 452, height: 120);

    /// <summary>
    /// Chosen at call time from the current layout direction.
    /// </summary>
    private static string Notes() => LocalizationManager.IsRightToLeft ? ArabicNotes : EnglishNotes;

    /// <summary>Short release notes, one line each.</summary>
    private const string EnglishNotes =
        "• Faster start for large download lists\n" +
        "• YouTube: 8K HDR formats and Shorts playlists\n" +
        "• The Link Grabber remembers your filters\n" +
        "• Fixes a rare stall when resuming FTP downloads";

    /// <summary>
    /// The right-to-left counterpart of EnglishNotes, picked by Notes() when IsRightToLeft is true.
    /// </summary>
    private const string ArabicNotes =
        "• تشغيل أسرع لقوائم التنزيل الكبيرة\n" +
        "• يوتيوب: صيغ 8K HDR وقوائم تشغيل Shorts\n" +
        "• أداة جمع الروابط تتذكّر عوامل التصفية\n" +
        "• إصلاح توقف نادر عند استئناف تنزيلات FTP";

    /// <summary>Release notes long enough to wrap over several lines.</summary>
    private const string EnglishLongNotes =
        "This release makes big download lists feel instant and brings the video downloader up " +
        "to date with the latest sites.\n" +
        "• Download lists with thousands of entries open and sort in a fraction of the time they " +
        "took before\n" +
        "• YouTube: 8K HDR formats, Shorts playlists and chapters as separate files when you ask " +
        "for them\n" +
        "• The Link Grabber remembers your filters and the folder you chose for each site\n" +
        "• Scheduler: queues can start at a time of day and stop when a download limit is reached\n" +
        "• Downloads from sites that need a sign-in retry once with your browser's sign-in before " +
        "they give up\n" +
        "• Fixes a rare stall when resuming FTP downloads from servers that do not report the " +
        "file size\n" +
        "• Fixes the progress window opening off screen after a monitor was disconnected";

    /// <summary>
    /// The right-to-left counterpart of EnglishLongNotes, used by the longnotes designs and by
    /// UpdateAfterOffer.
    /// </summary>
    private const string ArabicLongNotes =
        "يجعل هذا الإصدار قوائم التنزيل الكبيرة تستجيب فورًا، ويحدّث أداة تنزيل الفيديو لتواكب أحدث المواقع.\n" +
        "• تُفتح قوائم التنزيل التي تضم آلاف العناصر وتُرتَّب في جزء صغير من الوقت الذي كانت تستغرقه من قبل\n" +
        "• يوتيوب: صيغ 8K HDR وقوائم تشغيل Shorts، والفصول كملفات منفصلة عند طلبها\n" +
        "• تتذكّر أداة جمع الروابط عوامل التصفية والمجلد الذي اخترته لكل موقع\n" +
        "• المجدول: يمكن أن تبدأ قوائم الانتظار في وقت محدد من اليوم وتتوقف عند بلوغ حد التنزيل\n" +
        "• التنزيلات من المواقع التي تتطلب تسجيل الدخول تُعاد مرة واحدة باستخدام تسجيل الدخول في متصفحك قبل أن تتوقف\n" +
        "• إصلاح توقف نادر عند استئناف تنزيلات FTP من خوادم لا تُبلغ عن حجم الملف\n" +
        "• إصلاح فتح نافذة التقدّم خارج الشاشة بعد فصل شاشة";

    /// <summary>A file name long enough to wrap in a 452 px dialog.</summary>
    internal const string LongFileName =
        "Annual-Report-FY2026-Consolidated-Financial-Statements-and-Independent-Auditors-Report-for-Shareholders-Final-Signed.pdf";

    /// <summary>
    /// Every action is a no-op, and time comes from a FrozenClock fixed at SampleNow, so anything
    /// the view model derives from the clock is the same on every build.
    /// </summary>
    private static UpdateViewModel NewUpdateViewModel() => new(
        download: () => { }, install: () => { }, skip: () => { }, close: () => { }, retry: () => { },
        time: new FrozenClock(SampleNow), open: _ => { });

    /// <summary>
    /// setup runs before the window exists, so the window's first binding already sees the final
    /// state; compare UpdateAfterOffer, which lays out an earlier state first.
    /// </summary>
    private static void Update(string name, Action<UpdateViewModel> setup) =>
        SnapshotRegistry.Register(name, () =>
        {
            // A new view model per build keeps designs from sharing state.
            var vm = NewUpdateViewModel();
            setup(vm);
            // A design only: none of its actions do anything.
            return KeepActive(new UpdateWindow { DataContext = vm });
        }, width: 540, height: 120);

    /// <summary>
    /// A screen entered from the long-notes offer: the offer is set and its window laid out
    /// first, then <paramref name="next"/> moves the view model on.
    /// </summary>
    private static void UpdateAfterOffer(string name, Action<UpdateViewModel> next) =>
        SnapshotRegistry.Register(name, () =>
        {
            var vm = NewUpdateViewModel();
            // The same long-notes offer as the app.update.longnotes design.
            vm.SetAvailable("1.0.0", "1.1.0", 50_593_792, LocalizationManager.IsRightToLeft ? ArabicLongNotes : EnglishLongNotes, required: false);
            // Laid out as the offer stood before the next state.
            var window = new UpdateWindow { DataContext = vm };
            // The window is laid out while the view model still holds the offer; after this the
            // next states are applied to an already laid-out window.
            window.LayOutContent();
            // next runs only after the layout above, so the window moves on from the offer rather
            // than opening in the later state.
            next(vm);
            return KeepActive(window);
        }, width: 540, height: 120);

    private static void Power(string name, CompletionAction action, int secondsLeft) =>
        SnapshotRegistry.Register(name, () =>
        {
            // All four power designs pass secondsLeft below this value, so the clock is only ever
            // moved forward.
            const int graceSeconds = 60;
            var clock = new FrozenClock(SampleNow);
            // The view model is built with the clock still at SampleNow and the full grace period.
            var vm = new PowerCountdownViewModel(action, Loc.Get("S.Queue.Main"), TimeSpan.FromSeconds(graceSeconds), clock);
            // Moves the frozen clock to the moment the design shows.
            clock.Advance(TimeSpan.FromSeconds(graceSeconds - secondsLeft));
            // Tick makes the view model read the advanced clock before the window is created and
            // bound to it.
            vm.Tick();

            // A design only: nothing here powers off.
            return KeepActive(new PowerCountdownWindow { DataContext = vm });
        }, width: 480, height: 120);

    /// <summary>
    /// The report text joins its lines with Environment.NewLine and puts Product.Version in its
    /// first line; only CanContinue varies with the argument.
    /// </summary>
    internal static CrashReport SampleCrash(bool canContinue)
    {
        var eol = Environment.NewLine;
        // Read at each call, so the sample shows whatever version this build reports.
        var version = Product.Version;
        var detail =
            "PELBEZO Download Manager " + version + " · Microsoft Windows 10.0.26100 · .NET 10.0.0" + eol +
            "2026-10-17 14:32:06" + eol +
            eol +
            "System.InvalidOperationException: The download list changed while it was being sorted." + eol +
            "   at System.Collections.Generic.List`1.Sort(Comparison`1 comparison)" + eol +
            "   at Pelbezo.App.ViewModels.Main.DownloadListView.ApplySort(String column, Boolean descending)" + eol +
            "   at Pelbezo.App.ViewModels.Main.MainViewModel.OnSortCommand(Object parameter)" + eol +
            "   at System.Windows.Input.CommandManager.TranslateInput(IInputElement target, InputEventArgs inputEventArgs)";
        return new CrashReport(
            Summary: "InvalidOperationException: The download list changed while it was being sorted.",
            Detail: detail,
            LogPath: "C:\\Users\\jdoe\\AppData\\Local\\PELBEZO\\logs\\pelbezo-20261017.log",
            CanContinue: canContinue);
    }

    private static CrashWindow Crash(bool canContinue, bool expanded, bool copied = false,
        bool canRestart = true, bool saved = true)
    {
        // The with expression copies the sample report while setting CanRestart and
        // DownloadsSaved; the three callbacks do nothing and the last argument is null.
        var vm = new CrashViewModel(
            SampleCrash(canContinue) with { CanRestart = canRestart, DownloadsSaved = saved },
            _ => { }, _ => { }, _ => { }, null);
        // The copied state is set on the view model before the window is created.
        if (copied)
            vm.ShowCopied();
        var window = new CrashWindow { DataContext = vm };
        // Expanding is a call on the window, so it can only happen after the window exists.
        if (expanded)
            window.ExpandDetails();
        return KeepActive(window);
    }

    /// <summary>A clock that moves only when a design advances it.</summary>
    internal sealed class FrozenClock : TimeProvider
    {
        /// <summary>
        /// The only time source; it changes only through Advance.
        /// </summary>
        private DateTimeOffset _now;
        public FrozenClock(DateTimeOffset start) => _now = start;
        public override DateTimeOffset GetUtcNow() => _now;
        /// <summary>
        /// Adds the span to the stored time; a negative span would move it back.
        /// </summary>
        public void Advance(TimeSpan by) => _now += by;
    }

    /// <summary>
    /// Keeps <paramref name="window"/> reporting itself active by writing <see cref="Window.IsActive"/>
    /// through Window's private property key: at once, on source initialization, on load and
    /// again after each deactivation. Does nothing when the key cannot be found.
    /// </summary>
    internal static T KeepActive<T>(T window) where T : Window
    {
        // Without the key, IsActive cannot be written, so the window is returned unchanged and
        // draws as the system reports it.
        if (IsActiveKey is null)
            return window;

#pragma warning disable MA0101
        // Writing through the key sets the property that is read-only from outside Window.
        void Activate() => window.SetValue(IsActiveKey, true);
        // True is written again when the native window is created and again on load.
        window.SourceInitialized += (_, _) => Activate();
        window.Loaded += (_, _) => Activate();
        // A deactivation is undone once the dispatcher gets to it.
        window.Deactivated += (_, _) => window.Dispatcher.BeginInvoke(Activate);
        // The immediate write covers a window that is never shown.
        Activate();
#pragma warning restore MA0101
        return window;
    }

    /// <summary>Window's property key for <see cref="Window.IsActive"/>; <see langword="null"/> if Window ever renames it.</summary>
    private static readonly DependencyPropertyKey? IsActiveKey = typeof(Window)
        .GetField("IsActivePropertyKey", BindingFlags.Static | BindingFlags.NonPublic)?
        .GetValue(null) as DependencyPropertyKey;

    /// <summary>
    /// Must list the same names that RegisterPrompts registers.
    /// </summary>
    public static readonly string[] PromptNames =
    [
        "app.flow.duplicate", "app.flow.listed", "app.flow.listed.long",
        "app.flow.badurl", "app.flow.batch", "app.power.failed", "app.startup.pipebusy",
    ];

    /// <summary>
    /// Every name this class registers; the message prompts only when their window is part
    /// of this build.
    /// </summary>
    public static readonly string[] Names =
        [.. new[]
        {
            "app.update.checking", "app.update.available", "app.update.nonotes",
            "app.update.longnotes", "app.update.required",
            "app.update.downloading", "app.update.longnotes.downloading", "app.update.verifying",
            "app.update.ready",
            "app.update.required.ready", "app.update.uptodate", "app.update.failed",
            "app.update.failed.download", "app.update.longnotes.failed",
            "app.power.shutdown", "app.power.sleep", "app.power.hibernate", "app.power.exit",
            "app.crash", "app.crash.details", "app.crash.copied", "app.crash.fatal",
            "app.crash.fatal.unsaved",
        },
        .. MessagePromptPreview.IsAvailable ? PromptNames : []];

    /// <summary>
    /// The wall-clock time is taken as local time and converted to UTC with a zero offset, so the
    /// design shows the same local time on every machine while the stored UTC instant depends on
    /// the machine's time zone.
    /// </summary>
    private static readonly DateTimeOffset SampleNow = new(
        new DateTime(2026, 10, 17, 14, 32, 6, DateTimeKind.Local).ToUniversalTime(),
        TimeSpan.Zero);
}

/// <summary>
/// Builds a design of the message dialog window, which is found by reflection in the
/// application's assembly. When the window or its options type is missing, or the window has
/// no constructor taking the options, <see cref="IsAvailable"/> is <see langword="false"/>.
/// </summary>
internal static class MessagePromptPreview
{
    /// <summary>
    /// Looked up by full name in the application's assembly; null when no such type is there.
    /// </summary>
    private static readonly Type? WindowType =
        typeof(App).Assembly.GetType("Pelbezo.App.Views.Shell.MessageDialogWindow");

    private static readonly Type? OptionsType =
        typeof(App).Assembly.GetType("Pelbezo.App.Views.Common.MessageDialogOptions");

    /// <summary>The matching public constructor, or <see langword="null"/> when the type's shape changed. Probed once.</summary>
    private static readonly ConstructorInfo? Constructor =
        WindowType is not null && OptionsType is not null && typeof(Window).IsAssignableFrom(WindowType)
            ? WindowType.GetConstructor([OptionsType])
            : null;

    /// <summary>
    /// A non-null constructor implies both types were found and the window type derives from
    /// Window.
    /// </summary>
    public static bool IsAvailable => Constructor is not null;

    /// <summary>
    /// Throws when IsAvailable is false; IntegrationSnapshots calls it only from prompts registered
    /// after that check.
    /// </summary>
    public static Window Create(string title, string message, MessageKind kind,
        MessageButtons buttons, string? primaryText = null, string? secondaryText = null, string? checkBoxText = null)
    {
        if (Constructor is null || OptionsType is null)
            throw new InvalidOperationException("The message window is not part of this build.");

        // Activator.CreateInstance needs a public parameterless constructor on the options type
        // and throws otherwise.
        var options = Activator.CreateInstance(OptionsType)!;
        // Each property is set by name; a missing one throws MissingMemberException, and a value
        // its type cannot take makes SetValue throw.
        Set(options, "Title", title);
        Set(options, "Message", message);
        Set(options, "Kind", kind);
        Set(options, "Buttons", buttons);
        // Optional texts are passed on as given, including null.
        Set(options, "PrimaryText", primaryText);
        Set(options, "SecondaryText", secondaryText);
        Set(options, "CheckBoxText", checkBoxText);

        // The options object is the single argument of the constructor found at type
        // initialization.
        return (Window)Constructor.Invoke([options]);
    }

    private static void Set(object options, string name, object? value)
    {
        // Only public instance properties count.
        var property = options.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance)
            ?? throw new MissingMemberException(options.GetType().Name, name);
        property.SetValue(options, value);
    }
}
