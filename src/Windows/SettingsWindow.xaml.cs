/*
 * Builds the settings window from an AppModel and the shared LicenseStore, and keeps the two in
 * step in both directions. The constructor fills every control once and then subscribes to both
 * stores and to MainWindow.BecomingActive. Each property change redraws only its group (models,
 * permissions, licence or control), and is first moved onto the UI thread when it arrives
 * elsewhere. Picker handlers write the user's choice back to the model, but they stay silent while
 * an Update method sets a selection itself, which the _updating flag marks. Closing the window
 * removes all three subscriptions.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using PishuVsluh.Controls;
using PishuVsluh.Models;
using PishuVsluh.Services;

namespace PishuVsluh.Windows;

/// <summary>
/// The settings window with the tabs «Модели», «Разрешения», «Лицензия» and «Управление».
/// </summary>
public partial class SettingsWindow : Window
{
    private readonly AppModel _model;
    private readonly App _app;
    private readonly LicenseStore _license = LicenseStore.Shared;
    /// <summary>
    /// One item per case, in AllCases order. UpdateModels maps the model's choice to a list index
    /// with FindIndex, so a choice not in the list gives -1 and clears the selection.
    /// </summary>
    private readonly List<ModelItem> _models = LocalModelChoiceExtensions.AllCases().Select(choice => new ModelItem { Choice = choice, Name = choice.ShortTitle() }).ToList();
    // Set while the code itself moves a selection, so the handlers don't take it for the user's choice.
    private bool _updating;

    public SettingsWindow(AppModel model, App app)
    {
        _model = model;
        _app = app;
        // InitializeComponent comes first because it creates the named controls that the next
        // lines fill.
        InitializeComponent();
        ModelList.ItemsSource = _models;
        LanguagePicker.ItemsSource = new[] { "Русский", "English", "Автоматически" };
        AppearancePicker.ItemsSource = new[] { "Светлая", "Тёмная" };
        // The card reads the model given by Attach when it loads.
        BluetoothCard.Attach(model);
        // These run before the subscriptions below, so the window shows the current state even if
        // no change is ever reported.
        UpdateModels();
        UpdatePermissions();
        UpdateLicense();
        UpdateControl();
        // The box is read from AutostartService, not from the settings file, so it shows what is
        // actually enabled.
        AutostartBox.IsChecked = AutostartService.IsEnabled;
        model.PropertyChanged += OnModelChanged;
        _license.PropertyChanged += OnLicenseChanged;
        MainWindow.BecomingActive += OnBecomingActive;
        // The model, the licence store and the static event outlive this window.
        Closed += (_, _) =>
        {
            // Without these removals the long-lived sources would keep the closed window reachable
            // and go on updating its controls.
            model.PropertyChanged -= OnModelChanged;
            _license.PropertyChanged -= OnLicenseChanged;
            MainWindow.BecomingActive -= OnBecomingActive;
        };
    }

    public void SelectTab(string tab)
    {
        // The header is matched exactly, so a name that matches no tab leaves the current tab
        // selected.
        foreach (TabItem item in Tabs.Items)
            if ((string)item.Header == tab) item.IsSelected = true;
    }

    /// <summary>Back from Windows' privacy settings, where «Разрешить» sent the user: the access may be granted now.</summary>
    private void OnBecomingActive() => _model.RefreshPermissions();

    private void OnModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        // The model may report from a worker thread; controls are touched on the UI thread only.
        if (!CheckAccess()) { Dispatcher.BeginInvoke(() => OnModelChanged(sender, e)); return; }
        switch (e.PropertyName)
        {
            // Language belongs to this group because LanguagePicker is set in UpdateModels.
            // Properties that appear in no case are ignored.
            case nameof(AppModel.SelectedModel) or nameof(AppModel.CanChangeModel) or nameof(AppModel.Installed) or nameof(AppModel.Downloading)
                or nameof(AppModel.Preparing) or nameof(AppModel.Progress) or nameof(AppModel.DownloadStage) or nameof(AppModel.CanCancelDownload)
                or nameof(AppModel.Language):
                UpdateModels(); break;
            case nameof(AppModel.Microphone) or nameof(AppModel.InsertionReady) or nameof(AppModel.InsertionStatus):
                UpdatePermissions(); break;
            case nameof(AppModel.ShortcutLabel) or nameof(AppModel.AudioInputs) or nameof(AppModel.InputId) or nameof(AppModel.AutomaticInputName)
                or nameof(AppModel.Phase) or nameof(AppModel.Appearance):
                UpdateControl(); break;
        }
    }

    private void OnLicenseChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (!CheckAccess()) { Dispatcher.BeginInvoke(() => OnLicenseChanged(sender, e)); return; }
        UpdateLicense();
    }

    private void UpdateModels()
    {
        _updating = true;
        // _updating is set only around these selection writes, because they raise SelectionChanged
        // and OnModelSelected or OnLanguageSelected would otherwise treat them as the user's
        // choice.
        ModelList.SelectedIndex = _models.FindIndex(item => item.Choice == _model.SelectedModel);
        ModelList.IsEnabled = _model.CanChangeModel;
        LanguagePicker.SelectedItem = _model.Language;
        _updating = false;
        var busy = _model.Downloading || _model.Preparing;
        // Downloading wins over Preparing, and Preparing over Installed. For example, with
        // Downloading and Installed both true the text reads «Загрузка модели».
        ModelState.Text = _model.Downloading ? "Загрузка модели" : _model.Preparing ? "Подготовка модели" : _model.Installed ? "Модель установлена" : "Модель не установлена";
        // The button and the progress row never show together: the button needs an uninstalled
        // model with nothing under way, and the row needs a download or preparation in progress.
        DownloadButton.Visibility = Vis(!_model.Installed && !busy);
        DownloadRow.Visibility = Vis(busy);
        // Preparation reports no percentage.
        DownloadProgress.IsIndeterminate = _model.Preparing;
        DownloadProgress.Value = _model.Progress;
        DownloadStage.Text = _model.DownloadStage;
        CancelDownloadButton.Visibility = Vis(_model.CanCancelDownload);
    }

    private void UpdatePermissions()
    {
        MicrophoneState.Text = _model.Microphone ? "Доступ к микрофону есть" : "Нет доступа к микрофону";
        // SetResourceReference looks the brush up dynamically, so the colour follows when the
        // theme dictionaries are swapped.
        MicrophoneState.SetResourceReference(TextBlock.ForegroundProperty, _model.Microphone ? "Brush.Green" : "Brush.Red");
        MicrophoneButton.Visibility = Vis(!_model.Microphone);
        InsertionState.Text = _model.InsertionReady ? "Текст вставляется в окно с курсором" : "Вставка текста пока недоступна";
        InsertionState.SetResourceReference(TextBlock.ForegroundProperty, _model.InsertionReady ? "Brush.Green" : "Brush.Red");
        InsertionStatus.Text = _model.InsertionStatus;
        // An empty status string collapses the line.
        InsertionStatus.Visibility = Vis(_model.InsertionStatus.Length > 0);
    }

    private void UpdateLicense()
    {
        TrialSummary.Text = _license.TrialSummary;
        // An active licence turns the summary green and hides the activation box, which leaves no
        // way to enter a key.
        TrialSummary.SetResourceReference(TextBlock.ForegroundProperty, _license.Active ? "Brush.Green" : "AppText");
        ActivationBox.Visibility = Vis(!_license.Active);
        LicenseMessage.Text = _license.Message;
    }

    private void UpdateControl()
    {
        ShortcutLabel.Text = _model.ShortcutLabel;
        // The flag also covers the ItemsSource replacement below, since swapping the items changes
        // the selection and raises SelectionChanged.
        _updating = true;
        // As on the dashboard: «Автоматически» first, and a chosen device that is gone stays listed.
        var items = new List<AudioInputItem> { new() { Id = "", Name = $"Автоматически · {_model.AutomaticInputName}" } };
        items.AddRange(_model.AudioInputs.Select(input => new AudioInputItem { Id = input.Id, Name = input.Name }));
        // When the saved device is absent, a placeholder with its Id is added so the selection
        // stays on the user's device and nothing is chosen in its place.
        if (_model.InputId.Length > 0 && !_model.AudioInputs.Any(input => input.Id == _model.InputId))
            items.Add(new AudioInputItem { Id = _model.InputId, Name = "Выбранный микрофон отключён" });
        InputPicker.ItemsSource = items;
        // If no item matches, FindIndex gives -1 and Math.Max turns it into 0, the automatic
        // entry.
        InputPicker.SelectedIndex = Math.Max(0, items.FindIndex(item => item.Id == _model.InputId));
        // The input cannot change while a dictation records or is being recognised.
        InputPicker.IsEnabled = _model.Phase is not (DictationPhase.Recording or DictationPhase.Processing);
        AppearancePicker.SelectedItem = _model.Appearance;
        _updating = false;
    }

    /// <summary>
    /// Collapsed rather than Hidden, so a hidden control takes no room in the layout.
    /// </summary>
    private static Visibility Vis(bool visible) => visible ? Visibility.Visible : Visibility.Collapsed;

    private void OnModelSelected(object sender, SelectionChangedEventArgs e)
    {
        if (_updating || ModelList.SelectedItem is not ModelItem item) return;
        // A change that is not allowed now puts the selection back on the current model.
        if (item.Choice != _model.SelectedModel && _model.CanChangeModel) _model.SelectModel(item.Choice);
        else UpdateModels();
    }

    private void OnLanguageSelected(object sender, SelectionChangedEventArgs e)
    {
        if (!_updating && LanguagePicker.SelectedItem is string language) _model.Language = language;
    }

    private void OnInputSelected(object sender, SelectionChangedEventArgs e)
    {
        // Skipping the current Id stops a rebuilt list, or a repeated pick, from calling
        // SelectInput again.
        if (_updating || InputPicker.SelectedItem is not AudioInputItem item || item.Id == _model.InputId) return;
        _model.SelectInput(item.Id);
    }

    /// <summary>App watches Appearance and swaps the theme.</summary>
    private void OnAppearanceSelected(object sender, SelectionChangedEventArgs e)
    {
        if (!_updating && AppearancePicker.SelectedItem is string appearance) _model.Appearance = appearance;
    }

    private void StartDownload(object sender, RoutedEventArgs e) => _model.StartDownload();
    private void CancelDownload(object sender, RoutedEventArgs e) => _model.CancelDownload();
    private void RequestMicrophone(object sender, RoutedEventArgs e) => _model.RequestMicrophone();

    private async void ActivateLicense(object sender, RoutedEventArgs e)
    {
        // The button stays disabled until Activate finishes, so a second click cannot start a
        // parallel activation; finally re-enables it even when Activate throws.
        ActivateButton.IsEnabled = false;
        try { await _license.Activate(LicenseKey.Text); }
        finally { ActivateButton.IsEnabled = true; }
    }

    private void EditShortcut(object sender, RoutedEventArgs e)
    {
        // As on the dashboard: a running dictation is cancelled before the modal editor opens.
        _model.CancelDictation();
        // ShowDialog blocks until the editor closes, and Owner keeps the editor above this window.
        new ShortcutEditorWindow(_model, _app) { Owner = this }.ShowDialog();
    }

    /// <summary>The box shows what the registry holds afterwards, also when writing failed.</summary>
    private void ToggleAutostart(object sender, RoutedEventArgs e)
    {
        AutostartService.SetEnabled(AutostartBox.IsChecked == true);
        // The box is read back after the write instead of trusting the click.
        AutostartBox.IsChecked = AutostartService.IsEnabled;
    }

    private async void CheckUpdates(object sender, RoutedEventArgs e)
    {
        // Disabled for the whole check, so clicking again cannot start a second check while one
        // runs.
        UpdatesButton.IsEnabled = false;
        try { await AppUpdates.Check(showDialog: true); }
        finally { UpdatesButton.IsEnabled = true; }
    }
}
