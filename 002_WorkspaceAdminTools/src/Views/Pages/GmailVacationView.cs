using Avalonia.Controls;

namespace WorkspaceAdminTools.Views.Pages
{
    public class GmailVacationView : global::Avalonia.Controls.UserControl
    {
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.1.0")]
        internal global::Avalonia.Controls.ScrollViewer PageScroll;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.1.0")]
        internal global::Avalonia.Controls.ComboBox UserComboBox;

        public GmailVacationView()
        {
            InitializeComponent(true);
            // Runs after InitializeComponent because the behavior needs the UserComboBox field,
            // which is only populated once the XAML is loaded and the name scope lookup has run.
            WorkspaceAdminTools.Views.Controls.TypeAheadComboBoxBehavior.Configure(UserComboBox);
        }

        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.1.0")]
        [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        public void InitializeComponent(bool loadXaml = true)
        {
            if (loadXaml)
            {
                global::Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
            }
            var nameScope = this.FindNameScope();
            PageScroll = nameScope?.Find<global::Avalonia.Controls.ScrollViewer>("PageScroll");
            UserComboBox = nameScope?.Find<global::Avalonia.Controls.ComboBox>("UserComboBox");
        }
    }
}
