using System.Windows;

namespace BelbeTo.UI.WPF.Views;

public partial class LocalApiServerWindow : Window
{
    /// <summary>
    /// Window with an empty grid; it has no server logic of its own.
    /// </summary>
    public LocalApiServerWindow()
    {
        InitializeComponent();
    }
}
