// Stand-in for Il2CppInterop's managed views of IL2CPP arrays (not the interop layer): a plain
// managed array copied in and out, as the real arrays live in native memory.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    /// <summary>
    /// Elements live in a managed array that the indexer and enumerator use directly, while
    /// building from a T[] and converting back to T[] each clone it, so later writes on either side
    /// stay apart.
    /// </summary>
    public abstract class Il2CppArrayBase<T> : Il2CppObjectBase, IEnumerable<T>
    {
        internal readonly T[] Items;

        protected Il2CppArrayBase(T[] items) => Items = items;

        public int Length => Items.Length;

        public T this[int index]
        {
            get => Items[index];
            set => Items[index] = value;
        }

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)Items).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => Items.GetEnumerator();

        public static implicit operator T[](Il2CppArrayBase<T> array) => array == null ? null : (T[])array.Items.Clone();
    }

    public class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : Il2CppObjectBase
    {
        public Il2CppReferenceArray(long size) : base(new T[size])
        {
        }

        public Il2CppReferenceArray(T[] items) : base((T[])items.Clone())
        {
        }

        public static implicit operator Il2CppReferenceArray<T>(T[] items) => items == null ? null : new(items);
    }

    public class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : unmanaged
    {
        public Il2CppStructArray(long size) : base(new T[size])
        {
        }

        public Il2CppStructArray(T[] items) : base((T[])items.Clone())
        {
        }

        public static implicit operator Il2CppStructArray<T>(T[] items) => items == null ? null : new(items);
    }
}
