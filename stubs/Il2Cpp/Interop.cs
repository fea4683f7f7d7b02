// Stand-in for Il2CppInterop, the bridge between the game's IL2CPP objects and managed code: every
// object has a Pointer of its own and casts; the arrays wrap plain arrays.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        private static long _next = 0x10000;

        public Il2CppObjectBase() => Pointer = NewPointer();

        public IntPtr Pointer { get; internal set; }

        internal static IntPtr NewPointer() => (IntPtr)Interlocked.Add(ref _next, 16);

        /// <summary>
        /// This casts by managed type alone, unlike Il2CppInterop, which checks the native object's
        /// class and can cast a wrapper made as a base type to its derived type; here such a cast
        /// throws, and TryCast gives null.
        /// </summary>
        public T Cast<T>() where T : class =>
            this as T ?? throw new InvalidCastException($"{GetType().Name} is not a {typeof(T).Name}");

        public T TryCast<T>() where T : class => this as T;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppArrayBase<T> : Il2CppObjectBase, IEnumerable<T>
    {
        internal T[] Items;

        protected Il2CppArrayBase(T[] items) => Items = items;

        public int Length => Items.Length;

        public T this[int index]
        {
            get => Items[index];
            set => Items[index] = value;
        }

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)Items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => Items.GetEnumerator();

        public static implicit operator T[](Il2CppArrayBase<T> array) => array?.Items;
    }

    public class Il2CppStructArray<T> : Il2CppArrayBase<T>
    {
        public Il2CppStructArray(long size) : base(new T[size]) { }
        public Il2CppStructArray(T[] items) : base(items) { }

        public static implicit operator Il2CppStructArray<T>(T[] items) => items == null ? null : new(items);
    }

    public class Il2CppReferenceArray<T> : Il2CppArrayBase<T>
    {
        public Il2CppReferenceArray(long size) : base(new T[size]) { }
        public Il2CppReferenceArray(T[] items) : base(items) { }

        public static implicit operator Il2CppReferenceArray<T>(T[] items) => items == null ? null : new(items);
    }
}

namespace Il2CppInterop.Runtime
{
    public static class Il2CppType
    {
        public static Il2CppSystem.Type Of<T>() => new(typeof(T));
    }
}

namespace Il2CppInterop.Runtime.Runtime
{
    internal static class Il2CppRuntime { }
}
