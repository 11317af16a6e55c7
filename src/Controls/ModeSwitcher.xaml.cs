/*
 * Keeps two toggle buttons in step with the model's LocalSelected flag, and sets the flag when
 * either button is clicked. The model is read from DataContext on Loaded rather than in the
 * constructor. The subscription is dropped on Unloaded so the model no longer calls into this
 * control.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using PishuVsluh.Models;

namespace PishuVsluh.Controls;

/// <summary>
/// The header's mode switch. MainWindow hands the model in as the DataContext.
/// </summary>
public partial class ModeSwitcher : UserControl
{
    private AppModel? _model;

    public ModeSwitcher()
    {
        InitializeComponent();
        Loaded += (_, _) =>
        {
            _model = DataContext as AppModel;
            if (_model is not null) _model.PropertyChanged += OnModelChanged;
            Update();
        };
        Unloaded += (_, _) => { if (_model is not null) _model.PropertyChanged -= OnModelChanged; };
    }

    private void OnModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(AppModel.LocalSelected)) return;
        // A change reported off the UI thread is queued to the dispatcher, because the buttons may
        // only be touched there.
        if (!CheckAccess()) { Dispatcher.BeginInvoke(Update); return; }
        Update();
    }

    private void Update()
    {
        LocalButton.IsChecked = _model?.LocalSelected == true;
        ChoiceButton.IsChecked = LocalButton.IsChecked == false;
    }

    private void ShowChoice(object sender, RoutedEventArgs e) { if (_model is not null) _model.LocalSelected = false; }
    private void ChooseLocal(object sender, RoutedEventArgs e) { if (_model is not null) _model.LocalSelected = true; }
}
