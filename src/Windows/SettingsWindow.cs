// SKELETON (issue 7 replaces this file)
using System.Windows;
using PishuVsluh.Models;

namespace PishuVsluh.Windows;

public class SettingsWindow : Window
{
    public SettingsWindow(AppModel model, App app) => throw new NotImplementedException();
    public void SelectTab(string tab) => throw new NotImplementedException();
}
