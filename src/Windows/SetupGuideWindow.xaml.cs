/*
 * Shows the setup guide card for the model in a window. The window's single button reads "done"
 * once installation, microphone and insertion are all ready. It reads "later" otherwise, and every
 * model change re-checks this.
 */
using System;
using System.Windows;
using PishuVsluh.Controls;
using PishuVsluh.Models;
namespace PishuVsluh.Windows;

public partial class SetupGuideWindow : Window
{
    private readonly AppModel _model;

    public SetupGuideWindow(AppModel model, MainWindow window)
    {
        _model = model;
        InitializeComponent();
        // Keeps the window 32 px shorter than the work area but never under 240 px; a 1040 px work
        // area gives 1008.
        MaxHeight = Math.Max(240, SystemParameters.WorkArea.Height - 32);
        GuideHost.Content = new SetupGuideCard(model);
        model.PropertyChanged += OnModelChanged;
        // Unsubscribing on close stops the model from keeping a closed window alive and updating
        // it.
        Closed += (_, _) => model.PropertyChanged -= OnModelChanged;
        UpdateDone();
    }

    private void OnModelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) => UpdateDone();
    private void UpdateDone() => DoneButton.Content = _model.Installed && _model.Microphone && _model.InsertionReady ? "Готово" : "Позже";
    private void Close(object sender, RoutedEventArgs e) => Close();
}
