// Build step: Publicizer.exe <in.dll> <out.dll> writes a copy of in.dll whose fields, methods and
// nested types are public; top-level types keep their visibility.
using Mono.Cecil;

class Program
{
    static void Main(string[] args)
    {
        var assembly = AssemblyDefinition.ReadAssembly(args[0]);
        foreach (var type in assembly.MainModule.GetTypes())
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
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(args[1])));
        assembly.Write(args[1]);
    }
}
