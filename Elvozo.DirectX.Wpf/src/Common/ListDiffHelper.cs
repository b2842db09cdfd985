using System;
using System.Collections.Generic;

namespace Elvozo.DirectX.Common
{
    /// <summary>
    /// ListDiffHelper keeps the previous state of a list of items (for example the Children of a Model3DGroup) together with a paired list of helper items
    /// (for example the SceneNodes created for the items) and compares a new state of the list with it.
    /// After GetCurrentDiff the result lists (Items2, States, ItemsHelper) have one entry for each item in the new list,
    /// and DeletedItems holds the helper items of the items that are no longer in the list.
    /// CopyItemsFromHelper makes the compared list the new previous state.
    /// </summary>
    /// <typeparam name="TItem">type of the compared items</typeparam>
    /// <typeparam name="THelper">type of the items paired with the compared items</typeparam>
    public class ListDiffHelper<TItem, THelper>
    {
        private List<TItem> _previousItems;
        private List<THelper> _previousHelperItems;

        /// <summary>Items of the last compared list.</summary>
        public List<TItem> Items2 { get; private set; }

        /// <summary>State of each item in the last compared list.</summary>
        public List<ComparedObjectState> States { get; private set; }

        /// <summary>For each item in the last compared list the helper item of the same item in the previous list (default when the item was added).</summary>
        public List<THelper> ItemsHelper { get; private set; }

        /// <summary>Helper items of the items that were in the previous list and are not in the compared list.</summary>
        public List<THelper> DeletedItems { get; private set; }

        /// <summary>Number of items in the last compared list.</summary>
        public int Count
        {
            get { return Items2.Count; }
        }

        public ListDiffHelper(IList<TItem> items, IList<THelper> helperItems)
        {
            _previousItems = items != null ? new List<TItem>(items) : null;
            _previousHelperItems = helperItems != null ? new List<THelper>(helperItems) : new List<THelper>();

            Items2 = new List<TItem>();
            States = new List<ComparedObjectState>();
            ItemsHelper = new List<THelper>();
            DeletedItems = new List<THelper>();
        }

        /// <summary>
        /// Compares the newItems with the previous list and returns the combined (ORed) state of all items (with Deleted when some items were removed).
        /// newStartIndex is set to the index of the first item that is not Equal.
        /// </summary>
        public ComparedObjectState GetCurrentDiff(IList<TItem> newItems, out int newStartIndex)
        {
            ClearResultLists();

            if (_previousItems == null || newItems == null)
            {
                newStartIndex = 0;
                return ComparedObjectState.NotDefined;
            }

            var comparer = EqualityComparer<TItem>.Default;

            int previousCount = _previousItems.Count;
            var isMatched = new bool[previousCount];

            var overallState = ComparedObjectState.None;
            newStartIndex = -1;

            int newCount = newItems.Count;
            for (int i = 0; i < newCount; i++)
            {
                var item = newItems[i];

                int previousIndex = -1;
                if (i < previousCount && !isMatched[i] && comparer.Equals(_previousItems[i], item))
                {
                    previousIndex = i;
                }
                else
                {
                    for (int j = 0; j < previousCount; j++)
                    {
                        if (!isMatched[j] && comparer.Equals(_previousItems[j], item))
                        {
                            previousIndex = j;
                            break;
                        }
                    }
                }

                ComparedObjectState state;
                THelper helperItem;

                if (previousIndex == -1)
                {
                    state = ComparedObjectState.Added;
                    helperItem = default(THelper);
                }
                else
                {
                    isMatched[previousIndex] = true;
                    state = previousIndex == i ? ComparedObjectState.Equal : ComparedObjectState.Moved;
                    helperItem = previousIndex < _previousHelperItems.Count ? _previousHelperItems[previousIndex] : default(THelper);
                }

                if (state != ComparedObjectState.Equal && newStartIndex == -1)
                    newStartIndex = i;

                Items2.Add(item);
                States.Add(state);
                ItemsHelper.Add(helperItem);

                overallState |= state;
            }

            for (int j = 0; j < previousCount; j++)
            {
                if (isMatched[j])
                    continue;

                if (j < _previousHelperItems.Count)
                    DeletedItems.Add(_previousHelperItems[j]);

                overallState |= ComparedObjectState.Deleted;
            }

            if (newStartIndex == -1)
                newStartIndex = newCount;

            return overallState;
        }

        /// <summary>
        /// Makes the last compared list and the specified helper items the previous state for the next comparison.
        /// </summary>
        public void CopyItemsFromHelper(IList<THelper> helperItems)
        {
            _previousItems = new List<TItem>(Items2);
            _previousHelperItems = helperItems != null ? new List<THelper>(helperItems) : new List<THelper>();
        }

        public void ClearResultLists()
        {
            Items2.Clear();
            States.Clear();
            ItemsHelper.Clear();
            DeletedItems.Clear();
        }
    }

    /// <summary>
    /// ChildrenComparer is the ListDiffHelper used for the children of a WPF object and the SceneNodes created for them.
    /// </summary>
    public class ChildrenComparer<TItem, TSceneNode> : ListDiffHelper<TItem, TSceneNode>, IDisposable
    {
        public ChildrenComparer(IList<TItem> items, IList<TSceneNode> sceneNodes)
            : base(items, sceneNodes)
        {
        }

        public int NewItemsCount { get { return Count; } }
        public List<ComparedObjectState> NewItemStates { get { return States; } }
        public List<TItem> NewItems { get { return Items2; } }
        public List<TSceneNode> NewSceneNodes { get { return ItemsHelper; } }
        public List<TSceneNode> RemovedSceneNodes { get { return DeletedItems; } }

        public ComparedObjectState Compare(IList<TItem> newItems, out int newIndex)
        {
            return GetCurrentDiff(newItems, out newIndex);
        }

        public void Sync(IList<TSceneNode> sceneNodes)
        {
            CopyItemsFromHelper(sceneNodes);
        }

        public void Dispose()
        {
            ClearResultLists();
            CopyItemsFromHelper(null);
        }
    }
}

namespace Elvozo.DirectX.Models
{
    using Elvozo.DirectX.Common;

    /// <summary>
    /// UpdateList is the ListDiffHelper used with the names of the update pass (for example Visual3D collection and their SceneNodes).
    /// </summary>
    public class UpdateList<TItem, TUpdate> : ListDiffHelper<TItem, TUpdate>
    {
        public UpdateList(IList<TItem> items, IList<TUpdate> updateItems)
            : base(items, updateItems)
        {
        }

        public int ResultListCount { get { return Count; } }
        public List<ComparedObjectState> ResultStates { get { return States; } }
        public List<TItem> ResultItems { get { return Items2; } }
        public List<TUpdate> ResultUpdateItems { get { return ItemsHelper; } }

        public ComparedObjectState CompareState(IList<TItem> newItems, out int fromIndex)
        {
            return GetCurrentDiff(newItems, out fromIndex);
        }

        public void FinishUpdate(IList<TUpdate> updateItems)
        {
            CopyItemsFromHelper(updateItems);
        }
    }
}
