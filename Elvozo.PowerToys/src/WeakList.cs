using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Threading;

/// <summary>
/// WeakList holds a list of objects that are only weakly referenced in this list.
/// It has Add method to add a new item to the end of the list.
/// It has PruneDead that removes entries whose items are no longer alive.
/// It has Remove method to remove any item in the list and return bool value whether the item was removed.
/// </summary>
/// <typeparam name="T"></typeparam>
internal class WeakList<T>
    where T : class
{
    private WeakNode _firstEntry;
    private WeakNode _lastEntry;

    private int _count;

    /// <summary>
    /// Gets the count of entries in the list (including those whose items are no longer alive).
    /// </summary>
    public int Count
    {
        get { return _count; }
        private set { _count = value; }
    }

    /// <summary>
    /// Adds an item to the end of the list
    /// </summary>
    /// <param name="item">Item to add</param>
    public void Add(T item)
    {
        var entry = new WeakNode(item);

        if (_lastEntry != null)
        {
            _lastEntry.next = entry;
            entry.previous = _lastEntry;
        }
        else
        {
            _firstEntry = entry;
        }

        _lastEntry = entry;

        Count++;
    }

    /// <summary>
    /// Removes the specified item and returns true if item was removed. If item was not found return false.
    /// </summary>
    /// <param name="item">Item to remove</param>
    /// <returns>true if item was removed; otherwise false</returns>
    public bool Remove(T item)
    {
        WeakNode foundEntry = GetEntry(item);
        if (foundEntry != null)
        {
            RemoveEntry(foundEntry);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Removes all the items in the list that satisfy the specified match.
    /// </summary>
    /// <param name="match">Match expression</param>
    /// <returns>Number of removed item</returns>
    public int RemoveAll(Predicate<T> match)
    {
        if (match == null)
            throw new ArgumentNullException("match");

        int count = 0;

        var currentEntry = _firstEntry;
        while (currentEntry != null)
        {
            var item = currentEntry.Value;
            bool removeEntry = item == null;
            if (!removeEntry)
                removeEntry = match(item);

            if (removeEntry)
            {
                RemoveEntry(currentEntry);
                count++;
            }

            currentEntry = currentEntry.next;
        }

        return count;
    }

    /// <summary>
    /// Gets an IEnumerable for enumerating over items in the list
    /// </summary>
    public IEnumerable<T> Enumerate(bool removeNullEntries = true)
    {
        WeakNode currentEntry = _firstEntry;

        while (currentEntry != null)
        {
            var item = currentEntry.Value;
            if (item != null)
            {
                yield return item;
            }
            else
            {
                if (removeNullEntries)
                    RemoveEntry(currentEntry);
            }

            currentEntry = currentEntry.next;
        }
    }

    /// <summary>
    /// ForEach allows performing an Action for each item in the list.
    /// </summary>
    /// <param name="action">Action to perform</param>
    /// <param name="removeNullEntries">true if entries that point null should be removed</param>
    public void ForEach(Action<T> action, bool removeNullEntries = true)
    {
        if (action == null)
            throw new ArgumentNullException("action");

        WeakNode currentEntry = _firstEntry;

        while (currentEntry != null)
        {
            var item = currentEntry.Value;
            if (item != null)
            {
                action(item);
            }
            else
            {
                if (removeNullEntries)
                    RemoveEntry(currentEntry);
            }

            currentEntry = currentEntry.next;
        }
    }
    
    /// <summary>
    /// Removes entries with null (elements that are no longer alive).
    /// </summary>
    public void PruneDead()
    {
            var currentEntry = _firstEntry;

            while (currentEntry != null)
            {
                if (currentEntry.Value == null)
                {
                    RemoveEntry(currentEntry);
                }

                currentEntry = currentEntry.next;
            }
        
    }

    /// <summary>
    /// Clears all the items in the list.
    /// </summary>
    public void Clear()
    {
        _firstEntry = _lastEntry = null;
        Count = 0;
    }


    /// <summary>
    /// Removes the entry from the list.
    /// </summary>
    /// <param name="entry">Entry to remove</param>
    private void RemoveEntry(WeakNode entry)
    {
        if (entry == null)
            throw new ArgumentNullException("entry");

        if (entry.previous != null)
        {
            entry.previous.next = entry.next;
        }

        if (entry.next != null)
        {
            entry.next.previous = entry.previous;
        }

        if (ReferenceEquals(entry, _firstEntry))
            _firstEntry = _firstEntry.next;

        if (ReferenceEquals(entry, _lastEntry))
            _lastEntry = _lastEntry.previous;

        Count--;
    }

    // Returns the entry that references the item. If the item entry was not found the method returns null.
    private WeakNode GetEntry(T item)
    {
        if (item == null)
            throw new ArgumentNullException("item");

        var currentEntry = _firstEntry;
        while (currentEntry != null)
        {
            var entryItem = currentEntry.Value;
            if (entryItem == null)
            {
                RemoveEntry(currentEntry);
            }
            else if (ReferenceEquals(item, entryItem))
            {
                return currentEntry;
            }

            currentEntry = currentEntry.next;
        }

        return null;
    }

    private class WeakNode
    {
        private readonly WeakReference _weakReference;

        public WeakNode previous;
        public WeakNode next;

        public T Value
        {
            get { return _weakReference.Target as T; }
        }

        public WeakNode(T item)
        {
            if (item == null)
                throw new ArgumentNullException(StringResources.Lookup("", 62496));

            _weakReference = new WeakReference(item);
        }
    }
}
