using System.Reflection;
using System.Runtime.CompilerServices;
using Briderix.Common;

[assembly: AssemblyTitle("Briderix")]
[assembly: AssemblyProduct("PowerTCP Sockets for .NET")]
[assembly: AssemblyVersion("8.0.0.0")]
[assembly: ProductCode("3010")]
[assembly: InternalsVisibleTo("Briderix.Tests")]
[assembly: InternalsVisibleTo("Sftp")]
