/*
 * Runs one SQL text on a connection the caller supplies, inside a task started with
 * Task.Factory.StartNew, and packs the outcome into a SQLComandoExecutatorRetorno. The reader's
 * FieldCount chooses the result kind. With zero columns, RecordsAffected gives a Quantidade
 * result. Otherwise GetFields reads the column names and GetData drains every row into string
 * arrays, with ObterValorColuna turning DBNull into null. The stopwatch stops only after all rows
 * are read, so the elapsed time includes reading the data.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Threading.Tasks;

namespace SQLComandoExecutator.Controle
{
    /// <summary>
    /// Classe responsável por executar comandos no SQL, retornando os dados.
    /// </summary>
    public partial class SQLComandoExecutator
    {
        /// <summary>
        /// The method neither opens nor closes conexao, so the caller must open it before the task
        /// runs; ExecuteReader throws on a closed connection, and that exception surfaces through
        /// the returned task.
        /// </summary>
        private Task<SQLComandoExecutatorRetorno> ExecutarComandoAsync(SqlConnection conexao, string comando, int timeout)
        {
            return Task.Factory.StartNew(() =>
            {
                SQLComandoExecutatorRetorno retorno;

                using (var cmd = new SqlCommand())
                {
                    var sw = new Stopwatch();
                    sw.Start();
                    cmd.Connection = conexao;
                    cmd.CommandTimeout = timeout;
                    cmd.CommandText = comando;

                    var leitor = cmd.ExecuteReader();

                    // FieldCount is 0 when the statement returns no result set, as with UPDATE or
                    // DELETE.
                    switch (leitor.FieldCount)
                    {
                        case 0: //Se zero campos a operado foi uma alteração
                            {
                                int quantidadeAlterada = leitor.RecordsAffected;
                                sw.Stop();
                                retorno = new SQLComandoExecutatorRetorno(quantidadeAlterada, comando, sw.Elapsed);
                                break;
                            }
                        // GetData reads the reader to its end, so after this block the reader has
                        // no current row left.
                        default: //A operação foi uma consulta e retorna os campos
                            {
                                //Obtém os campos
                                IEnumerable<string> campos = GetFields(leitor);

                                //Obtém os registros
                                IEnumerable<string[]> dados = GetData(leitor);

                                sw.Stop();
                                retorno = new SQLComandoExecutatorRetorno(campos, dados, comando, sw.Elapsed);
                                break;
                            }
                    }

                    // Closed before the next command, which may run on the same connection.
                    leitor.Close();
                }

                return retorno;
            });
        }

        /// <summary>
        /// Names are read by ordinal, so entry i here lines up with entry i of each row array from
        /// GetData.
        /// </summary>
        private IEnumerable<string> GetFields(SqlDataReader dados)
        {
            var lstCampo = new List<string>();

            for (var i = 0; i < dados.FieldCount; i++)
                lstCampo.Add(dados.GetName(i));

            return lstCampo;
        }

        private IEnumerable<string[]> GetData(SqlDataReader dados)
        {
            var lstDados = new List<string[]>();

            // Each Read advances one row until it returns false; only the reader's current result
            // set is read here.
            while (dados.Read())
            {
                var arrDado = new List<string>();
                for (var i = 0; i < dados.FieldCount; i++)
                {
                    arrDado.Add(ObterValorColuna(dados[i]));
                }

                lstDados.Add(arrDado.ToArray());
            }

            return lstDados;
        }

        private string ObterValorColuna(object valor)
        {
            // DBNull becomes null rather than an empty string, so a NULL cell and an empty text
            // stay distinguishable.
            return valor is DBNull ? null : valor.ToString();
        }
    }
}
