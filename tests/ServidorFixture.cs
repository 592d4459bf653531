using System;
using System.Diagnostics;
using System.IO;

namespace SQLComandoExecutator.Tests
{
    /// <summary>
    /// Starts the SQL Server stand-in on a free loopback port, in a folder of its own.
    /// </summary>
    public sealed class ServidorFixture : IDisposable
    {
        public const string Usuario = "sa";
        public const string Senha = "SenhaDeTeste";

        private readonly Process processo;

        public string Pasta { get; }
        public string Servidor { get; }

        public ServidorFixture()
        {
            Pasta = Path.Combine(Path.GetTempPath(), "standin-" + Guid.NewGuid().ToString("N"));
            var inicio = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            // Port 0 makes the stub take any free port. The stub's DLL must sit beside the test
            // assemblies.
            foreach (var argumento in new[] { Path.Combine(AppContext.BaseDirectory, "SqlServerStandIn.dll"), "0", Pasta, Usuario, Senha })
                inicio.ArgumentList.Add(argumento);
            processo = Process.Start(inicio);
            // "Ouvindo em 127.0.0.1,PORTA"
            Servidor = processo.StandardOutput.ReadLine().Substring("Ouvindo em ".Length);
        }

        public void Dispose()
        {
            // The stub's open SQLite connections keep the catalog files in use, so the process
            // must have exited before the folder is deleted.
            processo.Kill();
            processo.WaitForExit();
            Directory.Delete(Pasta, true);
        }
    }
}
