// Stand-in for the IL2CPP interop layer (Il2CppInterop) that the mod loader puts between a plug-in and
// the game: every engine and game object is a wrapper with a native pointer of its own. Here the
// "pointer" is a number handed out once per object, and the arrays and lists are managed ones.
using System;
using System.Threading;

namespace Il2CppInterop.Runtime
{
    public class Il2CppObjectBase
    {
        private static long last;

        public IntPtr Pointer { get; private set; } = Next();

        private static IntPtr Next() => (IntPtr)Interlocked.Increment(ref last);

        public T TryCast<T>() where T : Il2CppObjectBase => this as T;

        public T Cast<T>() where T : Il2CppObjectBase =>
            this as T ?? throw new InvalidCastException($"{GetType().Name} is not a {typeof(T).Name}");

        // A copy with a pointer of its own, for the engine's Instantiate.
        internal Il2CppObjectBase Copy()
        {
            var c = (Il2CppObjectBase)MemberwiseClone();
            c.Pointer = Next();
            return c;
        }
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppStructArray<T> where T : struct
    {
        private readonly T[] items;
        public Il2CppStructArray(long length) { items = new T[length]; }
        public T this[int i] { get => items[i]; set => items[i] = value; }
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : System.Collections.Generic.List<T> { }
}
