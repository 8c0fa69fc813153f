// Build step: Publicizer.exe <mscorlib.dll> <out.dll> [public] writes the copy of Mono's mscorlib
// that the parts compile against. Mono marks ReadOnlySpan's indexer read-only on its getter alone,
// which the compiler refuses; the copy drops that mark, so the getter reads as a plain reference
// with the very signature Mono has at run time. With "public", fields, methods
// and nested types are made public as well (ItemStatistics.Unsafe reads Dictionary and List storage); top-level
// types keep their visibility.
using System.IO;
using System.Linq;
using Mono.Cecil;

class Program
{
    static void Main(string[] args)
    {
        var assembly = AssemblyDefinition.ReadAssembly(args[0]);
        var module = assembly.MainModule;

        var indexer = module.GetType("System.ReadOnlySpan`1").Properties.Single(a => a.Name == "Item");
        indexer.GetMethod.MethodReturnType.CustomAttributes.Clear();

        if (args.Length > 2 && args[2] == "public")
        {
            foreach (var type in module.GetTypes())
            {
                if (type.IsNested)
                {
                    type.IsNestedPublic = true;
                }
                foreach (var field in type.Fields)
                {
                    field.IsPublic = true;
                }
                foreach (var method in type.Methods)
                {
                    method.IsPublic = true;
                }
            }
        }
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(args[1])));
        assembly.Write(args[1]);
    }
}
