using System.Reflection;

[assembly: AssemblyVersion("2.1.8.0")]
[assembly: AssemblyFileVersion("2.1.8.0")]
[assembly: AssemblyInformationalVersion("2.1.8")]
[assembly: AssemblyDescription("Build 2.1.8.1081")]
[assembly: AssemblyProduct("Workspace Admin Tools")]
