/*
 * Displays one SQLComandoExecutatorRetorno and picks the view from its Tipo. Quantidade shows the
 * affected-row count and the elapsed time. Erro shows the message of the exception and of each
 * inner exception, one per line. Lista fills the data grid with one text column per field, bound
 * to the row arrays. The executed text is shown last, on one line.
 */
using SQLComandoExecutator.Controle;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace SQLComandoExecutator
{
    /// <summary>
    /// Interaction logic for UserControlQueryResultado.xaml
    /// </summary>
    public partial class UserControlQueryResultado : UserControl
    {
        private SQLComandoExecutatorRetorno resultado = null;

        public UserControlQueryResultado(SQLComandoExecutatorRetorno resultado)
        {
            InitializeComponent();

            // Each case sets only its own controls, so the others keep their initial visibility.
            switch (resultado.Tipo)
            {
                case Controle.SQLComandoExecutatorTipoRetorno.Quantidade:
                    {
                        textBlockResultados.Visibility = Visibility.Visible;
                        textBlockResultados.Text = string.Format("Foram alterados {0} registros.", resultado.QuantidadeAlterados);
                        textBlockResultadoInfo.Text = string.Format("{0}", resultado.Execucao.ToString());
                        break;
                    }
                case Controle.SQLComandoExecutatorTipoRetorno.Erro:
                    {
                        textBlockResultados.Visibility = Visibility.Visible;
                        var mensagem = "";
                        var erro = resultado.Erro;
                        // Walks the InnerException chain: an exception that wraps one inner
                        // exception gives two lines, the outer message first.
                        while (erro != null)
                        {
                            mensagem += erro.Message + "\r\n";
                            erro = erro.InnerException;
                        }

                        textBlockResultados.Text = string.Format("Erro ao executar o comando.\r\n{0}", mensagem);
                        break;
                    }
                case Controle.SQLComandoExecutatorTipoRetorno.Lista:
                    {
                        dataGridResultados.Visibility = Visibility.Visible;
                        // Columns.Count is read before each Add, so the first field gets index 0,
                        // the second index 1, and so on.
                        foreach (var item in resultado.Campos)
                        {
                            var coluna = new DataGridTextColumn();
                            coluna.Header = item;
                            // A Binding with no path passes the whole row array to the converter.
                            Binding binding = new Binding();
                            binding.Converter = new RetornarValorArrayStringConverter();
                            // The converter picks the array entry at this column's position, so a
                            // repeated field name still gets its own entry.
                            binding.ConverterParameter = dataGridResultados.Columns.Count;
                            coluna.Binding = binding;
                            dataGridResultados.Columns.Add(coluna);
                        }
                        // Each item of Dados is one string[] row, which the converter indexes per
                        // column.
                        dataGridResultados.ItemsSource = resultado.Dados;
                        // Three rows that took 00:00:00.0150000 show as '3 registro(s) em
                        // 00:00:00.0150000'.
                        textBlockResultadoInfo.Text = string.Format("{0} registro(s) em {1}", resultado.Dados.Count(), resultado.Execucao.ToString());
                        break;
                    }
            }

            this.resultado = resultado;

            // Each CRLF pair becomes a space so that multi-line text fits on one line; a lone LF
            // is left as it is.
            textBlockComando.Text = resultado.Comando.Replace("\r\n", " ");
        }
    }
}
