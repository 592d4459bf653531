using System;
using System.Collections.Generic;
using System.Data.SqlClient;

namespace SQLComandoExecutator.Controle
{
    /// <summary>
    /// Representa o retorno de operações no SQL.
    /// </summary>
    public class SQLComandoExecutatorRetorno
    {
        /// <summary>
        /// Set only by the constructor used, and it decides which other properties are filled. The
        /// rest keep their defaults (null or 0).
        /// </summary>
        private SQLComandoExecutatorTipoRetorno _tipo;
        /// <summary>
        /// Tipo de retorno.
        /// </summary>
        public SQLComandoExecutatorTipoRetorno Tipo { get { return _tipo; } }

        /// <summary>
        /// Quantidade de registros alterados (somente se Tipo for Quantidade).
        /// </summary>
        public int QuantidadeAlterados { get; private set; }

        /// <summary>
        /// Campos retornados na consulta (somente se Tipo for Lista).
        /// </summary>
        public IEnumerable<string> Campos { get; private set; }

        /// <summary>
        /// Registros retornados na consulta (somente se Tipo for Lista).
        /// </summary>
        public IEnumerable<string[]> Dados { get; private set; }

        /// <summary>
        /// Erro ocorrido durante a operação (somente se Tipo for Erro).
        /// </summary>
        public Exception Erro { get; private set; }

        /// <summary>
        /// Comando executado.
        /// </summary>
        public string Comando { get; private set; }

        /// <summary>
        /// Tempo real da execução.
        /// </summary>
        public TimeSpan Execucao { get; private set; }

        /// <summary>
        /// Cria um novo SQLComandoExecutatorRetorno.
        /// </summary>
        /// <param name="quantidadeAlterados">Quantidade de registros alterados.</param>
        /// <param name="comando">Comando executado.</param>
        /// <param name="execucao">Tempo real da execução.</param>
        public SQLComandoExecutatorRetorno(int quantidadeAlterados, string comando, TimeSpan execucao)
        {
            // For statements without a result set. Campos and Dados stay null.
            _tipo = SQLComandoExecutatorTipoRetorno.Quantidade;
            QuantidadeAlterados = quantidadeAlterados;
            Comando = comando;
            Execucao = execucao;
        }

        /// <summary>
        /// Cria uma nova instância de SQLComandoExecutatorRetorno
        /// </summary>
        /// <param name="campos">Campos do retorno da consulta.</param>
        /// <param name="dados">Dados do retorno da consulta.</param>
        /// <param name="comando">Comado que foi executado.</param>
        /// <param name="execucao">Tempo real da execução.</param>
        public SQLComandoExecutatorRetorno(IEnumerable<string> campos, IEnumerable<string[]> dados, string comando, TimeSpan execucao)
        {
            // The result view enumerates Dados twice: once to count the rows and once to fill the
            // grid.
            _tipo = SQLComandoExecutatorTipoRetorno.Lista;
            Dados = dados;
            Campos = campos;
            Comando = comando;
            Execucao = execucao;
        }

        /// <summary>
        /// Cria uma nova instância de SQLComandoExecutatorRetorno.
        /// </summary>
        /// <param name="erro">Erro que ocorreu durante a operação.</param>
        /// <param name="comando">Comando que foi executado.</param>
        public SQLComandoExecutatorRetorno(Exception erro, string comando)
        {
            // Execucao stays zero here, and the error view shows no time.
            _tipo = SQLComandoExecutatorTipoRetorno.Erro;
            Erro = erro;
            Comando = comando;
        }
    }
}
