using System;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;
using SQLComandoExecutator.Controle;
using Xunit;

namespace SQLComandoExecutator.Tests
{
    /// <summary>
    /// Calls the controller as UserControlQuery does, against the SQL Server stand-in.
    /// </summary>
    public class SQLComandoExecutatorTests : IClassFixture<ServidorFixture>
    {
        private readonly ServidorFixture servidor;
        private readonly Controle.SQLComandoExecutator controle = new Controle.SQLComandoExecutator();

        public SQLComandoExecutatorTests(ServidorFixture servidor)
        {
            this.servidor = servidor;
        }

        private Task<System.Collections.Generic.IEnumerable<SQLComandoExecutatorRetorno>> Executar(string catalogo, string comando, bool separarComandos)
        {
            return controle.Executar(servidor.Servidor, ServidorFixture.Usuario, ServidorFixture.Senha, catalogo, 30, comando, separarComandos);
        }

        [Fact]
        public async Task ExecutarSeparandoComandosDaUmResultadoPorComando()
        {
            var comando = "CREATE TABLE Produto (Nome TEXT, Preco INTEGER);\r\n" +
                          "INSERT INTO Produto VALUES ('Caneta', 2), ('Lapis', 1);\r\n" +
                          "SELECT Nome, Preco FROM Produto;\r\n" +
                          "UPDATE Produto SET Preco = 3;\r\n" +
                          "SELECT * FROM Inexistente;\r\n" +
                          "DELETE FROM Produto WHERE Nome = 'Lapis'";

            var retornos = (await Executar("Loja", comando, true)).ToList();

            Assert.Equal(new[] { SQLComandoExecutatorTipoRetorno.Quantidade, SQLComandoExecutatorTipoRetorno.Quantidade, SQLComandoExecutatorTipoRetorno.Lista, SQLComandoExecutatorTipoRetorno.Quantidade, SQLComandoExecutatorTipoRetorno.Erro, SQLComandoExecutatorTipoRetorno.Quantidade }, retornos.Select(r => r.Tipo));
            Assert.Equal(new[] { -1, 2, 0, 2, 0, 1 }, retornos.Select(r => r.QuantidadeAlterados));
            Assert.Equal(new[] { "Nome", "Preco" }, retornos[2].Campos);
            Assert.Equal(new[] { new[] { "Caneta", "2" }, new[] { "Lapis", "1" } }, retornos[2].Dados);
            // The expected text has no trailing ';' or line break, so each piece is expected to be
            // trimmed after the split.
            Assert.Equal("SELECT Nome, Preco FROM Produto", retornos[2].Comando);
            Assert.Contains("no such table: Inexistente", retornos[4].Erro.Message);
        }

        [Fact]
        public async Task ExecutarSemSepararEnviaOTextoTodoComoUmComando()
        {
            var comando = "CREATE TABLE Item (Codigo INTEGER); INSERT INTO Item VALUES (1), (2)";

            var retorno = Assert.Single(await Executar("Estoque", comando, false));

            Assert.Equal(SQLComandoExecutatorTipoRetorno.Quantidade, retorno.Tipo);
            Assert.Equal(2, retorno.QuantidadeAlterados);
            Assert.Equal(comando, retorno.Comando);
        }

        [Fact]
        public async Task ExecutarRecusaComandoVazioESenhaErrada()
        {
            // ThrowsAsync matches the exact type, so a subclass of Exception would fail this
            // check.
            var vazio = await Assert.ThrowsAsync<Exception>(() => Executar("Loja", "", true));
            Assert.Equal("Comando não pode ser vazio.", vazio.Message);

            var login = await Assert.ThrowsAsync<SqlException>(() => controle.Executar(servidor.Servidor, ServidorFixture.Usuario, "errada", "Loja", 30, "SELECT 1", true));
            Assert.Equal(18456, login.Number);
        }

        [Fact]
        public void ListarCatalogosSoDepoisDeConectarESemMaster()
        {
            Assert.Throws<InvalidOperationException>(() => controle.ListarCatalogos());

            controle.Conectar(servidor.Servidor, ServidorFixture.Usuario, ServidorFixture.Senha, 30, "");
            controle.Conectar(servidor.Servidor, ServidorFixture.Usuario, ServidorFixture.Senha, 30, "Vendas");
            var catalogos = controle.ListarCatalogos().ToList();

            Assert.Contains("Vendas", catalogos);
            Assert.DoesNotContain("master", catalogos);
        }

        [Fact]
        public async Task ConsultaEmMinusculasComNuloEPontoEVirgulaFinal()
        {
            // "select" in any case goes through the reader, NULL shows as empty text, a repeated
            // column name keeps its own value, and the empty piece after the last ';' gives no result.
            var retorno = Assert.Single(await Executar("", "select 1 AS Um, NULL AS Nada, 2 AS Um;", true));

            Assert.Equal(SQLComandoExecutatorTipoRetorno.Lista, retorno.Tipo);
            Assert.Equal(new[] { new[] { "1", "", "2" } }, retorno.Dados);
        }
    }
}
