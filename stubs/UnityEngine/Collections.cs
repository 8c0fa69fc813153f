// Stand-in for Unity.Collections, Unity.Collections.LowLevel.Unsafe, Unity.Jobs and Unity.Burst:
// NativeArray<T> over unmanaged memory, jobs that run Execute when their handle is completed, and
// a Burst runtime that has no compiled libraries to load.
using System;
using System.Runtime.InteropServices;
using Unity.Collections.LowLevel.Unsafe;

namespace Unity.Collections
{
    public enum Allocator
    {
        TempJob = 3,
        Persistent = 4,
    }

    /// <summary>
    /// A fixed-length array in unmanaged memory, so its pointer stays put and Reinterpret shares it.
    /// A default value is not created; Dispose frees the memory.
    /// </summary>
    public unsafe struct NativeArray<T> : IDisposable where T : unmanaged
    {
        internal void* buffer;
        int length;

        public NativeArray(int length, Allocator allocator)
        {
            buffer = (void*)Marshal.AllocHGlobal(Math.Max(1, length * sizeof(T)));
            this.length = length;
            UnsafeUtility.MemClear(buffer, (long)length * sizeof(T));
        }

        public int Length => length;

        public bool IsCreated => buffer != null;

        public T this[int index]
        {
            get => ((T*)buffer)[CheckIndex(index)];
            set => ((T*)buffer)[CheckIndex(index)] = value;
        }

        int CheckIndex(int index)
        {
            if ((uint)index >= (uint)length)
            {
                throw new IndexOutOfRangeException($"Index {index} is out of range of '{length}' Length.");
            }
            return index;
        }

        public NativeArray<U> Reinterpret<U>() where U : unmanaged
        {
            if (sizeof(U) != sizeof(T))
            {
                throw new InvalidOperationException($"Types {typeof(T)} and {typeof(U)} are different sizes");
            }
            return new NativeArray<U> { buffer = buffer, length = length };
        }

        public void Dispose()
        {
            if (buffer != null)
            {
                Marshal.FreeHGlobal((IntPtr)buffer);
                buffer = null;
            }
        }

        public Enumerator GetEnumerator() => new(this);

        public struct Enumerator
        {
            readonly NativeArray<T> array;
            int index;

            internal Enumerator(NativeArray<T> array)
            {
                this.array = array;
                index = -1;
            }

            public T Current => array[index];

            public bool MoveNext() => ++index < array.Length;
        }
    }
}

namespace Unity.Collections.LowLevel.Unsafe
{
    public static unsafe class UnsafeUtility
    {
        public static void MemClear(void* destination, long size)
        {
            byte* bytes = (byte*)destination;
            for (long i = 0; i < size; i++)
            {
                bytes[i] = 0;
            }
        }
    }

    public static unsafe class NativeArrayUnsafeUtility
    {
        public static void* GetUnsafePtr<T>(this NativeArray<T> nativeArray) where T : unmanaged => nativeArray.buffer;
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class NativeDisableUnsafePtrRestrictionAttribute : Attribute
    {
    }
}

namespace Unity.Jobs
{
    public interface IJob
    {
        void Execute();
    }

    /// <summary>
    /// A scheduled job; Complete runs it (once) on the calling thread.
    /// </summary>
    public struct JobHandle
    {
        internal Action run;

        public void Complete()
        {
            Action pending = run;
            run = null;
            pending?.Invoke();
        }
    }

    public static class IJobExtensions
    {
        public static JobHandle Schedule<T>(this T jobData) where T : struct, IJob => new() { run = () => jobData.Execute() };
    }
}

namespace Unity.Burst
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method)]
    public sealed class BurstCompileAttribute : Attribute
    {
    }

    public static class BurstRuntime
    {
        /// <summary>
        /// No Burst compiler exists here, so no compiled library can be loaded.
        /// </summary>
        public static bool LoadAdditionalLibrary(string pathToLib) => false;
    }
}

namespace Unity.Burst.Intrinsics
{
    /// <summary>
    /// The namespace is imported by the graph job; no intrinsic is called.
    /// </summary>
    public static class X86
    {
    }
}
