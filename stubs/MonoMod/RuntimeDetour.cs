// Stand-in for MonoMod.RuntimeDetour: Hook keeps, per source method, a chain of hooks in DetourConfig order;
// stand-in game methods run their body through Hook.Run, so the hooks run around it with a working orig.
// ILHook keeps its manipulator and runs nothing (the stand-in game has none of the game's IL).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.ExceptionServices;
using MonoMod.Cil;

namespace MonoMod.RuntimeDetour
{
    public class DetourConfig
    {
        public string Id { get; }
        public int? Priority { get; }
        public IEnumerable<string> Before { get; }
        public IEnumerable<string> After { get; }

        public DetourConfig(string id, int? priority = null, IEnumerable<string> before = null, IEnumerable<string> after = null)
        {
            Id = id;
            Priority = priority;
            Before = before ?? Array.Empty<string>();
            After = after ?? Array.Empty<string>();
        }
    }

    public class Hook : IDisposable
    {
        // Chains keyed by method handle, so GetCurrentMethod() inside a method and reflection lookups of it match.
        private static readonly Dictionary<RuntimeMethodHandle, List<Hook>> chains = new Dictionary<RuntimeMethodHandle, List<Hook>>();
        private static readonly Dictionary<Type, Func<Step, Delegate>> origFactories = new Dictionary<Type, Func<Step, Delegate>>();
        private static int applied;

        private readonly int order;

        public MethodBase Source { get; }
        public Delegate Target { get; }
        public DetourConfig Config { get; }

        public Hook(MethodBase source, Delegate target) : this(source, target, null)
        {
        }

        /// <summary>
        /// The hook runs only when the source's body is routed through Run, so a source that does
        /// not call Run is never detoured; MonoMod patches the method itself, so every call to it
        /// goes through the hook.
        /// </summary>
        public Hook(MethodBase source, Delegate target, DetourConfig config)
        {
            Source = source ?? throw new ArgumentNullException(nameof(source));
            Target = target ?? throw new ArgumentNullException(nameof(target));
            Config = config;
            // The hook takes orig, then the source's instance (if any) and parameters.
            Type[] expected = (source.IsStatic ? Type.EmptyTypes : new[] { source.DeclaringType }).Concat(source.GetParameters().Select(p => p.ParameterType)).ToArray();
            Type[] given = target.Method.GetParameters().Skip(1).Select(p => p.ParameterType).ToArray();
            if (given.Length != expected.Length || given.Where((t, i) => !t.IsAssignableFrom(expected[i])).Any())
            {
                throw new ArgumentException($"Hook {target.Method} does not match {source.DeclaringType}.{source.Name}");
            }
            lock (chains)
            {
                order = applied++;
                if (!chains.TryGetValue(source.MethodHandle, out List<Hook> chain))
                {
                    chains[source.MethodHandle] = chain = new List<Hook>();
                }
                chain.Add(this);
                Sort(chain);
            }
        }

        public void Dispose()
        {
            lock (chains)
            {
                if (chains.TryGetValue(Source.MethodHandle, out List<Hook> chain))
                {
                    chain.Remove(this);
                }
            }
        }

        /// <summary>Runs <paramref name="body"/> with <paramref name="args"/> through the hooks of <paramref name="source"/>.</summary>
        public static object Run(MethodBase source, Delegate body, params object[] args)
        {
            Hook[] chain;
            lock (chains)
            {
                chain = chains.TryGetValue(source.MethodHandle, out List<Hook> list) ? list.ToArray() : Array.Empty<Hook>();
            }
            return new Step(chain, 0, body).Invoke(args);
        }

        // Outermost first: by priority (higher first), then the last applied first; then before/after move hooks.
        private static void Sort(List<Hook> chain)
        {
            List<Hook> pending = chain.OrderByDescending(h => h.Config?.Priority ?? 0).ThenByDescending(h => h.order).ToList();
            chain.Clear();
            while (pending.Count > 0)
            {
                Hook next = pending.FirstOrDefault(h => !pending.Any(g => g != h && MustPrecede(g, h))) ?? pending[0];
                pending.Remove(next);
                chain.Add(next);
            }
        }

        private static bool MustPrecede(Hook first, Hook second)
        {
            bool Names(IEnumerable<string> ids, Hook other) => ids != null && ids.Any(id => id == "*" || (id == other.Config?.Id && id != null));
            bool firstBefore = Names(first.Config?.Before, second) || Names(second.Config?.After, first);
            bool secondBefore = Names(second.Config?.Before, first) || Names(first.Config?.After, second);
            return firstBefore && !secondBefore;
        }

        private static Delegate MakeOrig(Type type, Step next)
        {
            Func<Step, Delegate> factory;
            lock (origFactories)
            {
                if (!origFactories.TryGetValue(type, out factory))
                {
                    origFactories[type] = factory = BuildOrigFactory(type);
                }
            }
            return factory(next);
        }

        // step => (a, b, ...) => { var args = new object[] { a, b, ... }; var r = step.Invoke(args); copy back ref args; return (R)r; }
        private static Func<Step, Delegate> BuildOrigFactory(Type type)
        {
            MethodInfo invoke = type.GetMethod("Invoke");
            ParameterExpression step = Expression.Parameter(typeof(Step), "step");
            ParameterExpression[] parameters = invoke.GetParameters().Select(p => Expression.Parameter(p.ParameterType, p.Name)).ToArray();
            ParameterExpression args = Expression.Variable(typeof(object[]), "args");
            ParameterExpression result = Expression.Variable(typeof(object), "result");
            var body = new List<Expression>
            {
                Expression.Assign(args, Expression.NewArrayInit(typeof(object), parameters.Select(p => Expression.Convert(p, typeof(object))))),
                Expression.Assign(result, Expression.Call(step, typeof(Step).GetMethod(nameof(Step.Invoke)), args)),
            };
            for (int i = 0; i < parameters.Length; i++)
            {
                if (parameters[i].IsByRef)
                {
                    body.Add(Expression.Assign(parameters[i], Expression.Convert(Expression.ArrayIndex(args, Expression.Constant(i)), parameters[i].Type)));
                }
            }
            body.Add(invoke.ReturnType == typeof(void) ? (Expression)Expression.Empty() : Expression.Convert(result, invoke.ReturnType));
            LambdaExpression orig = Expression.Lambda(type, Expression.Block(invoke.ReturnType, new[] { args, result }, body), parameters);
            return Expression.Lambda<Func<Step, Delegate>>(Expression.Convert(orig, typeof(Delegate)), step).Compile();
        }

        // One link of a chain: calls hook [index] with an orig for the rest, or the body past the last hook.
        private sealed class Step
        {
            private readonly Hook[] chain;
            private readonly int index;
            private readonly Delegate body;

            public Step(Hook[] chain, int index, Delegate body)
            {
                this.chain = chain;
                this.index = index;
                this.body = body;
            }

            public object Invoke(object[] args)
            {
                if (index >= chain.Length)
                {
                    return Call(body, args);
                }
                Delegate target = chain[index].Target;
                Type origType = target.Method.GetParameters()[0].ParameterType;
                object[] hookArgs = new object[args.Length + 1];
                hookArgs[0] = MakeOrig(origType, new Step(chain, index + 1, body));
                Array.Copy(args, 0, hookArgs, 1, args.Length);
                object result = Call(target, hookArgs);
                Array.Copy(hookArgs, 1, args, 0, args.Length);
                return result;
            }

            private static object Call(Delegate target, object[] args)
            {
                try
                {
                    return target.DynamicInvoke(args);
                }
                catch (TargetInvocationException e) when (e.InnerException != null)
                {
                    ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                    throw;
                }
            }
        }
    }

    public class ILHook : IDisposable
    {
        public MethodBase Method { get; }
        public ILContext.Manipulator Manipulator { get; }

        public ILHook(MethodBase method, ILContext.Manipulator manipulator) : this(method, manipulator, null)
        {
        }

        /// <summary>
        /// The manipulator and config are only stored and never run, so the method's IL never
        /// changes; MonoMod's ILHook applies the manipulator to the method body when the hook is
        /// applied.
        /// </summary>
        public ILHook(MethodBase method, ILContext.Manipulator manipulator, DetourConfig config)
        {
            Method = method;
            Manipulator = manipulator;
        }

        /// <summary>
        /// An empty body that undoes nothing, unlike MonoMod, where disposing an ILHook restores
        /// the method's original IL.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
