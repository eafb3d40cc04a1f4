using System.Reflection;
using System.Windows;

[assembly: AssemblyTitle("Week Plate")]
[assembly: AssemblyProduct("Week Plate")]
[assembly: AssemblyVersion("2.3.5.1")]
[assembly: AssemblyFileVersion("2.3.5.1")]
[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]
