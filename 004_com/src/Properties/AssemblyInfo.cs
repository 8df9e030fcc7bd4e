using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("DiskSpectra.Tests")]
