using System.Windows;

namespace SQLComandoExecutator
{
    /// <summary>
    /// App principal do programa.
    /// </summary>
    public class App : Application
    {
        public void InitializeComponent()
        {
            this.StartupUri = new System.Uri("JanelaPrincipal.xaml", System.UriKind.Relative);
        }

        [System.STAThreadAttribute()]
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        public static void Main()
        {
            SQLComandoExecutator.App app = new SQLComandoExecutator.App();
            app.InitializeComponent();
            app.Run();
        }
    }
}
