/*
 * Holds SQL Server connection settings and runs user SQL text, producing one
 * SQLComandoExecutatorRetorno per statement. Executar first stores and tests the settings through
 * Conectar, which marks the status Conectado. It then splits the text with ProcessarComandos and
 * runs each non-empty piece on one connection that is opened and closed for each piece. Text
 * starting with exec or select goes through a reader and becomes a Lista result, and other text
 * goes through ExecuteNonQueryAsync and becomes a Quantidade result. An exception while a
 * statement executes becomes an Erro result, and the remaining statements still run.
 * ListarCatalogos requires an earlier successful Conectar.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Threading.Tasks;


namespace SQLComandoExecutator.Controle
{
    /// <summary>
    /// Becomes Conectado only after Conectar opens a connection; ListarCatalogos checks it.
    /// </summary>
    public enum SQLComandoExecutatorStatus
    {
        Conectado,
        NaoConectado
    }

    /// <summary>
    /// Tells which properties of a SQLComandoExecutatorRetorno are filled.
    /// </summary>
    public enum SQLComandoExecutatorTipoRetorno
    {
        Lista,
        Quantidade,
        Erro
    }

    public partial class SQLComandoExecutator
    {
        /// <summary>
        /// CriarHelper reads these settings on each call; they stay null or 0 until Conectar with
        /// parameters sets them.
        /// </summary>
        private string servidor = null;
        private string usuario = null;
        private string senha = null;
        private string catalogo = null;
        /// <summary>
        /// Used as the connection timeout in seconds; in SqlConnectionStringBuilder, 0 means wait
        /// without limit.
        /// </summary>
        private int timeout = 0;

        private SQLComandoExecutatorStatus status = SQLComandoExecutatorStatus.NaoConectado;

        public SQLComandoExecutator()
        {
            
        }

        /// <summary>
        /// Opens and disposes a connection only to test the stored settings; if Open throws, status
        /// keeps its previous value.
        /// </summary>
        public void Conectar()
        {
            using (SqlConnection conn = new SqlConnection(CriarHelper().ConnectionString))
            {
                conn.Open();
                this.status = SQLComandoExecutatorStatus.Conectado;
            }
        }

        /// <summary>
        /// All settings are stored before the test, so they remain set even when the connection
        /// attempt throws.
        /// </summary>
        public void Conectar(string servidor, string usuario, string senha, int timeout, string catalogo)
        {
            this.servidor = servidor;
            this.usuario = usuario;
            this.senha = senha;
            this.catalogo = catalogo;
            this.timeout = timeout;

            Conectar();
        }

        /// <summary>
        /// Null or empty text throws, and failures from Conectar or OpenAsync reach the caller;
        /// only errors while a statement executes go into the returned list.
        /// </summary>
        public async Task<IEnumerable<SQLComandoExecutatorRetorno>> Executar(string servidor, string usuario, string senha, string catalogo, int timeout, string comando, bool separarComandos)
        {
            if (string.IsNullOrEmpty(comando))
                throw new Exception("Comando não pode ser vazio.");

            List<SQLComandoExecutatorRetorno> retornos = new List<SQLComandoExecutatorRetorno>();

            // The test runs first, so a bad server or password fails before any statement runs.
            this.Conectar(servidor, usuario, senha, timeout, catalogo);

            using (SqlConnection conn = new SqlConnection(CriarHelper().ConnectionString))
            {
                foreach (string c in this.ProcessarComandos(comando, separarComandos))
                {
                    if (!string.IsNullOrEmpty(c))
                    {
                        // Reopened for each piece because conn.Close at the end of the loop body
                        // closes it again.
                        await conn.OpenAsync();

                        using (SqlCommand cmd = conn.CreateCommand())
                        {
                            // The connection timeout value is reused here, so the same number of
                            // seconds limits both connecting and each statement.
                            cmd.CommandTimeout = conn.ConnectionTimeout;
                            cmd.CommandType = CommandType.Text;
                            cmd.CommandText = c;

                            try
                            {
                                // The test is a prefix match after ToLower: 'SELECT * FROM t' and
                                // 'Exec sp_x' take the reader path, while text with leading spaces
                                // takes the non-query path.
                                if (c.ToLower().StartsWith("exec") || c.ToLower().StartsWith("select"))
                                {
                                    DateTime comecou = DateTime.Now;

                                    SqlDataReader reader = await cmd.ExecuteReaderAsync();

                                    // The timing covers executing the command and fetching the
                                    // schema, not reading the rows.
                                    DataTable tableSchema = reader.GetSchemaTable();

                                    TimeSpan diferenca = DateTime.Now.Subtract(comecou);

                                    List<string> campos = new List<string>();
                                    // The first column of the schema table is ColumnName, so each
                                    // schema row gives one column name in ordinal order.
                                    foreach (DataRow row in tableSchema.Rows)
                                    {
                                        campos.Add(row[tableSchema.Columns[0]].ToString());
                                    }

                                    List<string[]> dados = new List<string[]>();
                                    while (reader.Read())
                                    {
                                        string[] linha = new string[campos.Count];
                                        // Each row array has exactly campos.Count entries, and
                                        // ToString turns DBNull into an empty string here, unlike
                                        // ObterValorColuna in the other part of this class.
                                        for (int i = 0; i < campos.Count; i++)
                                        {
                                            // The reader is indexed by position, so columns that
                                            // share a name each keep their own value.
                                            linha[i] = reader[i].ToString();
                                        }

                                        dados.Add(linha);
                                    }

                                    retornos.Add(new SQLComandoExecutatorRetorno(campos, dados, c, diferenca));
                                }
                                else
                                {
                                    DateTime comecou = DateTime.Now;

                                    int quantidade = await cmd.ExecuteNonQueryAsync();

                                    TimeSpan diferenca = DateTime.Now.Subtract(comecou);

                                    retornos.Add(new SQLComandoExecutatorRetorno(quantidade, c, diferenca));
                                }
                            }
                            catch (Exception ex)
                            {
                                // The failing text is kept with the exception so the caller can
                                // show which statement failed; the loop goes on to the next piece.
                                retornos.Add(new SQLComandoExecutatorRetorno(ex, c));
                            }
                        }

                        // Pairs with OpenAsync above; the using block disposes the connection
                        // after the last piece.
                        conn.Close();
                    }
                }
            }

            return retornos;
        }

        /// <summary>
        /// Lists the server's databases, leaving out master, tempdb, model and msdb by name.
        /// </summary>
        public IEnumerable<string> ListarCatalogos()
        {
            if (this.status == SQLComandoExecutatorStatus.NaoConectado)
                throw new InvalidOperationException("Status : Não Conectado");

            List<string> catalogos = new List<string>();

            using (SqlConnection conn = new SqlConnection(this.CriarHelper().ConnectionString))
            {
                conn.Open();
                using (SqlCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandType = CommandType.Text;
                    cmd.CommandText = "SELECT NAME FROM SYS.DATABASES WHERE NOT NAME IN ('master', 'tempdb', 'model', 'msdb')";
                    // CloseConnection closes conn when the reader closes; the using block still
                    // disposes conn.
                    SqlDataReader reader = cmd.ExecuteReader(CommandBehavior.CloseConnection);
                    while (reader.Read())
                    {
                        catalogos.Add(reader["name"].ToString());
                    }
                }
            }

            return catalogos;
        }

        /// <summary>
        /// Rebuilt on every call from the current fields; MultipleActiveResultSets allows several
        /// active readers on one connection.
        /// </summary>
        private SqlConnectionStringBuilder CriarHelper()
        {
            SqlConnectionStringBuilder helper = new SqlConnectionStringBuilder();

            helper.DataSource = this.servidor;
            helper.UserID = this.usuario;
            helper.Password = this.senha;
            helper.InitialCatalog = this.catalogo;
            helper.ConnectTimeout = this.timeout;
            helper.MultipleActiveResultSets = true;

            return helper;
        }

        /// <summary>
        /// With separarComandos false the whole text is one piece. Otherwise it splits on each ';',
        /// so 'SELECT 1;\r\nSELECT 2;' yields 'SELECT 1', then 'SELECT 2' once the leading line
        /// break is trimmed, then an empty last piece that Executar skips.
        /// </summary>
        private IEnumerable<string> ProcessarComandos(string comando, bool separarComandos)
        {
            if (!separarComandos)
            {
                yield return comando;
            }
            else
            {
                string[] comandos = comando.Split(';');
                foreach (string lcomando in comandos)
                {
                    string cmd = lcomando;
                    // Leading CR and LF characters are trimmed only when the piece starts with a
                    // CRLF pair; leading spaces stay and reach the prefix test in Executar.
                    if (cmd.StartsWith("\r\n"))
                        cmd = cmd.TrimStart('\r', '\n');
                    yield return cmd;
                }
            }
        }
    }
}
