using System.Reflection;
using System.Resources;
using System.Runtime.InteropServices;
   
[assembly: AssemblyTitle("SQLComandoExecutator")]
[assembly: AssemblyDescription("")]
[assembly: AssemblyConfiguration("")]
[assembly: AssemblyCompany("")]
[assembly: AssemblyProduct("SQLComandoExecutator")]
[assembly: AssemblyCopyright("Copyright ©  2017")]
[assembly: AssemblyTrademark("")]
[assembly: AssemblyCulture("")]
[assembly: ComVisible(false)]
[assembly: Guid("67B62B51-BF1F-4C7F-A9D2-DE69E66B117D")]
[assembly: AssemblyVersion("1.0.0.0")]
[assembly: AssemblyFileVersion("1.0.0.0")]
