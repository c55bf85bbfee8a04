// Stand-in for WPF (PresentationFramework, PresentationCore, WindowsFormsIntegration) under Mono, where WPF can't be
// had: the WindowsFormsIntegration part, the WinForms control that holds a WPF element (a task pane's, a form's).
namespace System.Windows.Forms.Integration
{
    public class ElementHost : Control
    {
        /// <summary>The WPF element hosted.</summary>
        public UIElement Child { get; set; }
    }
}
