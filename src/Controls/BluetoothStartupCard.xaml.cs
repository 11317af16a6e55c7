using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PishuVsluh.Models;
using PishuVsluh.Services;

namespace PishuVsluh.Controls;

public partial class BluetoothStartupCard : UserControl
{
    private AppModel? _model;
    private bool _busy;
    public BluetoothStartupCard()
    {
        InitializeComponent();
        // Subscribing on Loaded and unsubscribing on Unloaded stops the model from holding the
        // card while it is off screen. Attach must run before Loaded.
        Loaded += (_, _) =>
        {
            if (_model is not null) _model.PropertyChanged += ModelChanged;
            Refresh();
        };
        Unloaded += (_, _) => { if (_model is not null) _model.PropertyChanged -= ModelChanged; };
    }

    public void Attach(AppModel model) => _model = model;

    private void ModelChanged(object? sender, PropertyChangedEventArgs args)
    {
        if (args.PropertyName is nameof(AppModel.InputName) or nameof(AppModel.InputIsBluetooth)
            or nameof(AppModel.Phase) or nameof(AppModel.AudioMaintenance))
            Refresh();
    }

    /// <summary>
    /// A non-empty explicit input id wins. Otherwise the automatic one is used, then "".
    /// </summary>
    private string DeviceId => _model?.InputId?.Length > 0 ? _model.InputId! : _model?.AutomaticInputId ?? "";

    private void Refresh()
    {
        // PropertyChanged can arrive on another thread, so the work is re-posted to the UI thread.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(Refresh);
            return;
        }
        var state = BluetoothStartupService.State();
        bool inputIsBluetooth = _model?.InputIsBluetooth == true;
        bool available = !_busy && _model is not null && !_model.AudioMaintenance &&
                         _model.Phase is DictationPhase.Idle or DictationPhase.Result;
        DeviceLabel.Text = "Подключите Bluetooth-наушники и выберите их микрофон выше.";
        DeviceLabel.Visibility = inputIsBluetooth || state.Enabled ? Visibility.Collapsed : Visibility.Visible;
        StateLabel.Text = state.Message;
        EnableButton.Visibility = state.Enabled || state.Pending ? Visibility.Collapsed : Visibility.Visible;
        RestoreButton.Visibility = state.Enabled ? Visibility.Visible : Visibility.Collapsed;
        RestoreButton.Content = state.Pending ? "Выключить" : "Восстановить";
        EnableButton.IsEnabled = available && inputIsBluetooth && !state.Enabled && !state.Pending;
        RestoreButton.IsEnabled = available && state.Enabled;
    }

    private async Task Run(Func<Task<string>> operation)
    {
        // _busy and AudioMaintenance block a second run, and a run during recording or
        // transcription.
        if (_busy || _model is not {} model || model.AudioMaintenance ||
            model.Phase is DictationPhase.Recording or DictationPhase.Processing) return;
        _busy = true;
        model.AudioMaintenance = true;
        Refresh();
        ResultLabel.Visibility = Visibility.Visible;
        ResultLabel.Foreground = (Brush)FindResource("Brush.Ink");
        try { ResultLabel.Text = await operation(); }
        catch (Exception exception)
        {
            ResultLabel.Foreground = (Brush)FindResource("Brush.Red");
            ResultLabel.Text = AudioInputs.ErrorMessage(exception);
            AppLog.Error("bluetooth-startup", exception);
        }
        finally
        {
            // The operation may change devices, so the flags are always cleared and the inputs
            // re-read.
            _busy = false;
            model.AudioMaintenance = false;
            model.RefreshInputs();
            Refresh();
        }
    }

    private async void EnableClick(object sender, RoutedEventArgs args)
    {
        // The id is captured before the await, so a change of input while the operation runs does
        // not affect it.
        string deviceId = DeviceId;
        await Run(() => BluetoothStartupService.Enable(deviceId, message => ResultLabel.Text = message));
    }

    private async void RestoreClick(object sender, RoutedEventArgs args)
        => await Run(async () =>
        {
            ResultLabel.Text = "Подтвердите отключение в окне Windows…";
            return await BluetoothStartupService.Restore();
        });
}
