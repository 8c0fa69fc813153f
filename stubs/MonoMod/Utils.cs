// Stand-in for MonoMod.Utils: DynamicMethodDefinition (a Cecil copy of a method's signature to edit) and the
// reflection helpers the plugin calls. Nothing is compiled: the stand-in has no IL-to-machine-code step.
using System;
using System.Linq;
using System.Reflection;
using Mono.Cecil;

namespace MonoMod.Utils
{
    public class DynamicMethodDefinition : IDisposable
    {
        public MethodBase OriginalMethod { get; private set; }
        public ModuleDefinition Module { get; }
        public MethodDefinition Definition { get; }

        // A static method in a type and module of its own, with the original's parameters (an instance method's "this" first).
        public DynamicMethodDefinition(MethodBase method)
        {
            OriginalMethod = method ?? throw new ArgumentNullException(nameof(method));
            Module = ModuleDefinition.CreateModule("DMD<" + method.Name + ">", ModuleKind.Dll);
            Type returnType = method is MethodInfo info ? info.ReturnType : typeof(void);
            // The definition gets only the signature and no body, whereas MonoMod copies the
            // original method's IL into it.
            Definition = new MethodDefinition(method.Name, Mono.Cecil.MethodAttributes.Public | Mono.Cecil.MethodAttributes.Static, Module.ImportReference(returnType));
            var type = new TypeDefinition("", "DMD<" + method.Name + ">", Mono.Cecil.TypeAttributes.Public | Mono.Cecil.TypeAttributes.Abstract | Mono.Cecil.TypeAttributes.Sealed);
            Module.Types.Add(type);
            type.Methods.Add(Definition);
            if (!method.IsStatic)
            {
                Definition.Parameters.Add(new ParameterDefinition("this", Mono.Cecil.ParameterAttributes.None, Module.ImportReference(method.DeclaringType)));
            }
            foreach (ParameterInfo parameter in method.GetParameters())
            {
                Definition.Parameters.Add(new ParameterDefinition(parameter.Name, (Mono.Cecil.ParameterAttributes)parameter.Attributes, Module.ImportReference(parameter.ParameterType)));
            }
        }

        /// <summary>
        /// Always throws here, unlike MonoMod, where Generate compiles the edited definition into a
        /// callable method.
        /// </summary>
        public MethodInfo Generate() => throw new NotSupportedException($"The MonoMod stand-in can't compile IL ({Definition.FullName})");

        public void Dispose() => Module.Dispose();
    }

    public static class Extensions
    {
        public static T CreateDelegate<T>(this MethodBase method) where T : Delegate => (T)Delegate.CreateDelegate(typeof(T), (MethodInfo)method);

        public static bool Is(this MemberReference member, MemberInfo other) =>
            member.Name == other.Name && (other is Type type ? member.FullName == type.FullName.Replace('+', '/') : member.DeclaringType.Is(other.DeclaringType));

        public static FieldDefinition FindField(this TypeDefinition type, string name) => type.Fields.FirstOrDefault(f => f.Name == name);

        public static Type ResolveReflection(this TypeReference type) =>
            AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(type.FullName.Replace('/', '+'))).FirstOrDefault(t => t != null);
    }
}
