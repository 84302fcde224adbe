// Stand-in for Ookii.Dialogs.Wpf's VistaFolderBrowserDialog, written from its callers: the members
// the UI uses, handing on to WPF's own folder picker (Microsoft.Win32.OpenFolderDialog).
using Microsoft.Win32;

namespace Ookii.Dialogs.Wpf;

public class VistaFolderBrowserDialog
{
    public string Description { get; set; } = string.Empty;

    public bool UseDescriptionForTitle { get; set; }

    public string SelectedPath { get; set; } = string.Empty;

    public bool? ShowDialog()
    {
        var dialog = new OpenFolderDialog
        {
            Title = UseDescriptionForTitle ? Description : string.Empty,
            InitialDirectory = SelectedPath
        };
        var result = dialog.ShowDialog();
        if (result == true)
        {
            SelectedPath = dialog.FolderName;
        }
        return result;
    }
}
