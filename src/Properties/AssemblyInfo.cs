using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[assembly: AssemblyTitle("TalvaTixX Server")]
[assembly: AssemblyCompany("RalvaRel")]
[assembly: AssemblyProduct("TalvaTixX Server")]
[assembly: AssemblyCopyright("Copyright © RalvaRel")]
[assembly: ComVisible(false)]
[assembly: Guid("4f1c6a52-8d3e-4b7a-9c21-6e0d5b3a7f18")]
[assembly: AssemblyVersion("2.1.0.0")]
[assembly: AssemblyFileVersion("2.1.0.0")]
[assembly: InternalsVisibleTo("VeldaTor.Tests")]
