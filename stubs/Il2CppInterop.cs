// Stand-in for Il2CppInterop, which no registry serves: the wrapper base that every native game
// object derives from, and the struct array the plugin hands to the engine.
using System;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        private static long nextPointer;

        /// <summary>A zero pointer stands for a new native object, which gets an address of its own.</summary>
        public Il2CppObjectBase(IntPtr pointer = default) =>
            Pointer = pointer != IntPtr.Zero ? pointer : new IntPtr(Interlocked.Increment(ref nextPointer) * 16);

        public IntPtr Pointer { get; }

        public T TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppStructArray<T> where T : struct
    {
        private readonly T[] items;

        public Il2CppStructArray(long size) => items = new T[size];

        public T this[int index] { get => items[index]; set => items[index] = value; }
    }
}
