/*
 * Starts the tray dictation program and wires its parts together. Two command-line modes, the
 * Bluetooth helper and the licence self-test, run and exit before any logging, mutex or window is
 * set up. Otherwise a per-user named mutex allows one instance, and the settings, model, main
 * window, hotkeys, tray and recording pill are built in order. After that, model events drive the
 * pill and the theme. BeginAudioMaintenance and EndAudioMaintenance must be used as a pair around
 * audio work. OnExit releases the model, hotkeys and tray.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Markup;
using PishuVsluh.Controls;
using PishuVsluh.Models;
using PishuVsluh.Services;
using PishuVsluh.Windows;

namespace PishuVsluh;

public partial class App : Application
{
    /// <summary>
    /// Kept in a static field so the owned mutex stays referenced for the whole run of the first
    /// instance.
    /// </summary>
    private static Mutex? _singleInstance;
    /// <summary>
    /// These are assigned only on the normal startup path; the helper, self-test and
    /// second-instance paths leave them null, which is why OnExit uses null-conditional calls.
    /// </summary>
    private AppModel _model = null!;
    private SettingsStore _settings = null!;
    private GlobalHotkeyService _hotkeys = null!;
    private TrayIconService _tray = null!;
    private MainWindow _main = null!;

    /// Запуск вместе с Windows: главное окно не показывается.
    public bool StartupLaunch { get; private set; }

    public GlobalHotkeyService Hotkeys => _hotkeys;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Only the first argument is checked here, while the other flags are matched anywhere in
        // the argument list; the helper's result becomes the process exit code.
        if (e.Args.FirstOrDefault() == "--bluetooth-startup-helper")
        {
            int exitCode = await BluetoothStartupService.RunHelper(e.Args);
            Shutdown(exitCode);
            return;
        }
        // The licence self-test runs the same way: no mutex, no windows, then the program exits.
        if (e.Args.Contains("--license-e2e"))
        {
            await LicenseE2E.Run(e.Args);
            Shutdown();
            return;
        }

        AppLog.Info("startup");
        // Setting Handled keeps the UI running after an exception on the dispatcher thread, so
        // such errors are only logged.
        DispatcherUnhandledException += (_, args) =>
        {
            AppLog.Error("unhandled", args.Exception);
            args.Handled = true;
        };
        // This handler cannot stop the process from terminating; it only logs, and only when the
        // thrown object is an Exception.
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            if (args.ExceptionObject is Exception ex)
                AppLog.Error("fatal", ex);
        };
        TaskScheduler.UnobservedTaskException += (_, args) =>
            AppLog.Info("TASK: " + args.Exception.GetType().Name);

        // Второй экземпляр только поднимает уже запущенное окно.
        _singleInstance = new Mutex(true, "Local\\PishuVsluh.SingleInstance." + Environment.UserName, out bool createdNew);
        // When createdNew is false, another process of the same user already owns the name, so its
        // window is brought forward and this one exits without building anything.
        if (!createdNew)
        {
            NativeShowExisting();
            Shutdown();
            return;
        }

        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        // Overriding metadata on FrameworkElement is allowed only once per process and must come
        // before any window is created, hence its place ahead of MainWindow.
        FrameworkElement.LanguageProperty.OverrideMetadata(typeof(FrameworkElement),
            new FrameworkPropertyMetadata(XmlLanguage.GetLanguage(CultureInfo.InvariantCulture.IetfLanguageTag)));
        StartupLaunch = e.Args.Contains("--startup");

        _settings = SettingsStore.Standard();
        _model = new AppModel(_settings, true, null, true, null, null, null);
        // Only the exact value "Тёмная" selects the dark theme; any other value, including an
        // empty one, gives the light theme.
        ThemeManager.NotifyChanged(_model.Appearance == "Тёмная");
        ApplyTheme(_model.Appearance);
        _model.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName == nameof(AppModel.Appearance))
            {
                ThemeManager.NotifyChanged(_model.Appearance == "Тёмная");
                ApplyTheme(_model.Appearance);
            }
        };

        _main = new MainWindow(_model, this);
        _hotkeys = new GlobalHotkeyService(_model, _settings);
        _tray = new TrayIconService(_model, this);
        // The constructor publishes the static Instance that the PanelShow and PanelHide handlers
        // use, and Prepare builds the window invisibly before the first dictation.
        var pill = new RecordingPillWindow();
        pill.Prepare();
        _model.PanelShow += () => RecordingPillWindow.Instance?.Show(_model);
        _model.PanelHide += () => RecordingPillWindow.Instance?.Hide();

        // On a startup launch the main window stays hidden and the licence is not refreshed here;
        // the main window refreshes it each time it is activated.
        if (StartupLaunch)
        {
            AutostartService.EnableDefaultOnce(_settings, true);
        }
        else
        {
            _main.Show();
            LicenseStore.Shared.Refresh();
        }

        _model.StartLocalServices();
        AutomationWorker.Prepare();
        // EnsureHandle creates the main window's HWND even when the window was never shown, so the
        // hotkeys and the tray have a real handle on a startup launch too.
        _hotkeys.Attach(_main);
        _hotkeys.InstallKeyboardHook();
        _tray.Attach(new WindowInteropHelper(_main).EnsureHandle());
        _model.Inserter.IsDictationTriggerKey = vk => _hotkeys.IsDictationTriggerKey(vk);

        // The settings tab opens only after every service is attached, so the settings window sees
        // a fully wired model.
        if (e.Args.Contains("--settings-control"))
            OpenSettings("Управление");
    }

    public void ApplyTheme(string appearance)
    {
        // This replaces slot 0 of the merged dictionaries, so App resources must already hold at
        // least one merged dictionary there, or an out-of-range exception is thrown.
        Resources.MergedDictionaries[0] = new ResourceDictionary
        {
            Source = new Uri(appearance == "Тёмная" ? "Themes/Theme.Dark.xaml" : "Themes/Theme.Light.xaml", UriKind.Relative)
        };
    }

    /// <summary>
    /// The window is restored from minimised before it is activated, and the Win32 foreground call
    /// then backs up WPF's Activate.
    /// </summary>
    public void ShowMainWindow()
    {
        _main.Show();
        _main.WindowState = WindowState.Normal;
        _main.Activate();
        Native.ActivateWindow(_main);
    }

    public void OpenSettings(string tab)
    {
        // The tab is stored on the model first because MainWindow.OpenSettings selects
        // _model.SettingsTab.
        _model.SettingsTab = tab;
        ShowMainWindow();
        _main.OpenSettings();
    }

    private static void NativeShowExisting()
    {
        try
        {
            // This is best effort: processes without a main window are skipped, and any failure is
            // swallowed.
            foreach (Process process in Process.GetProcessesByName("PishuVsluh"))
            {
                if (process.MainWindowHandle != IntPtr.Zero)
                {
                    Native.ShowWindow(process.MainWindowHandle, Native.SwRestore);
                    Native.SetForegroundWindow(process.MainWindowHandle);
                }
            }
        }
        catch
        {
        }
    }

    /// Обслуживание аудио возможно, только пока нет загрузки, записи и распознавания.
    internal bool BeginAudioMaintenance()
    {
        // Returns false and changes nothing when busy. On true the caller must call
        // EndAudioMaintenance, or maintenance stays flagged.
        bool busy = _model.AudioMaintenance || _model.Downloading || _model.Finishing;
        if (!busy)
            busy = _model.Phase is DictationPhase.Recording or DictationPhase.Processing;
        if (busy)
            return false;
        _model.AudioMaintenance = true;
        return true;
    }

    internal void EndAudioMaintenance()
    {
        _model.AudioMaintenance = false;
    }

    /// <summary>
    /// Each field may still be null if startup left early, hence the null-conditional calls.
    /// </summary>
    protected override void OnExit(ExitEventArgs e)
    {
        _model?.Shutdown();
        _hotkeys?.Dispose();
        _tray?.Dispose();
        base.OnExit(e);
    }
}
