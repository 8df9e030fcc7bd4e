using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("DSCmd")]
[assembly: InternalsVisibleTo("DiskSpectra.Tests")]
