/*
 * Keeps a stack of reusable T instances, filled with capacity new items by the constructor.
 * Acquire pops one and Release pushes it back, while ActiveCount counts items handed out minus
 * items returned. An optional reset action runs either on release or on acquire.
 */
using System;

internal class ObjectPool<T> where T : class, new()
{
    private readonly System.Collections.Generic.Stack<T> _pool;
    private readonly Action<T>? _resetAction;
    private readonly bool _resetOnRelease;
    private readonly bool _resetOnEveryAcquire;

    private int _itemsInUse;

    public int AvailableCount => _pool.Count;

    public int ActiveCount
    {
        get => _itemsInUse;
        private set => _itemsInUse = value;
    }


    public ObjectPool(int capacity, Action<T>? resetAction = null, bool resetOnRelease = false, bool resetOnEveryAcquire = true)
    {
        _resetAction = resetAction;
        _resetOnRelease = resetOnRelease;
        _resetOnEveryAcquire = resetOnEveryAcquire;
        
        _pool = new System.Collections.Generic.Stack<T>(capacity);
        AddNewItems(capacity);
    }

    public T Acquire()
    {
        return Acquire(out _);
    }

    public T Acquire(out bool requireGrow)
    {
        // An empty pool grows by exactly one new item, so Acquire never fails, and the caller
        // learns of the growth through requireGrow.
        if (_pool.Count == 0)
        {
            AddNewItems(1);
            requireGrow = true;
        }
        else
        {
            requireGrow = false;
        }

        var result = _pool.Pop();
        _itemsInUse++;

        // Acquire-time reset is skipped when resetting on release; with resetOnEveryAcquire false,
        // only a freshly created item is reset.
        if (_resetAction != null && !_resetOnRelease && (_resetOnEveryAcquire || requireGrow))
            _resetAction(result);

        return result;
    }

    public void Release(T item)
    {
        if (_resetAction != null && _resetOnRelease)
            _resetAction(item);

        _pool.Push(item);
        _itemsInUse--;
    }

    public void Trim(int capacity)
    {
        // Surplus idle items are dropped, and ActiveCount is left unchanged.
        while (_pool.Count > capacity)
        {
            _pool.Pop();
        }

        _pool.TrimExcess();
    }

    private void AddNewItems(int count)
    {
        for (var i = 0; i < count; i++)
        {
            _pool.Push(new T());
        }
    }
}
