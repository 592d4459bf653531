/*
 * Main window that hosts one UserControlQuery per tab in tabControlQueries and creates the first
 * tab on startup. Tabs are titled Query 1, Query 2 and so on by position. Removing a tab renumbers
 * the remaining ones so the titles stay consecutive, and removing the last one shuts the
 * application down.
 */
using System.Windows;
using System.Windows.Controls;

namespace SQLComandoExecutator
{
    /// <summary>
    /// Interaction logic for JanelaPrincipal.xaml
    /// </summary>
    public partial class JanelaPrincipal : Window
    {
        public JanelaPrincipal()
        {
            InitializeComponent();

            CriarNovaAbaQuery();
        }

        private void buttonCriarNovaAba_Click(object sender, RoutedEventArgs e)
        {
            CriarNovaAbaQuery();
        }

        private void buttonRemoverAbaSelecionada_Click(object sender, RoutedEventArgs e)
        {
            RemoverAbaSelecionada();
        }

        /// <summary>
        /// Renumbering is by index: removing Query 2 of three renames the old Query 3 to Query 2.
        /// </summary>
        private void RemoverAbaSelecionada()
        {
            if (tabControlQueries.SelectedItem != null)
                tabControlQueries.Items.Remove(tabControlQueries.SelectedItem);

            if (tabControlQueries.Items.Count > 0)
            {
                for (var count = 0; count < tabControlQueries.Items.Count; count++)
                {
                    // The cast relies on every item being a TabItem, as CriarNovaAbaQuery adds
                    // them.
                    var aba = tabControlQueries.Items[count] as TabItem;
                    aba.Header = string.Format("Query {0}", count + 1);
                }
            }

            if (tabControlQueries.Items.Count == 0)
                Application.Current.Shutdown();
        }

        private void CriarNovaAbaQuery()
        {
            var aba = new TabItem();
            var conteudoAba = new UserControlQuery();
            // The number is the count before adding, which matches the new tab's position because
            // removal renumbers the rest.
            var header = string.Format("Query {0}", tabControlQueries.Items.Count + 1);
            aba.Content = conteudoAba;
            aba.Header = header;
            tabControlQueries.Items.Add(aba);
            tabControlQueries.SelectedItem = aba;
        }

        private void buttonAjuda_Click(object sender, RoutedEventArgs e)
        {
            var mensagemAjuda = "- Utilize ponto e vírgula (;) para separar os comandos.\r\n" +
                                "- Ao fechar a última aba o programa irá fechar.\r\n" +
                                "- A senha padrão é 'SENHA_PLACEHOLDER'.";
            MessageBox.Show(mensagemAjuda, "Ajuda", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
}
