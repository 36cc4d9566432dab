// Stand-in for Il2CppInterop, which wraps the game's native Il2Cpp objects for .NET. Here every
// object is a plain .NET object with a pointer of its own.
using System;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        private static long last_pointer;
        public IntPtr Pointer { get; } = new(Interlocked.Increment(ref last_pointer));
        public T TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public sealed class Il2CppArrayBase<T>(T[] items)
    {
        public int Length => items.Length;
        public T this[int index] => items[index];
    }
}

namespace Il2CppInterop.Runtime
{
    public static class Il2CppType
    {
        public static Type Of<T>() => typeof(T);
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    /// <summary>Main.cs imports this namespace and calls nothing in it.</summary>
    public static class ClassInjector { }
}
