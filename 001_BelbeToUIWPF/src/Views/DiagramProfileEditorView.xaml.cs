using System.Windows;

namespace BelbeTo.UI.WPF.Views;

/// <summary>Placeholder editor surface for AI Diagram Profiles.</summary>
public partial class DiagramProfileEditorView : Window
{
    public DiagramProfileEditorView()
    {
        InitializeComponent();
    }
}
