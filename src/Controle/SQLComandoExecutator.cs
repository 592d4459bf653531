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
        /// Executa os comandos e retorna um array com os retorno do mesmo.
        /// </summary>
        /// <param name="servidor">Servidor que será feita a conexão.</param>
        /// <param name="usuario">Usuário que será utilizado para a conexão.</param>
        /// <param name="senha">Senha que será utilizada para a conexão.</param>
        /// <param name="catalogo">Catálogo que será utilizado para a conexão.</param>
        /// <param name="timeout">Tempo máximo em segundos que será aguardard caso os comandos levem algum tempo para executar.</param>
        /// <param name="comandos">Comando que será executado.</param>
        /// <param name="separarComandos">Separa os comandos por ';' caso seja true.</param>
        /// <exception cref="Exception">Exceção lançada caso ocorra algum erro ao conectar.</exception>
        /// <returns>Informações sobre os resultados dos comandos.</returns>
        public async Task<IEnumerable<SQLComandoExecutatorRetorno>> Executar(string servidor, string usuario, string senha, string catalogo, int timeout, string comandos, bool separarComandos)
        {
            // Created before the try so the finally block can close it whether or not opening
            // succeeded. Closing a connection that never opened does not throw.
            var conexao = new SqlConnection();
            try
            {
                var stringConexao = "";
                stringConexao += "Data Source=" + servidor + ";";
                stringConexao += "User Id=" + usuario + ";";
                stringConexao += "Password=" + senha + ";";
                // An empty catalog falls back to master: "" gives "Initial Catalog=master;".
                stringConexao += "Initial Catalog=" + ((catalogo != string.Empty) ? catalogo : "master") + ";";
                // The same number of seconds bounds the connection attempt here and each command
                // below. 0 means no limit for either.
                stringConexao += "Connection Timeout=" + timeout + ";";

                conexao.ConnectionString = stringConexao;
                
                // Opens synchronously, so connecting runs on the caller's thread before the first
                // await.
                conexao.Open();

                var lstRetorno = new List<SQLComandoExecutatorRetorno>();
                if (!separarComandos)
                {
                    // The whole text goes to the server as one batch and yields exactly one
                    // result.
                    lstRetorno.Add(await ExecutarComandoAsync(conexao, comandos, timeout));
                }
                else
                {
                    // Every ';' splits. "a;b;" gives three commands, the last one empty. They run
                    // in order, one at a time, on the same open connection.
                    var arrComandos = comandos.Split(';');
                    foreach (var comando in arrComandos)
                    {
                        lstRetorno.Add(await ExecutarComandoAsync(conexao, comando, timeout));
                    }
                }

                return lstRetorno;
            }
            catch (Exception ex)
            {
                // Any failure, whether connecting or in a single command, ends the run here.
                // Results already collected are dropped, and the caller gets only this wrapper
                // with the cause as InnerException.
                throw new Exception("Erro ao executar os comandos.", ex);
            }
            finally
            {
                try
                {
                    conexao.Close();
                }
                catch (Exception ex)
                {
                    throw new Exception("Erro ao disconectar do servidor.", ex);
                }
            }
        }

        /// <summary>
        /// Runs one command on a pool thread and packs the outcome as an affected-row count or as a
        /// list of rows.
        /// </summary>
        private Task<SQLComandoExecutatorRetorno> ExecutarComandoAsync(SqlConnection conexao, string comando, int timeout)
        {
            return Task.Factory.StartNew(() =>
            {
                 SQLComandoExecutatorRetorno retorno;

                using (var cmd = new SqlCommand())
                {
                    // Timing starts before the command is sent. For queries it stops only after
                    // every row has been read, so the time includes fetching.
                    var sw = new Stopwatch();
                    sw.Start();
                    cmd.Connection = conexao;
                    // The per-command limit uses the same seconds as the connection timeout.
                    cmd.CommandTimeout = timeout;
                    cmd.CommandText = comando;

                    var leitor = cmd.ExecuteReader();

                    // A reader with no columns means the statement produced no result set.
                    switch (leitor.FieldCount)
                    {
                        case 0: //Se zero campos a operado foi uma alteração
                            {
                                // RecordsAffected is -1 for statements that report no row count.
                                // That value is passed on unchanged.
                                int quantidadeAlterada = leitor.RecordsAffected;
                                sw.Stop();
                                retorno = new SQLComandoExecutatorRetorno(quantidadeAlterada, comando, sw.Elapsed);
                                break;
                            }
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
                }

                return retorno;
            });
        }

        /// <summary>
        /// Returns column names in ordinal order. An unnamed column gives an empty string, and
        /// repeated names are kept.
        /// </summary>
        private IEnumerable<string> GetFields(SqlDataReader dados)
        {
            var lstCampo = new List<string>();

            for (var i = 0; i < dados.FieldCount; i++)
                lstCampo.Add(dados.GetName(i));

            return lstCampo;
        }

        /// <summary>
        /// Reads only the current result set, so later result sets from the same command are not
        /// shown. Each row has exactly FieldCount entries, and entry i matches name i from
        /// GetFields.
        /// </summary>
        private IEnumerable<string[]> GetData(SqlDataReader dados)
        {
            var lstDados = new List<string[]>();

            while (dados.Read())
            {
                var arrDado = new List<string>();
                for (var i = 0; i < dados.FieldCount; i++)
                {
                    var dado = ObterValorColuna(dados[i]);
                    // A value that is not a string becomes null here.
                    arrDado.Add(dado as string);
                }

                lstDados.Add(arrDado.ToArray());
            }

            return lstDados;
        }
    }
}
