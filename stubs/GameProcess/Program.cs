// Stand-in for the game's executable: it is given a .NET program the way the dotnet host is
// ("exec [--runtimeconfig file] [--depsfile file] program.dll arguments"), and runs that program in
// its own process, loading the program's assemblies from the program's folder.
using System.Reflection;
using System.Runtime.Loader;

var rest = new List<string>(args);
if (rest.Count > 0 && rest[0] == "exec")
{
    rest.RemoveAt(0);
}
while (rest.Count > 1 && rest[0].StartsWith("--", StringComparison.Ordinal))
{
    rest.RemoveRange(0, 2);
}
if (rest.Count == 0)
{
    Console.Error.WriteLine("usage: StandInGame [exec [--option value]...] program.dll [arguments]");
    return 2;
}

var program = Path.GetFullPath(rest[0]);
var folder = Path.GetDirectoryName(program)!;
AssemblyLoadContext.Default.Resolving += (context, name) =>
{
    var candidate = Path.Combine(folder, name.Name + ".dll");
    return File.Exists(candidate) ? context.LoadFromAssemblyPath(candidate) : null;
};
var entry = AssemblyLoadContext.Default.LoadFromAssemblyPath(program).EntryPoint
    ?? throw new InvalidOperationException(program + " has no entry point");
var result = entry.Invoke(null, entry.GetParameters().Length == 0 ? null : new object[] { rest.Skip(1).ToArray() });
return result is int code ? code : 0;
