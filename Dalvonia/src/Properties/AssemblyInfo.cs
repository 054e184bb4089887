using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("Dalvonia.Tests")]
