using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using PishuVsluh.Models;
using PishuVsluh.Controls;
using PishuVsluh.Services;

namespace PishuVsluh.Windows;

public partial class MainWindow : Window
{
    private readonly AppModel _model;
    private readonly App _app;
    private SettingsWindow? _settings;
    private bool _reallyClosing;

    // Приложение снова стало активным — повод проверить, выдал ли пользователь
    // права в параметрах Windows.
    private const int WmActivateApp = 0x001C;
    /// <summary>
    /// This event is static, so handlers outlive any one window and must unsubscribe themselves.
    /// </summary>
    public static event Action? BecomingActive;

    public MainWindow(AppModel model, App app)
    {
        _model = model;
        _app = app;
        InitializeComponent();
        DataContext = model;
        SwapContent();
        model.PropertyChanged += OnModelChanged;
        // Unsubscribing on Closed stops the model from holding the closed window.
        Closed += (_, _) => model.PropertyChanged -= OnModelChanged;
        // При возврате в окно повторяем проверку: права могли быть выданы,
        // устройство или лицензия — подключены.
        Activated += (_, _) =>
        {
            _model.RefreshPermissions();
            LicenseStore.Shared.Refresh();
        };
    }

    // Смена режима перестраивает содержимое; для локального режима без
    // установленной модели или микрофона открывается мастер настройки.
    private void OnModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(AppModel.LocalSelected))
        {
            SwapContent();
            if (ShowActivated && _model.LocalSelected && (!_model.Installed || !_model.Microphone))
                Dispatcher.BeginInvoke(() => new SetupGuideWindow(_model, this) { Owner = this }.ShowDialog());
        }
        if (e.PropertyName == nameof(AppModel.Notice))
            UpdateNotice();
    }

    private void SwapContent()
        => ContentArea.Content = _model.LocalSelected ? new DashboardView(_model, this) : new ModeChoiceView(_model);

    private void UpdateNotice()
    {
        // An empty Notice hides the pill. Notice must not be null.
        bool visible = _model.Notice.Length > 0;
        NoticePill.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        NoticeText.Text = _model.Notice;
    }

    private void OpenSettings(object sender, RoutedEventArgs e) => OpenSettings("Модели");

    /// Окно настроек — отдельное окно со своими вкладками.
    public void OpenSettings()
    {
        if (_settings is null)
        {
            _settings = new SettingsWindow(_model, _app);
            // A closed window cannot be shown again, so the field is cleared and the next call
            // builds a new one.
            _settings.Closed += (_, _) => _settings = null;
            _settings.Owner = this;
            _settings.Show();
        }
        else _settings.Activate();
        _settings.SelectTab(_model.SettingsTab);
    }

    /// Esc отменяет диктовку.
    private void OnPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key is System.Windows.Input.Key.Escape)
        {
            _model.CancelDictation();
            e.Handled = true;
        }
    }

    private void OnSourceInitialized(object? sender, EventArgs e)
        => HwndSource.FromHwnd(new WindowInteropHelper(this).Handle)?.AddHook(WmProc);

    /// WM_ACTIVATEAPP c wParam != 0 — приложение стало активным.
    private static nint WmProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        if (msg == WmActivateApp && wParam != nint.Zero)
            BecomingActive?.Invoke();
        return nint.Zero;
    }

    /// Открывает настройки на заданной вкладке.
    public void OpenSettings(string tab)
    {
        // The model's SettingsTab is selected first, then replaced by the tab passed in. The
        // model's SettingsTab is not updated.
        OpenSettings();
        _settings?.SelectTab(tab);
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        // Крестик — в трей, запись продолжается; выход — из меню трея.
        if (_reallyClosing) return;
        // Hiding keeps the window and its handle alive, and the hotkeys and tray icon are attached
        // to that handle.
        e.Cancel = true;
        Hide();
    }

    public void ReallyClose()
    {
        _reallyClosing = true;
        Close();
    }
}
