using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using PishuVsluh.Models;
using PishuVsluh.Windows;

namespace PishuVsluh.Controls;

/// <summary>
/// The three steps SetupGuideWindow's «Готово» waits for, each with its state and the action that
/// fixes it.
/// </summary>
public partial class SetupGuideCard : UserControl
{
    private readonly AppModel _model;

    public SetupGuideCard(AppModel model)
    {
        _model = model;
        InitializeComponent();
        Loaded += (_, _) => { model.PropertyChanged += OnModelChanged; MainWindow.BecomingActive += OnBecomingActive; Update(); };
        Unloaded += (_, _) => { model.PropertyChanged -= OnModelChanged; MainWindow.BecomingActive -= OnBecomingActive; };
    }

    /// <summary>Back from Windows' privacy settings, where «Разрешить» sent the user: the access may be granted now.</summary>
    private void OnBecomingActive() => _model.RefreshPermissions();

    private void OnModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        // The model may report from a worker thread; controls are touched on the UI thread only.
        if (!CheckAccess()) { Dispatcher.BeginInvoke(() => OnModelChanged(sender, e)); return; }
        if (e.PropertyName is nameof(AppModel.Installed) or nameof(AppModel.Downloading) or nameof(AppModel.Preparing)
            or nameof(AppModel.Progress) or nameof(AppModel.DownloadStage) or nameof(AppModel.Microphone)
            or nameof(AppModel.InsertionReady) or nameof(AppModel.InsertionStatus)) Update();
    }

    private void Update()
    {
        var busy = _model.Downloading || _model.Preparing;
        ModelState.Text = _model.Downloading ? _model.DownloadStage : _model.Preparing ? "Подготовка модели…" : _model.Installed ? "Модель установлена" : "Модель ещё не загружена";
        Tint(ModelState, _model.Installed && !busy);
        ModelProgress.Visibility = Vis(busy);
        ModelProgress.IsIndeterminate = _model.Preparing;
        ModelProgress.Value = _model.Progress;
        ModelButton.Visibility = Vis(!_model.Installed && !busy);

        MicrophoneState.Text = _model.Microphone ? "Доступ к микрофону есть" : "Нет доступа к микрофону";
        Tint(MicrophoneState, _model.Microphone);
        MicrophoneButton.Visibility = Vis(!_model.Microphone);

        InsertionState.Text = _model.InsertionReady ? "Текст будет вставляться в окно с курсором"
            : _model.InsertionStatus.Length > 0 ? _model.InsertionStatus : "Вставка текста пока недоступна";
        Tint(InsertionState, _model.InsertionReady);
        InsertionButton.Visibility = Vis(!_model.InsertionReady);
    }

    /// <summary>A resource reference, so the state colour follows a theme switch.</summary>
    private static void Tint(TextBlock text, bool done) => text.SetResourceReference(TextBlock.ForegroundProperty, done ? "Brush.Green" : "Brush.Red");
    private static Visibility Vis(bool visible) => visible ? Visibility.Visible : Visibility.Collapsed;

    private void InstallModel(object sender, RoutedEventArgs e) => _model.StartDownload();
    private void AllowMicrophone(object sender, RoutedEventArgs e) => _model.RequestMicrophone();
    private void CheckAgain(object sender, RoutedEventArgs e) => _model.RefreshPermissions();
}
