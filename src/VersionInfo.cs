using System.Reflection;

[assembly: AssemblyVersion("1.11.8763.0")]
