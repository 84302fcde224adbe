using System.Windows;

namespace BelbeTo.UI.WPF.Views;

public partial class LocalApiServerWindow : Window
{
    /// <summary>
    /// View only: the LocalApiServerViewModel set as DataContext holds the server logic.
    /// </summary>
    public LocalApiServerWindow()
    {
        InitializeComponent();
    }
}
