/*
 * Renders the main dictation dashboard from an AppModel and a LicenseStore, and forwards button
 * and picker actions back to the model or the main window. Model and license change notifications
 * are moved onto the UI thread, and most of them trigger a full redraw through UpdateAll. A
 * one-second timer refreshes the recording clock and, while unlicensed, the trial footer. A shared
 * _suppressSelectionEvents flag keeps the combo boxes from treating their own programmatic
 * rebuilds as user selections.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PishuVsluh.Models;
using PishuVsluh.Services;
using PishuVsluh.Windows;

namespace PishuVsluh.Controls;

public partial class DashboardView : UserControl
{
    readonly AppModel _model;
    readonly MainWindow _window;
    readonly System.Windows.Threading.DispatcherTimer _clock = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Set while InputPicker or ModelMenu is being rebuilt, because assigning ItemsSource or
    /// SelectedIndex raises SelectionChanged; the handlers return early while it is true.
    /// </summary>
    bool _suppressSelectionEvents;
    readonly LicenseStore _license;
    readonly bool _licenseRequired;
    /// <summary>
    /// The public constructor uses the shared license store and always requires a license; the
    /// internal overload lets both be supplied.
    /// </summary>
    public DashboardView(AppModel model, MainWindow window) : this(model, window, LicenseStore.Shared, true) { }
    internal DashboardView(AppModel model, MainWindow window, LicenseStore license, bool licenseRequired)
    {
        _model = model;
        _window = window;
        _license = license;
        _licenseRequired = licenseRequired;
        InitializeComponent();
        DataContext = model;
        _clock.Tick += (_, _) => UpdateClock();
        // Subscriptions live only between Loaded and Unloaded so the model and license store do
        // not keep an unloaded view alive; UpdateAll on load catches changes made while it was
        // detached.
        Loaded += (_, _) =>
        {
            model.PropertyChanged += OnModelChanged;
            _license.PropertyChanged += OnLicenseChanged;
            UpdateAll();
            _clock.Start();
        };
        Unloaded += (_, _) =>
        {
            _clock.Stop();
            model.PropertyChanged -= OnModelChanged;
            _license.PropertyChanged -= OnLicenseChanged;
        };
    }
    void OnLicenseChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // BeginInvoke queues the license refresh without blocking the raising thread.
        if (!CheckAccess()) { Dispatcher.BeginInvoke(() => OnLicenseChanged(sender, e)); return; }
        UpdateFooter();
        UpdatePrimary();
    }
    void OnModelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Invoke blocks the raising thread until the UI thread has handled the change.
        if (!CheckAccess()) { Dispatcher.Invoke(() => OnModelChanged(sender, e)); return; }
        // A level change only moves the meter, so frequent level updates skip the full redraw.
        if (e.PropertyName == nameof(AppModel.AudioLevel)) Meter.Level = _model.AudioLevel;
        else if (e.PropertyName is nameof(AppModel.Phase) or nameof(AppModel.RecordingReady) or nameof(AppModel.InsertionReady) or nameof(AppModel.Installed) or nameof(AppModel.Preparing) or nameof(AppModel.Finishing) or nameof(AppModel.InputName) or nameof(AppModel.Downloading) or nameof(AppModel.AudioInputs) or nameof(AppModel.Microphone) or nameof(AppModel.CanDictate) or nameof(AppModel.LastResult) or nameof(AppModel.LocalError) or nameof(AppModel.AudioLevel) or nameof(AppModel.Progress) or nameof(AppModel.DownloadStage) or nameof(AppModel.ShortcutLabel) or nameof(AppModel.SelectedModel) or nameof(AppModel.InsertionStatus) or nameof(AppModel.Notice) or nameof(AppModel.CanCancelDownload) or nameof(AppModel.AutomaticInputName)) UpdateAll();
    }
    void UpdateAll()
    {
        UpdateInputs();
        UpdatePrimary();
        UpdateStatusRows();
        UpdateResult();
        UpdateFooter();
        UpdateModelMenu();
    }
    void UpdateInputs()
    {
        // Returns if a rebuild is already running, then raises the guard for the rest of the
        // method.
        if (_suppressSelectionEvents) return; _suppressSelectionEvents = true;
        // The first entry has an empty Id and stands for automatic selection, showing the device
        // currently chosen automatically.
        var items = new System.Collections.ObjectModel.ObservableCollection<AudioInputItem> { new() { Id = "", Name = $"Автоматически · {_model.AutomaticInputName}" } };
        foreach (var input in _model.AudioInputs) items.Add(new AudioInputItem { Id = input.Id, Name = input.Name });
        // A saved InputId that no current device matches still gets its own entry, so the picker
        // shows the disconnected choice instead of silently falling back to automatic.
        if (_model.InputId.Length > 0 && !_model.AudioInputs.Any(i => i.Id == _model.InputId)) items.Add(new AudioInputItem { Id = _model.InputId, Name = "Выбранный микрофон отключён" });
        // Defaults to index 0, the automatic entry, when nothing matches; for example, an empty
        // InputId selects index 0.
        var selected = 0; for (var i = 0; i < items.Count; i++) if (items[i].Id == _model.InputId) selected = i;
        InputPicker.ItemsSource = items; InputPicker.SelectedIndex = selected;
        // The device cannot be switched while recording or processing.
        InputPicker.IsEnabled = _model.Phase != DictationPhase.Recording && _model.Phase != DictationPhase.Processing;
        _suppressSelectionEvents = false;
    }
    void UpdatePrimary()
    {
        // The branches follow the same priority as PrimaryAction: stop recording, wait while busy,
        // install the model, grant the microphone, open the license, or start dictating.
        string title; var icon = (Geometry)FindResource("Geo.Waveform"); Brush stroke = Brushes.White;
        if (_model.Phase == DictationPhase.Recording) { title = "Завершить запись"; icon = (Geometry)FindResource("Geo.Stop"); stroke = Brushes.White; }
        else if (_model.Phase == DictationPhase.Processing || _model.Downloading || _model.Preparing) { title = "Подождите…"; icon = (Geometry)FindResource("Geo.Hourglass"); }
        else if (!_model.Installed) title = "Установить модель";
        else if (!_model.Microphone) { title = "Разрешить микрофон"; stroke = (Brush)FindResource("Brush.Ochre"); }
        else if (!_license.MayDictate) title = "Открыть лицензию";
        else { title = "Начать диктовку"; stroke = (Brush)FindResource("Brush.Ochre"); }
        PrimaryTitle.Text = title; PrimaryIcon.Data = icon; PrimaryIcon.Stroke = PrimaryIcon.Fill = stroke;
        // While recording the button stays enabled so it can stop; otherwise it is disabled during
        // processing, downloading or preparing.
        PrimaryButton.IsEnabled = _model.Phase == DictationPhase.Recording || (_model.Phase != DictationPhase.Processing && !_model.Downloading && !_model.Preparing);
    }
    void UpdateStatusRows()
    {
        var recording = _model.Phase == DictationPhase.Recording;
        RecordingRow.Visibility = recording ? Visibility.Visible : Visibility.Collapsed;
        DownloadRow.Visibility = (!_model.Installed || _model.Downloading || _model.Preparing) && _model.LocalSelected || _model.Downloading ? Visibility.Visible : Visibility.Collapsed;
        MicrophoneRow.Visibility = !recording && !_model.Downloading && !_model.Preparing && !_model.Microphone ? Visibility.Visible : Visibility.Collapsed;
        HotkeyRow.Visibility = !recording && !_model.Downloading && !_model.Preparing && _model.Microphone && _model.InsertionReady ? Visibility.Visible : Visibility.Collapsed;
        var downloadVisible = _model.Downloading || _model.Preparing || !_model.Installed;
        // This assignment decides the row: it is shown only when a local model is selected and it
        // is missing, downloading or being prepared.
        DownloadRow.Visibility = downloadVisible && _model.LocalSelected ? Visibility.Visible : Visibility.Collapsed;
        CancelDownload.Visibility = _model.CanCancelDownload ? Visibility.Visible : Visibility.Collapsed;
        // During preparation the progress bar is swapped for a spinner, because the preparation
        // step reports no progress value.
        DownloadProgress.Visibility = _model.Preparing ? Visibility.Collapsed : Visibility.Visible;
        PrepareSpinner.Visibility = _model.Preparing ? Visibility.Visible : Visibility.Collapsed;
        DownloadProgress.Value = _model.Progress;
        DownloadStage.Text = (_model.Downloading || _model.Preparing) ? _model.DownloadStage : "";
        StatusText.Text = StatusTextValue();
        var ready = _model.Installed && _model.Microphone;
        // The dot is ochre while recording, green once a model is installed and the microphone is
        // allowed, and grey otherwise.
        StatusDot.Fill = (Brush)FindResource(_model.Phase == DictationPhase.Recording ? "Brush.Ochre" : ready ? "Brush.Green" : "Brush.Secondary");
    }
    /// <summary>
    /// Finishing outranks downloading, which outranks preparing; only when none of these apply does
    /// the phase pick the text.
    /// </summary>
    string StatusTextValue() => _model.Finishing ? "Отменяем…" : _model.Downloading ? "Загрузка модели" : _model.Preparing ? "Подготовка модели" : _model.Phase switch
    {
        DictationPhase.Recording => _model.RecordingReady ? "Запись" : "Подключаем микрофон…",
        DictationPhase.Processing => "Распознаём…",
        DictationPhase.Result => "Результат готов",
        _ => !_model.Installed ? "Нужна модель" : _model.Microphone ? "Готово" : "Нужен микрофон"
    };
    void UpdateClock()
    {
        // For example, 125 seconds shows as 02:05; minutes are not capped, so 3700 seconds shows
        // as 61:40. The meter is also refreshed on every tick.
        if (_model.Phase == DictationPhase.Recording) { var seconds = _model.RecordingElapsedSeconds; RecordingTimer.Text = $"{seconds / 60:00}:{seconds % 60:00}"; Meter.Level = _model.AudioLevel; return; }
        // Redrawing the footer every second keeps the remaining trial time current.
        if (_licenseRequired && !_license.Active) UpdateFooter();
    }
    void UpdateResult()
    {
        var empty = _model.LastResult.Length == 0;
        LastResult.Text = empty ? "Здесь появится распознанный текст" : _model.LastResult;
        LastResult.Foreground = (Brush)FindResource(empty ? "Brush.Secondary" : "Brush.Ink");
        CopyButton.IsEnabled = !empty;
        InsertionStatus.Text = _model.InsertionStatus;
        InsertionStatus.Visibility = _model.InsertionStatus.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        LocalError.Text = _model.LocalError;
        LocalError.Visibility = _model.LocalError.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        // The shortcut label is split on " + " into one badge per key, so "Ctrl + Shift + Space"
        // gives three badges.
        ShortcutBadges.ItemsSource = new System.Collections.ObjectModel.ObservableCollection<string>(_model.ShortcutLabel.Split([" + "], StringSplitOptions.RemoveEmptyEntries));
    }
    void UpdateFooter()
    {
        var unlicensed = _licenseRequired && !_license.Active;
        TrialFooter.Visibility = unlicensed ? Visibility.Visible : Visibility.Collapsed;
        ReadyFooter.Visibility = unlicensed ? Visibility.Collapsed : Visibility.Visible;
        // Without a license requirement the footer always shows the on-device text.
        ReadyFooterText.Text = _licenseRequired && _license.Active ? "Лицензия активна · Локальная диктовка" : "Распознавание на этом компьютере";
        if (unlicensed)
        {
            var text = _license.TrialSummary;
            // The pattern matches the first "hours and minutes" amount in the summary, so that
            // amount can be highlighted.
            var match = System.Text.RegularExpressions.Regex.Match(text, "\\d+ ч \\d+ мин");
            var block = new TextBlock();
            if (match.Success)
            {
                var start = match.Index;
                // The three runs hold the text before the match, the highlighted amount, and the
                // rest; either outer run may be empty.
                block.Inlines.Add(new System.Windows.Documents.Run(text[..start]));
                block.Inlines.Add(new System.Windows.Documents.Run(match.Value) { Foreground = (Brush)FindResource("Brush.Trial.Remaining"), FontWeight = FontWeights.Bold });
                block.Inlines.Add(new System.Windows.Documents.Run(text[(start + match.Length)..]));
            }
            else block.Inlines.Add(text);
            block.TextWrapping = TextWrapping.Wrap; block.MaxWidth = 380; block.FontSize = 15; block.FontWeight = FontWeights.Medium; block.Foreground = (Brush)FindResource("Brush.Ink");
            // The tooltip shows the full summary when the wrapped text is cut off by MaxWidth.
            TrialFooter.Content = block; TrialFooter.ToolTip = text;
        }
    }
    void UpdateModelMenu()
    {
        if (_suppressSelectionEvents) return; _suppressSelectionEvents = true;
        var items = new System.Collections.ObjectModel.ObservableCollection<ModelItem>(); foreach (var choice in LocalModelChoiceExtensions.AllCases()) items.Add(new ModelItem { Choice = choice, Name = choice.ShortTitle() });
        // FindIndex returns -1 when the selected model is not listed, which leaves the menu with
        // no selection.
        ModelMenu.ItemsSource = items; ModelMenu.SelectedIndex = items.ToList().FindIndex(i => i.Choice == _model.SelectedModel);
        _suppressSelectionEvents = false;
    }
    void PrimaryAction(object? sender, RoutedEventArgs e)
    {
        if (_model.Phase == DictationPhase.Recording) { _model.StopDictation(); return; }
        if (!_model.Installed) { _window.OpenSettings("Модели"); return; }
        // Opens the permissions tab and also asks the model to request microphone access.
        if (!_model.Microphone) { _window.OpenSettings("Разрешения"); _model.RequestMicrophone(); return; }
        if (!_license.MayDictate) { _window.OpenSettings("Лицензия"); return; }
        _model.StartDictation();
    }
    void CancelDictation(object? sender, RoutedEventArgs e) => _model.CancelDictation();
    void CancelDownloadClick(object? sender, RoutedEventArgs e) => _model.CancelDownload();
    void OpenMicrophonePermission(object? sender, RoutedEventArgs e) { _model.SettingsTab = "Разрешения"; _window.OpenSettings(); }
    void CopyResult(object? sender, RoutedEventArgs e) => _model.CopyResult();
    void OpenLicense(object? sender, RoutedEventArgs e) { _model.SettingsTab = "Лицензия"; _window.OpenSettings(); }
    void ShowSetupHelp(object? sender, RoutedEventArgs e) => new SetupGuideWindow(_model, _window) { Owner = _window }.ShowDialog();
    void EditShortcut(object? sender, RoutedEventArgs e)
    {
        // Any running dictation is cancelled before the modal shortcut editor opens.
        _model.CancelDictation(); new ShortcutEditorWindow(_model, (App)System.Windows.Application.Current) { Owner = _window }.ShowDialog();
    }
    /// <summary>
    /// Ignores programmatic rebuilds and re-selection of the input that is already active.
    /// </summary>
    void OnInputSelected(object sender, SelectionChangedEventArgs e) { if (_suppressSelectionEvents || InputPicker.SelectedItem is not AudioInputItem item || item.Id == _model.InputId) { return; } _model.SelectInput(item.Id); }
    void OnModelMenuSelected(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressSelectionEvents || ModelMenu.SelectedItem is not ModelItem item) return;
        // When the choice is unchanged or the model cannot be changed right now, the menu is
        // rebuilt so it shows the model's actual selection again.
        if (item.Choice != _model.SelectedModel && _model.CanChangeModel) _model.SelectModel(item.Choice);
        else UpdateModelMenu();
    }
}
