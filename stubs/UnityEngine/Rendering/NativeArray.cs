// Stand-in for the Unity engine: Unity.Collections NativeArray (a managed array here) for raw texture data.
namespace Unity.Collections
{
    public struct NativeArray<T> where T : struct
    {
        readonly T[] _items;

        internal NativeArray(T[] items) { _items = items; }

        public int Length => _items != null ? _items.Length : 0;

        public T this[int index]
        {
            get => _items[index];
            set => _items[index] = value;
        }

        internal T[] Items => _items ?? new T[0];
    }
}
