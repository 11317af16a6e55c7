/*
 * Shows an available release and, on request, downloads its installer, starts it through the shell
 * and shuts the application down. The button is disabled while the fetch runs. On failure the
 * button comes back with a message chosen by exception type. Closing the dialog cancels the token,
 * which ends a download the user walked away from.
 */
using System.Diagnostics;
using System.Windows;
using PishuVsluh.Services;

namespace PishuVsluh.Controls;

public partial class UpdateDialog : Window
{
    private readonly PublicRelease _release;
    private readonly App _app;
    // Closing the dialog abandons the download, so a late finish never starts the installer.
    private readonly CancellationTokenSource _cancel = new();

    public UpdateDialog(PublicRelease release, App app)
    {
        _release = release;
        _app = app;
        InitializeComponent();
        VersionText.Text = $"Доступна версия {release.Version}";
        StatusText.Text = $"Сейчас установлена версия {AppUpdates.InstalledVersion}. Программа закроется, чтобы установщик мог её обновить.";
        Closed += (_, _) => _cancel.Cancel();
    }

    private async void Install(object sender, RoutedEventArgs e)
    {
        InstallButton.IsEnabled = false;
        StatusText.Text = "Загружаем обновление…";
        try
        {
            using var http = UpdateDownload.CreateClient();
            var path = await UpdateDownload.Fetch(_release, http, _cancel.Token);
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            // The program exits so the installer can replace its files.
            _app.Shutdown();
        }
        catch (Exception error)
        {
            // After the dialog has closed, the cancellation arrives here as an exception, and the
            // closed window's controls are left alone.
            if (_cancel.IsCancellationRequested) return;
            AppLog.Error("update-install", error);
            // InvalidOperationException gets the failed-check text and Win32Exception gets the
            // installer-start text. Anything else, network errors included, gets the connection
            // text.
            StatusText.Text = error switch
            {
                InvalidOperationException => "Загруженное обновление не прошло проверку. Попробуйте позже.",
                System.ComponentModel.Win32Exception => "Не удалось запустить установщик.",
                _ => "Не удалось загрузить обновление. Проверьте подключение к интернету и попробуйте ещё раз.",
            };
            InstallButton.IsEnabled = true;
        }
    }
}
