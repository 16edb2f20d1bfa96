using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("XivAccess.Tests")]
