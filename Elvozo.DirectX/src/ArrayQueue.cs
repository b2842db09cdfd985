/*
 * A fill-then-drain queue. Every Enqueue must come before the first TryDequeue. After that,
 * several threads can drain it at once, each claiming its own slot through an atomic increment of
 * the read index. Clear rewinds both indices so the array is reused.
 */
using System;
using System.Threading;

internal class ArrayQueue<T>
{
    private T[] _items;
    private int _readIndex;
    private int _writeIndex;

    public int Count
    {
        // Each failed TryDequeue still moves _readIndex past _writeIndex, so the difference can go
        // negative and is clamped to zero.
        get { return Math.Max(0, _writeIndex - _readIndex); }
    }

    public bool IsEmpty
    {
        get { return _writeIndex - _readIndex <= 0; }
    }

    public ArrayQueue(int initialCapacity)
    {
        _items = new T[initialCapacity];
    }

    public void Clear()
    {
        _readIndex = 0;
        _writeIndex = 0;
    }

    public void Enqueue(T item)
    {
        if (_readIndex != 0)
            throw new Exception("All Enqueue calls must be done before any Dequeue call is done.");

        if (_writeIndex == _items.Length)
        {
            // double the size of the array, but grow by at least 4 items
            int newSize = _items.Length * 2;
            // Capacity 2 doubles to 4, which is under 2 + 4, so it grows to 6; capacity 10 grows
            // to 20.
            if (newSize < _items.Length + 4)
                newSize = _items.Length + 4;

            Array.Resize(ref _items, newSize);
        }

        _items[_writeIndex] = item;
        _writeIndex++;
    }

    public bool Peek(out T item)
    {
        if (_readIndex >= _writeIndex)
        {
            item = default(T);
            return false;
        }

        item = _items[_readIndex];
        return true;
    }

    public bool TryDequeue(out T item)
    {
        int index = Interlocked.Increment(ref _readIndex) - 1;

        if (index >= _writeIndex)
        {
            item = default(T);
            return false;
        }

        item = _items[index];
        return true;
    }
}
