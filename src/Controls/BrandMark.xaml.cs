using System.Windows.Controls;

namespace PishuVsluh.Controls;

public partial class BrandMark : UserControl
{
    /// <summary>
    /// All content is declared in markup. The code only loads it.
    /// </summary>
    public BrandMark() => InitializeComponent();
}
