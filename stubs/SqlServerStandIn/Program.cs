// Stand-in for SQL Server, so that this program can be run and tested where no SQL Server runs.
// It listens on 127.0.0.1 and speaks just enough TDS (no encryption, no MARS) for
// System.Data.SqlClient to log in and send SQL batches; each batch runs on SQLite, where a
// catalog is the file NAME.db in the given folder.
// Start: dotnet run --project stubs/SqlServerStandIn -- PORTA PASTA USUARIO SENHA (porta 0: any free one)
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    public static class Program
    {
        // VERSION, ENCRYPTION = 2 (not supported), INSTOPT = 0 and MARS = 0, after their table.
        private static readonly byte[] respostaPrelogin =
        {
            0x00, 0, 21, 0, 6, 0x01, 0, 27, 0, 1, 0x02, 0, 28, 0, 1, 0x04, 0, 29, 0, 1, 0xFF,
            16, 0, 0, 0, 0, 0, 2, 0, 0
        };

        private static string pasta;
        private static string usuario;
        private static string senha;

        public static async Task Main(string[] args)
        {
            pasta = Directory.CreateDirectory(args[1]).FullName;
            usuario = args[2];
            senha = args[3];

            var ouvinte = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            ouvinte.Start();
            Console.WriteLine("Ouvindo em 127.0.0.1,{0}", ((IPEndPoint)ouvinte.LocalEndpoint).Port);
            while (true)
            {
                var cliente = await ouvinte.AcceptTcpClientAsync();
                _ = Task.Run(() => Atender(cliente));
            }
        }

        private static async Task Atender(TcpClient cliente)
        {
            SqliteConnection conexao = null;
            using (cliente)
            {
                var fluxo = cliente.GetStream();
                try
                {
                    while (true)
                    {
                        var (tipo, dados) = await LerMensagem(fluxo);
                        var resposta = new BinaryWriter(new MemoryStream());
                        switch (tipo)
                        {
                            case 0x12:
                                resposta.Write(respostaPrelogin);
                                break;
                            case 0x10:
                                conexao = Entrar(dados, resposta);
                                break;
                            case 0x01:
                                ExecutarLote(conexao, dados, resposta);
                                break;
                            case 0x06:
                                // The attention gets a DONE with the attention flag, but nothing
                                // is cancelled: messages are read one at a time, so any batch has
                                // already run to its end, whereas SQL Server stops a batch that is
                                // still running.
                                EscreverDone(resposta, 0x20, 0);
                                break;
                        }

                        await Enviar(fluxo, ((MemoryStream)resposta.BaseStream).ToArray());
                        if (tipo == 0x10 && conexao == null)
                            return;
                    }
                }
                catch (IOException)
                {
                    // The client closed the connection.
                }
                finally
                {
                    conexao?.Dispose();
                }
            }
        }

        private static async Task<(byte, byte[])> LerMensagem(Stream fluxo)
        {
            var mensagem = new MemoryStream();
            var cabecalho = new byte[8];
            while (true)
            {
                await fluxo.ReadExactlyAsync(cabecalho);
                var corpo = new byte[(cabecalho[2] << 8 | cabecalho[3]) - 8];
                await fluxo.ReadExactlyAsync(corpo);
                mensagem.Write(corpo);
                if ((cabecalho[1] & 0x01) != 0)
                    return (cabecalho[0], mensagem.ToArray());
            }
        }

        private static async Task Enviar(Stream fluxo, byte[] dados)
        {
            const int maximo = 4096 - 8;
            var pacote = 1;
            for (var inicio = 0; inicio < dados.Length; inicio += maximo, pacote++)
            {
                var tamanho = Math.Min(maximo, dados.Length - inicio);
                var ultimo = inicio + tamanho >= dados.Length;
                var cabecalho = new byte[] { 0x04, (byte)(ultimo ? 1 : 0), (byte)((tamanho + 8) >> 8), (byte)(tamanho + 8), 0, 0, (byte)pacote, 0 };
                await fluxo.WriteAsync(cabecalho);
                await fluxo.WriteAsync(dados.AsMemory(inicio, tamanho));
            }
        }

        private static SqliteConnection Entrar(byte[] dados, BinaryWriter resposta)
        {
            byte[] Ler(int posicao) => dados.AsSpan(BitConverter.ToUInt16(dados, posicao), BitConverter.ToUInt16(dados, posicao + 2) * 2).ToArray();

            // The password comes with each byte's nibbles swapped, then XOR 0xA5.
            var bytesSenha = Ler(44);
            for (var i = 0; i < bytesSenha.Length; i++)
            {
                var b = bytesSenha[i] ^ 0xA5;
                bytesSenha[i] = (byte)((b >> 4) | (b << 4));
            }

            var nome = Encoding.Unicode.GetString(Ler(40));
            if (nome != usuario || Encoding.Unicode.GetString(bytesSenha) != senha)
            {
                EscreverErro(resposta, 18456, 14, string.Format("Login failed for user '{0}'.", nome));
                EscreverDone(resposta, 0x02, 0);
                return null;
            }

            var catalogo = Encoding.Unicode.GetString(Ler(68));
            var arquivo = Path.Combine(pasta, (catalogo == string.Empty ? "master" : catalogo) + ".db");
            var conexao = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = arquivo }.ToString());
            conexao.Open();
            using (var cmd = conexao.CreateCommand())
            {
                // Unlike SQL Server's sys.databases, which has many columns such as database_id,
                // this in-memory table has only name, so queries on any other column fail here.
                cmd.CommandText = "ATTACH DATABASE ':memory:' AS sys; CREATE TABLE sys.databases (name TEXT)";
                cmd.ExecuteNonQuery();
            }

            EscreverToken(resposta, 0xAD, corpo =>
            {
                corpo.Write((byte)1);
                corpo.Write(new byte[] { 0x74, 0, 0, 0x04 });
                EscreverNome(corpo, "SqlServerStandIn");
                corpo.Write(new byte[] { 1, 0, 0, 0 });
            });
            // Only LOGINACK and DONE are sent. SQL Server also sends ENVCHANGE tokens at login,
            // such as the current database and the packet size, and this reply has none.
            EscreverDone(resposta, 0, 0);
            return conexao;
        }

        private static void ExecutarLote(SqliteConnection conexao, byte[] dados, BinaryWriter resposta)
        {
            var cabecalhos = BitConverter.ToInt32(dados, 0);
            var sql = Encoding.Unicode.GetString(dados, cabecalhos, dados.Length - cabecalhos);

            using (var cmd = conexao.CreateCommand())
            {
                // SYS.DATABASES holds one row per catalog file, as the folder is now.
                cmd.CommandText = "DELETE FROM sys.databases";
                cmd.ExecuteNonQuery();
                cmd.CommandText = "INSERT INTO sys.databases (name) VALUES ($nome)";
                var nome = cmd.Parameters.Add("$nome", SqliteType.Text);
                foreach (var arquivo in Directory.GetFiles(pasta, "*.db"))
                {
                    nome.Value = Path.GetFileNameWithoutExtension(arquivo);
                    cmd.ExecuteNonQuery();
                }
            }

            // SQLite's per-statement counter is not reset by DDL, so the batch's count is taken
            // from the total of changes before and after it.
            var antes = TotalAlteracoes(conexao);
            var status = 0;
            try
            {
                using (var cmd = conexao.CreateCommand())
                {
                    cmd.CommandText = sql;
                    using (var leitor = cmd.ExecuteReader())
                    {
                        do
                        {
                            if (leitor.FieldCount > 0)
                                EscreverResultado(leitor, resposta);
                        }
                        while (leitor.NextResult());
                    }
                }
            }
            catch (SqliteException ex)
            {
                // The SQLite error code goes out as the error number, so numbers differ from SQL
                // Server's own: SQL Server gives 208 for a table that does not exist, where SQLite
                // gives 1.
                EscreverErro(resposta, ex.SqliteErrorCode, 16, ex.Message);
                status = 0x02;
            }

            var alteracoes = TotalAlteracoes(conexao) - antes;
            EscreverDone(resposta, status | (alteracoes > 0 ? 0x10 : 0), alteracoes);
        }

        private static long TotalAlteracoes(SqliteConnection conexao)
        {
            using (var cmd = conexao.CreateCommand())
            {
                cmd.CommandText = "SELECT total_changes()";
                return (long)cmd.ExecuteScalar();
            }
        }

        private static void EscreverResultado(SqliteDataReader leitor, BinaryWriter resposta)
        {
            // Every column goes as NVARCHAR(4000).
            resposta.Write((byte)0x81);
            resposta.Write((ushort)leitor.FieldCount);
            for (var i = 0; i < leitor.FieldCount; i++)
            {
                resposta.Write(new byte[] { 0, 0, 0, 0, 0x09, 0, 0xE7, 0x40, 0x1F, 0x09, 0x04, 0xD0, 0x00, 0x34 });
                EscreverNome(resposta, leitor.GetName(i));
            }

            var linhas = 0;
            while (leitor.Read())
            {
                resposta.Write((byte)0xD1);
                for (var i = 0; i < leitor.FieldCount; i++)
                {
                    if (leitor.IsDBNull(i))
                    {
                        resposta.Write((ushort)0xFFFF);
                        continue;
                    }

                    var valor = Encoding.Unicode.GetBytes(Convert.ToString(leitor.GetValue(i), System.Globalization.CultureInfo.InvariantCulture));
                    resposta.Write((ushort)valor.Length);
                    resposta.Write(valor);
                }

                linhas++;
            }

            EscreverDone(resposta, 0x11, linhas, 0xC1);
        }

        private static void EscreverDone(BinaryWriter resposta, int status, long quantidade, int comando = 0)
        {
            resposta.Write((byte)0xFD);
            resposta.Write((ushort)status);
            resposta.Write((ushort)comando);
            resposta.Write(quantidade);
        }

        private static void EscreverErro(BinaryWriter resposta, int numero, byte classe, string mensagem)
        {
            EscreverToken(resposta, 0xAA, corpo =>
            {
                corpo.Write(numero);
                corpo.Write((byte)1);
                corpo.Write(classe);
                corpo.Write((ushort)mensagem.Length);
                corpo.Write(Encoding.Unicode.GetBytes(mensagem));
                EscreverNome(corpo, "SqlServerStandIn");
                EscreverNome(corpo, string.Empty);
                corpo.Write(1);
            });
        }

        private static void EscreverToken(BinaryWriter resposta, byte token, Action<BinaryWriter> escreverCorpo)
        {
            var corpo = new MemoryStream();
            escreverCorpo(new BinaryWriter(corpo));
            resposta.Write(token);
            resposta.Write((ushort)corpo.Length);
            resposta.Write(corpo.ToArray());
        }

        private static void EscreverNome(BinaryWriter escritor, string nome)
        {
            escritor.Write((byte)nome.Length);
            escritor.Write(Encoding.Unicode.GetBytes(nome));
        }
    }
}
