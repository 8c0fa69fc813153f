using System;
using System.Reflection;

namespace ItemStatistics
{
    public readonly struct ChainContext : IDisposable
    {
        private readonly ProcChain prev;
        
        public ChainContext(ProcChain value)
        {
            prev = CurrentContext.proc_chain;
            CurrentContext.proc_chain = value;
        }

        public ChainContext() : this(ProcChain.empty) { }

        public void Dispose()
        {
            CurrentContext.proc_chain = prev;
        }

        public override string ToString() => "current_static_chain: " + CurrentContext.proc_chain;

        internal static ConstructorInfo constructor0 => typeof(ChainContext).GetConstructor(Type.EmptyTypes);
        internal static ConstructorInfo constructor1 => typeof(ChainContext).GetConstructor(new[] { typeof(ProcChain) });
    }
}
