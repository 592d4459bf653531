/*
 * One query tab. The user fills in connection fields and SQL text and runs it with the button or
 * F5. ExecutarComando checks the timeout, then shows the waiting overlay while Executar runs and
 * hides it in every case. ProcessarResultados rebuilds the result tabs, with one
 * UserControlQueryResultado for each returned statement. Failures that escape Executar, such as a
 * connection error, show in a message box instead of a tab.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SQLComandoExecutator.Controle;

namespace SQLComandoExecutator
{
    /// <summary>
    /// Interaction logic for UserControlQuery.xaml
    /// </summary>
    public partial class UserControlQuery : UserControl
    {
        /// <summary>
        /// One executor per tab, so each tab keeps its own connection settings.
        /// </summary>
        private readonly Controle.SQLComandoExecutator controle = null;

        public UserControlQuery()
        {
            InitializeComponent();
            controle = new Controle.SQLComandoExecutator();
            textBoxServidor.Text = "localhost\\instancia1";
            textBoxUsuario.Text = "sa";
            passwordBoxSenha.Password = "SENHA_PLACEHOLDER";
            textBoxCatalogo.Text = "BancoDados";
            textBoxTimeout.Text = "30";
        }

        private void UserControl_KeyDown(object sender, KeyEventArgs e)
        {
            // Marked handled so that F5 starts execution once and goes no further.
            if (e.Key == Key.F5)
            {
                e.Handled = true;
                ExecutarComando();
            }
        }

        private void buttonExecutar_Click(object sender, RoutedEventArgs e)
        {
            ExecutarComando();
        }

        /// <summary>
        /// Called from event handlers; every exception from the awaited call or from building the
        /// tabs is caught here.
        /// </summary>
        private async void ExecutarComando()
        {
            var timeout = 0;

            // Non-numeric text stops here, before the overlay appears; a numeric value is passed
            // on as seconds.
            if (!int.TryParse(textBoxTimeout.Text, out timeout))
            {
                MessageBox.Show("O campo timeout deve ser númerico.", "Atenção");
                return;
            }

            try
            {
                userControlEspera.Visibility = Visibility.Visible;
                // After the await, execution resumes on the UI thread, so the result tabs can be
                // built directly.
                var resultados = await controle.Executar(textBoxServidor.Text, textBoxUsuario.Text, passwordBoxSenha.Password, textBoxCatalogo.Text, timeout, textBoxComando.Text, checkBoxSepararComandos.IsChecked.Value);
                ProcessarResultados(resultados);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Atenção");
            }
            finally
            {
                userControlEspera.Visibility = Visibility.Collapsed;
            }
        }

        private void ProcessarResultados(IEnumerable<SQLComandoExecutatorRetorno> resultados)
        {
            // Old results are cleared first, so an empty list leaves no result tabs.
            tabResultado.Items.Clear();

            if (resultados.Any())
            {
                foreach (var resultado in resultados)
                {
                    var abaResultado = new UserControlQueryResultado(resultado);
                    var header = string.Format("Resultado {0}", tabResultado.Items.Count + 1);
                    tabResultado.Items.Add(new TabItem { Content = abaResultado, Header = header });
                }

                // Selects the first result tab whenever there is at least one.
                tabResultado.SelectedItem = tabResultado.Items[0];
            }
        }
    }
}
