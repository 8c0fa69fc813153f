/*
 * [Hook] marks a class to scan, and on its static methods either a generator to call (bare) or a
 * hook on the named game method: an IL hook when the method takes one ILContext, otherwise an On
 * hook whose first parameter is the orig delegate. ScanAndApply goes class by class, method by
 * method in declaration order, logs a hook that fails before going on, and sums up at the end.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using MonoMod.Cil;

namespace Lanrania
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true)]
    internal class HookAttribute : Attribute
    {
        readonly Type type;
        readonly string method;
        readonly Type[] parameterTypes;

        public HookAttribute()
        {
        }

        public HookAttribute(Type type, string method, params Type[] parameterTypes)
        {
            this.type = type;
            this.method = method;
            this.parameterTypes = parameterTypes;
        }

        internal static void ScanAndApply()
        {
            int failed = 0;
            foreach (var hookClass in typeof(HookAttribute).Assembly.GetTypes().Where(a => a.IsDefined(typeof(HookAttribute), false)))
            {
                var methods = hookClass.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.DeclaredOnly)
                    .OrderBy(a => a.MetadataToken);
                foreach (var method in methods)
                {
                    foreach (var hook in method.GetCustomAttributes<HookAttribute>())
                    {
                        try
                        {
                            hook.Apply(method);
                        }
                        catch (Exception e)
                        {
                            log.error($"Failed to apply hook {hookClass.Name}.{method.Name}\n{e}");
                            failed++;
                        }
                    }
                }
            }
            log.info($"{HookManager.hooks.Count} hooks applied, {failed} failed");
        }

        void Apply(MethodInfo hook)
        {
            if (type is null)
            {
                hook.Invoke(null, null);
                return;
            }

            var target = HookManager.GetMethod(type, method, parameterTypes);
            var parameters = hook.GetParameters();
            if (parameters.Length == 1 && parameters[0].ParameterType == typeof(ILContext))
            {
                HookManager.Hook(target, (ILContext.Manipulator)Delegate.CreateDelegate(typeof(ILContext.Manipulator), hook));
            }
            else
            {
                var delegateType = Expression.GetDelegateType(parameters.Select(a => a.ParameterType).Append(hook.ReturnType).ToArray());
                HookManager.Hook(target, Delegate.CreateDelegate(delegateType, hook));
            }
        }
    }
}
