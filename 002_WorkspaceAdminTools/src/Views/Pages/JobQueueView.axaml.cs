using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using WorkspaceAdminTools.ViewModels.Pages;

namespace WorkspaceAdminTools.Views.Pages
{
    /// <summary>
    /// Avalonia view for the job queue panel.
    /// </summary>
    public class JobQueueView : UserControl
    {
        /// <summary>
        /// Initializes the job queue view.
        /// </summary>
        public JobQueueView()
        {
            // This loads the matching XAML. The view has no logic of its own, so its content and
            // bindings all come from that markup.
            InitializeComponent();
        }

        /// <summary>
        /// Loads the Avalonia XAML for the job queue view.
        /// </summary>
        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
