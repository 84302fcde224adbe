using System.Windows;
using BelbeTo.UI.WPF.ViewModels;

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

    // Word documents dropped anywhere on the window join the training list.
    private void OnDrop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(DataFormats.FileDrop) is string[] files && DataContext is TrainingViewModel viewModel)
            viewModel.AddDocumentsFromDrop(files);
    }
}
