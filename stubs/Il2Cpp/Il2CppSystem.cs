// Stand-in for Il2CppSystem, the game's own copy of the .NET base types: List, Tuple and Type,
// wrapping the managed ones.
using System.Collections;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppSystem
{
    public class Object : Il2CppObjectBase { }

    public class Type : Object
    {
        public Type(System.Type type) => Managed = type;

        public System.Type Managed { get; }
        public string Name => Managed.Name;
        public string FullName => Managed.FullName;
    }

    public class Tuple<T1, T2> : Object
    {
        public Tuple(T1 item1, T2 item2)
        {
            Item1 = item1;
            Item2 = item2;
        }

        public T1 Item1 { get; }
        public T2 Item2 { get; }
    }
}

namespace Il2CppSystem.Collections.Generic
{
    /// <summary>
    /// This list implements the managed IEnumerable&lt;T&gt;, so LINQ runs on it here; the
    /// interop's generated Il2Cpp list does not, so LINQ calls that work against this stub may not
    /// build against the game.
    /// </summary>
    public class List<T> : Object, IEnumerable<T>
    {
        internal readonly System.Collections.Generic.List<T> Items;

        public List() => Items = new();
        public List(int capacity) => Items = new(capacity);
        internal List(IEnumerable<T> items) => Items = new(items);

        public int Count => Items.Count;

        public T this[int index]
        {
            get => Items[index];
            set => Items[index] = value;
        }

        public void Add(T item) => Items.Add(item);
        public void Insert(int index, T item) => Items.Insert(index, item);
        public bool Remove(T item) => Items.Remove(item);
        public void RemoveAt(int index) => Items.RemoveAt(index);
        public bool Contains(T item) => Items.Contains(item);
        public int IndexOf(T item) => Items.IndexOf(item);
        public void Clear() => Items.Clear();
        public void AddRange(IEnumerable<T> items) => Items.AddRange(items);
        public T[] ToArray() => Items.ToArray();

        public IEnumerator<T> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => Items.GetEnumerator();
    }
}
