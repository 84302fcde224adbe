namespace BelbeTo.UI.WPF.ViewModels
{
    /// <summary>
    /// View model of the AI diagram profile editor; it carries the document template style the
    /// editor was opened for, which the main window syncs its diagram context from on close.
    /// </summary>
    public class DiagramProfileEditorViewModel : BaseViewModel
    {
        public DiagramProfileEditorViewModel(string documentTemplateStyleName)
        {
            DocumentTemplateStyleName = documentTemplateStyleName;
        }

        public string DocumentTemplateStyleName { get; }
    }
}
