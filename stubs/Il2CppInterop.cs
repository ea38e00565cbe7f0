// Stand-in for Il2CppInterop's array wrappers, here plain views over a managed array.
namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppArrayBase<T>
    {
        private readonly T[] _items;
        /// <summary>
        /// Keeps the caller's array, which Il2CppInterop copies into native memory, so indexer
        /// writes here change it too.
        /// </summary>
        protected Il2CppArrayBase(T[] items) { _items = items ?? new T[0]; }
        public int Length => _items.Length;
        public T this[int index] { get => _items[index]; set => _items[index] = value; }
        public T[] ToArray() => (T[])_items.Clone();
    }

    public sealed class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : class
    {
        public Il2CppReferenceArray(T[] items) : base(items) { }
    }

    public sealed class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : struct
    {
        public Il2CppStructArray(T[] items) : base(items) { }
    }
}

// Namespaces that the mod imports but takes nothing from.
namespace Il2CppInterop.Runtime { internal sealed class Placeholder { } }
namespace Il2CppInterop.Runtime.InteropTypes { internal sealed class Placeholder { } }
namespace Il2CppInterop.Runtime.Attributes { internal sealed class Placeholder { } }
namespace Il2CppInterop.Runtime.Injection { internal sealed class Placeholder { } }
