using System.Windows;
using System.Windows.Controls;
using PishuVsluh.Models;

namespace PishuVsluh.Controls;

public partial class ModeChoiceView : UserControl
{
    private readonly AppModel _model;

    public ModeChoiceView(AppModel model)
    {
        _model = model;
        InitializeComponent();
    }

    /// <summary>MainWindow watches LocalSelected: it swaps in the dashboard and opens the setup guide.</summary>
    private void ChooseLocal(object sender, RoutedEventArgs e) => _model.LocalSelected = true;
}
