/*
 * A small floating chip that shows dictation progress without taking focus. App constructs it and
 * calls Prepare once, then Show(model) on each PanelShow. Show subscribes to the model, positions
 * the chip and starts a 100 ms timer. Each tick redraws the chip for the current Phase and
 * animates the level bars while recording. The chip hides itself once the phase leaves Recording,
 * Processing and Result, and Hide stops the timer and unsubscribes.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Media;
using PishuVsluh.Interop;
using PishuVsluh.Models;

namespace PishuVsluh.Windows;

/// Маленький чип внизу активного монитора, не забирающий фокус: слева круглая
/// отмена, справа стоп, между ними индикатор уровня, галочка и таймер.
public partial class RecordingPillWindow : Window
{
    /// <summary>
    /// This is set by Show or ShowForDump and stays null until the chip is first shown.
    /// </summary>
    private AppModel? _model;
    private const int GWL_EXSTYLE = -20;
    /// <summary>
    /// NOACTIVATE stops clicks from activating the chip, so keyboard focus stays in the target
    /// window, and TOOLWINDOW keeps it off the taskbar and the Alt+Tab list.
    /// </summary>
    private const int WS_EX_NOACTIVATE = 0x08000000;
    private const int WS_EX_TOOLWINDOW = 0x00000080;

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW", ExactSpelling = true)]
    private static extern nint GetWindowLongPtr(nint hWnd, int index);
    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW", ExactSpelling = true)]
    private static extern nint SetWindowLongPtr(nint hWnd, int index, nint value);

    /// <summary>
    /// This holds the most recently constructed chip, which App's panel events reach.
    /// </summary>
    public static RecordingPillWindow? Instance { get; private set; }
    private readonly DispatcherTimer _clock = new() { Interval = TimeSpan.FromMilliseconds(100) };

    public RecordingPillWindow()
    {
        InitializeComponent();
        Instance = this;
        _clock.Tick += (_, _) => Tick();
    }

    /// <summary>
    /// The flags are ORed into the existing extended style once the HWND exists, before the chip is
    /// ever shown.
    /// </summary>
    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        var handle = new WindowInteropHelper(this).Handle;
        var exStyle = GetWindowLongPtr(handle, GWL_EXSTYLE);
        SetWindowLongPtr(handle, GWL_EXSTYLE, exStyle | WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW);
    }

    public void Show(AppModel model)
    {
        // The previous subscription is dropped first, so repeated Show calls never stack duplicate
        // handlers.
        if (_model is not null)
            _model.PropertyChanged -= OnModelChanged;
        _model = model;
        _model.PropertyChanged += OnModelChanged;
        // The HWND must exist before positioning, so that PresentationSource can supply the DPI
        // transform.
        new WindowInteropHelper(this).EnsureHandle();
        PositionOnActiveScreen();
        Show();
        _clock.Start();
        UpdateState();
    }

    /// Создаёт окно и контролы до записи, но остаётся невидимым. Это устраняет
    /// задержку первого кадра после сочетания клавиш.
    public void Prepare()
    {
        // Skipping this when visible matters, because otherwise the finally block would hide a
        // chip that is on screen.
        if (IsVisible)
            return;

        // Прогрев не должен создавать мигание маленького окна в центре экрана.
        // Создаём и раскладываем элемент полностью прозрачным, затем убираем его.
        double restoredOpacity = Opacity;
        try
        {
            Opacity = 0;
            Show();
            UpdateLayout();
        }
        finally
        {
            Hide();
            Opacity = restoredOpacity;
        }
    }
    /// <summary>
    /// The new modifier means this method runs only through a RecordingPillWindow reference; a call
    /// through a plain Window reference would leave the timer running.
    /// </summary>
    public new void Hide()
    {
        _clock.Stop();
        if (_model is not null)
            _model.PropertyChanged -= OnModelChanged;
        base.Hide();
    }

    /// Когда микрофон подключён, надпись сменяется таймером.
    private void OnModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(AppModel.RecordingReady))
            UpdateState();
    }

    /// Позиция внизу по центру монитора с активным окном.
    private void PositionOnActiveScreen()
    {
        // The chip goes to the monitor of the foreground window, in its working area without the
        // taskbar, measured in device pixels.
        var bounds = System.Windows.Forms.Screen.FromHandle(Win32.GetForegroundWindow()).WorkingArea;
        var transform = PresentationSource.FromVisual(this)?.CompositionTarget?.TransformFromDevice
                        ?? Matrix.Identity;
        var origin = transform.Transform(new System.Windows.Point(bounds.Left, bounds.Top));
        var end = transform.Transform(new System.Windows.Point(bounds.Right, bounds.Bottom));
        // Example at 150% DPI: a working area of 0..1920 px maps to 0..1280 units, so a width of
        // 200 gives Left = 540.
        Left = origin.X + ((end.X - origin.X) - Width) / 2;
        // Нижний край окна на 24 единицы выше края рабочей области монитора.
        Top = end.Y - Height - 24;
    }

    private void Tick()
    {
        if (_model is null) return;
        if (_model.Phase == DictationPhase.Recording)
        {
            UpdateState();
            int seconds = _model.RecordingElapsedSeconds;
            // For example, 75 elapsed seconds show as 01:15.
            Timer.Text = $"{seconds / 60:00}:{seconds % 60:00}";
            // Столбики индикатора уровня: выше всего в центре, ниже к краям.
            double level = Math.Min(1, _model.AudioLevel * 2.8);
            int i = 0;
            foreach (var bar in WaveBars.Children.OfType<System.Windows.Shapes.Rectangle>())
            {
                // Bar i peaks at 30 − |i−5|·4, so index 5 reaches 34 at full level and index 0
                // reaches 14; bars past index 12 get a negative term and are clamped to 4.
                double height = 4 + level * (30 - Math.Abs(i - 5) * 4);
                bar.Height = Math.Max(4, height);
                // This centres each bar vertically in a 34-unit strip.
                Canvas.SetTop(bar, (34 - bar.Height) / 2);
                i++;
            }
        }
        else if (_model.Phase == DictationPhase.Processing)
        {
            UpdateState();
        }
        else if (_model.Phase == DictationPhase.Result)
        {
            UpdateState();
        }
        else
        {
            // Any other phase hides the chip, so it closes itself once dictation goes idle.
            Hide();
        }
    }

    private void UpdateState()
    {
        if (_model is null) return;
        switch (_model.Phase)
        {
            case DictationPhase.Recording:
                WaveBars.Visibility = Visibility.Visible;
                ProcessingSpinner.Visibility = Visibility.Collapsed;
                DoneMark.Visibility = Visibility.Collapsed;
                // Until the microphone is ready, the status label replaces the timer.
                Timer.Visibility = _model.RecordingReady ? Visibility.Visible : Visibility.Collapsed;
                StatusLabel.Visibility = _model.RecordingReady ? Visibility.Collapsed : Visibility.Visible;
                StatusLabel.Text = "Подключаем микрофон…";
                break;
            case DictationPhase.Processing:
                WaveBars.Visibility = Visibility.Collapsed;
                ProcessingSpinner.Visibility = Visibility.Visible;
                DoneMark.Visibility = Visibility.Collapsed;
                Timer.Visibility = Visibility.Collapsed;
                StatusLabel.Visibility = Visibility.Visible;
                StatusLabel.Text = _model.Finishing ? "Отменяем…" : "Распознаём…";
                break;
            // Result and any other phase show only the done mark.
            default:
                WaveBars.Visibility = Visibility.Collapsed;
                ProcessingSpinner.Visibility = Visibility.Collapsed;
                DoneMark.Visibility = Visibility.Visible;
                Timer.Visibility = Visibility.Collapsed;
                StatusLabel.Visibility = Visibility.Collapsed;
                break;
        }
    }

    /// Внутренний экранный снимок: показывает реальный XAML-чип за пределами
    /// экрана без запуска записи. Окно всё ещё не активируется.
    public void ShowForDump(AppModel model)
    {
        // This neither subscribes nor starts the clock, so the chip stays frozen in the state
        // drawn here, placed off-screen at x −32000.
        _model = model;
        WindowStartupLocation = WindowStartupLocation.Manual;
        Left = -32000;
        Top = 0;
        Show();
        UpdateState();
    }

    private void Cancel(object sender, RoutedEventArgs e) => _model?.CancelDictation();
    private void Stop(object sender, RoutedEventArgs e)
    {
        // A stop click is ignored outside Recording, while both cancel handlers always cancel.
        if (_model?.Phase == DictationPhase.Recording)
            _model.StopDictation();
    }
    private void StopFromResult(object sender, RoutedEventArgs e) => _model?.CancelDictation();
}
