using System.ComponentModel;
using PishuVsluh.Models;
using PishuVsluh.Windows;

namespace PishuVsluh.Services;

/// <summary>
/// The tray icon: the way back to a hidden main window and the only way to quit, since closing the
/// window only hides it.
/// </summary>
public sealed class TrayIconService : IDisposable
{
    private readonly AppModel _model;
    private readonly App _app;
    private System.Windows.Forms.NotifyIcon? _icon;

    public TrayIconService(AppModel model, App app)
    {
        _model = model;
        _app = app;
    }

    /// <summary>
    /// App calls this once the main window's handle exists, also on an autostart launch where the
    /// window stays hidden. NotifyIcon keeps its own message window, so the handle itself is not needed.
    /// </summary>
    public void Attach(nint mainWindowHandle)
    {
        var menu = new System.Windows.Forms.ContextMenuStrip();
        menu.Items.Add("Открыть", null, (_, _) => _app.ShowMainWindow());
        menu.Items.Add("Настройки", null, (_, _) => _app.OpenSettings("Модели"));
        menu.Items.Add("Проверить обновления", null, async (_, _) => await AppUpdates.Check(showDialog: true));
        menu.Items.Add("Выход", null, (_, _) => Exit());
        _icon = new System.Windows.Forms.NotifyIcon { Icon = System.Drawing.SystemIcons.Application, ContextMenuStrip = menu, Visible = true };
        _icon.DoubleClick += (_, _) => _app.ShowMainWindow();
        _model.PropertyChanged += OnModelChanged;
        UpdateText();
    }

    private void Exit()
    {
        // ReallyClose lets the main window close instead of hiding itself.
        (_app.MainWindow as MainWindow)?.ReallyClose();
        _app.Shutdown();
    }

    private void OnModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        // The model may report from a worker thread; the icon belongs to the UI thread.
        if (e.PropertyName == nameof(AppModel.Phase)) _app.Dispatcher.BeginInvoke(UpdateText);
    }

    private void UpdateText()
    {
        if (_icon is null) return;
        _icon.Text = _model.Phase switch
        {
            DictationPhase.Recording => "Пишу вслух · запись",
            DictationPhase.Processing => "Пишу вслух · распознаём…",
            DictationPhase.Result => "Пишу вслух · текст готов",
            _ => "Пишу вслух",
        };
    }

    public void Dispose()
    {
        _model.PropertyChanged -= OnModelChanged;
        if (_icon is null) return;
        _icon.Visible = false;
        _icon.ContextMenuStrip?.Dispose();
        _icon.Dispose();
    }
}
