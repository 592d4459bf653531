using System.Windows.Controls;

namespace SQLComandoExecutator
{
    /// <summary>
    /// Interaction logic for UserControlEspera.xaml
    /// </summary>
    public partial class UserControlEspera : UserControl
    {
        /// <summary>
        /// Overlay of three glowing dots. The query tab shows it while commands run.
        /// </summary>
        public UserControlEspera()
        {
            InitializeComponent();
        }
    }
}
