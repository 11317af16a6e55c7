// SKELETON (issue 7 replaces this file with XAML views)
using System.Windows;
using System.Windows.Controls;
using PishuVsluh.Models;
using PishuVsluh.Services;

namespace PishuVsluh.Controls;

public static class AppIcon { public const string Settings = "\uE713"; }
public class ModeChoiceView : UserControl { public ModeChoiceView(AppModel model) => throw new NotImplementedException(); }
public class ModeSwitcher : UserControl { }
public class SetupGuideCard : UserControl { public SetupGuideCard(AppModel model) => throw new NotImplementedException(); }
public class UpdateDialog : Window { public UpdateDialog(PublicRelease release, App app) => throw new NotImplementedException(); }
public class ConfirmationDialog : Window { public ConfirmationDialog(string title, string message, string buttonText) => throw new NotImplementedException(); }
