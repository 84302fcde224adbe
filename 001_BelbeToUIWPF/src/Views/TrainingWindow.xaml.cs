using System.Windows;

namespace BelbeTo.UI.WPF.Views;

/// <summary>
/// Style training window; its DataContext is the TrainingViewModel set by the main view model.
/// </summary>
public partial class TrainingWindow : Window
{
    public TrainingWindow()
    {
        InitializeComponent();
    }
}
