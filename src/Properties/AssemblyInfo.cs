using System.Reflection;
using System.Resources;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;

[assembly: AssemblyTitle("Usage")]
[assembly: AssemblyDescription("Notes Usage Analysis")]
[assembly: AssemblyConfiguration("")]
[assembly: AssemblyCompany("Belroto, Inc.")]
[assembly: AssemblyProduct("Usage")]
[assembly: AssemblyCopyright("Copyright © 2026 Belroto, Inc.")]
[assembly: AssemblyTrademark("")]
[assembly: AssemblyCulture("")]

[assembly: ComVisible(false)]

[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]
