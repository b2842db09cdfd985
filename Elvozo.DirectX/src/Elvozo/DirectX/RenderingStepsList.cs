/*
 * Keeps rendering steps in order as a doubly linked chain whose links live on the steps themselves
 * (NextRenderingStep, PreviousRenderingStep, ParentStepsList), while the list stores only the
 * first and last step and a count. Every insertion ends in InsertFirst or InsertAfterNoValidation,
 * and every single-step removal ends in RemoveRenderingStep; these and Clear increment
 * modificationCount and then raise RenderingStepsListChanged. The enumerator captures
 * modificationCount and fails if the list changes while it runs. When a step is added, the list
 * initializes it with its scene if it has not been initialized yet. A step that already has a
 * parent list is rejected, so a step can be in only one list at a time.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Text;
using System.Windows.Media.Media3D;

namespace Elvozo.DirectX
{
    // When RenderingStepsList is modified, notify all 
    // registered observers about modification.
    public sealed class RenderingStepsList : ICollection<RenderingStepBase>, ICollection
    {
        private static readonly object _syncRoot = new object();
        
        /// <summary>
        /// Version counter that is incremented on every insert, removal and Clear; each Enumerator
        /// stores it at creation, and MoveNext and Reset throw when it no longer matches.
        /// </summary>
        internal int modificationCount;
        /// <summary>
        /// Created lazily on the first read of ICollection.SyncRoot.
        /// </summary>
        private object _syncRootObject;
        private string _textPrefix;

        /// <summary>
        /// May be null; steps added while it is null are linked but not initialized.
        /// </summary>
        internal DXScene Scene { get; private set; }
        public string Name { get; private set; }

        /// <summary>
        /// Kept up to date by the insert and remove paths and by Clear, so Count never walks the
        /// chain.
        /// </summary>
        private int _count;
        public int Count
        {
            get { return _count; }
            private set { _count = value; }
        }

        /// <summary>
        /// Null when the list is empty; the walks in CopyTo, Find, ForEach and the enumerator all
        /// start here or at LastRenderingStep.
        /// </summary>
        private RenderingStepBase _firstRenderingStep;
        public RenderingStepBase FirstRenderingStep
        {
            get { return _firstRenderingStep; }
            private set { _firstRenderingStep = value; }
        }

        private RenderingStepBase _lastRenderingStep;
        public RenderingStepBase LastRenderingStep
        {
            get { return _lastRenderingStep; }
            private set { _lastRenderingStep = value; }
        }


        bool ICollection<RenderingStepBase>.IsReadOnly { get { return false; } }
        bool ICollection.IsSynchronized { get { return false; } }
        /// <summary>
        /// CompareExchange only stores the new object if none is there yet, so callers racing on
        /// the first read all get the same object and any extra one is dropped.
        /// </summary>
        object ICollection.SyncRoot
        {
            get
            {
                if (_syncRootObject == null)
                    System.Threading.Interlocked.CompareExchange(ref _syncRootObject, new object(), null);

                return _syncRootObject; 
            }
        }

        /// <summary>
        /// Raised once per inserted or removed step, so the params overloads raise it once per
        /// element, and Clear raises it once. The sender is the list and the EventArgs argument is
        /// null.
        /// </summary>
        public event EventHandler RenderingStepsListChanged;

        #region Constructor

        /// <summary>
        /// A null name is allowed.
        /// </summary>
        public RenderingStepsList(DXScene parentDXScene, string name = null)
        {
            Scene = parentDXScene;
            Name = name;

            if (name == null)
                _textPrefix = "";
            else
                _textPrefix = name + ": "; 
        }

        #endregion


        #region IEnumerable implementation

        /// <summary>
        /// Moves through the NextRenderingStep links rather than by index. _index only tells the
        /// first MoveNext apart from later ones and supplies the range check in the non-generic
        /// Current.
        /// </summary>
        public struct Enumerator : IEnumerator<RenderingStepBase>, IDisposable
        {
            private readonly RenderingStepsList _renderingStepList;
            private readonly int _version;            
            private RenderingStepBase _currentRenderingStep;
            private int _index;

            public RenderingStepBase Current { get { return _currentRenderingStep; } }
            /// <summary>
            /// Throws before the first MoveNext and after the end. For example, with Count 2 the
            /// third MoveNext sets _index to 2 and returns false, so this getter throws, while the
            /// generic Current just returns null.
            /// </summary>
            object IEnumerator.Current
            {
                get
                {
                    if (_index < 0 || _index >= _renderingStepList.Count)
                        throw new InvalidOperationException();

                    return _currentRenderingStep;
                }
            }

            internal Enumerator(RenderingStepsList renderingStepList)
            {
                _renderingStepList = renderingStepList;
                _version = renderingStepList.modificationCount;
                _currentRenderingStep = null;
                _index = -1;
            }

            /// <summary>
            /// The first call yields FirstRenderingStep and later calls follow NextRenderingStep;
            /// the method returns false once that is null. Calling it again after it returned false
            /// throws, because the current step is null and _index is past 0. On an empty list the
            /// first call returns false and the second call throws.
            /// </summary>
            public bool MoveNext()
            {
                if (_version != _renderingStepList.modificationCount)
                    throw new InvalidOperationException("RenderingStepList must not be changed during enumeration");

                _index++;
                
                if (_index == 0)
                    _currentRenderingStep = _renderingStepList.FirstRenderingStep;
                else
                {
                    if (_currentRenderingStep == null)
                        throw new InvalidOperationException("Cannot move after last item");
                    
                    _currentRenderingStep = _currentRenderingStep.NextRenderingStep;
                }

                return (_currentRenderingStep != null);
            }

            /// <summary>
            /// Goes back to the state before the first MoveNext; it also throws if the list has
            /// been changed.
            /// </summary>
            void IEnumerator.Reset()
            {
                if (_version != _renderingStepList.modificationCount)
                    throw new InvalidOperationException("RenderingStepList must not be changed during enumeration");

                _currentRenderingStep = null;
                _index = -1;
            }

            /// <summary>
            /// Nothing to release; the enumerator holds only references and counters.
            /// </summary>
            public void Dispose()
            {

            }
        }

        /// <summary>
        /// Both GetEnumerator methods box a new Enumerator, so each enumeration starts at
        /// FirstRenderingStep with the current modificationCount.
        /// </summary>
        IEnumerator<RenderingStepBase> IEnumerable<RenderingStepBase>.GetEnumerator()
        {
            return new Enumerator(this);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return new Enumerator(this);
        }

        #endregion


        #region Add and Remove methods

        void ICollection<RenderingStepBase>.Add(RenderingStepBase item)
        {
            Add(item);
        }

        /// <summary>
        /// Appends after LastRenderingStep. An empty list goes through InsertFirst instead, because
        /// the head branch of InsertAfterNoValidation does not set LastRenderingStep.
        /// </summary>
        public void Add(RenderingStepBase renderingStepToAdd)
        {
            ValidateRenderingStep(renderingStepToAdd);

            if (Count == 0)
            {
                InsertFirst(renderingStepToAdd);
                return;
            }

            InsertAfterNoValidation(LastRenderingStep, renderingStepToAdd);
        }

        /// <summary>
        /// Validates both steps before any link is touched, so a failure leaves the list unchanged.
        /// </summary>
        public void AddAfter(RenderingStepBase existingRenderingStep, RenderingStepBase renderingStepToAdd)
        {
            ValidateExistingRenderingStep(existingRenderingStep);
            ValidateRenderingStep(renderingStepToAdd);

            InsertAfterNoValidation(existingRenderingStep, renderingStepToAdd);
        }

        /// <summary>
        /// Inserts after the predecessor of existingRenderingStep. When existingRenderingStep is
        /// first, that predecessor is null and the new step becomes the head.
        /// </summary>
        public void AddBefore(RenderingStepBase existingRenderingStep, RenderingStepBase renderingStepToAdd)
        {
            ValidateExistingRenderingStep(existingRenderingStep);
            ValidateRenderingStep(renderingStepToAdd);

            InsertAfterNoValidation(existingRenderingStep.PreviousRenderingStep, renderingStepToAdd);
        }

        /// <summary>
        /// Adds each element in turn with the single-step Add. If a later element is null or
        /// already has a parent, the exception leaves the earlier elements in the list.
        /// </summary>
        public void Add(params RenderingStepBase[] renderingStepsToAdd)
        {
            if (renderingStepsToAdd == null)
                throw new ArgumentNullException("renderingStepsToAdd");

            foreach (var renderingStepToAdd in renderingStepsToAdd)
                Add(renderingStepToAdd);
        }

        /// <summary>
        /// Each new step becomes the anchor for the next one, so order is kept: AddAfter(A, X, Y)
        /// on A,B gives A,X,Y,B. Validation happens per element, so a failure part way leaves the
        /// earlier ones inserted.
        /// </summary>
        public void AddAfter(RenderingStepBase existingRenderingStep, params RenderingStepBase[] renderingStepsToAdd)
        {
            if (renderingStepsToAdd == null)
                throw new ArgumentNullException("renderingStepsToAdd");

            ValidateExistingRenderingStep(existingRenderingStep);

            var previousRenderingStep = existingRenderingStep;
            foreach (var renderingStepToAdd in renderingStepsToAdd)
            {
                ValidateRenderingStep(renderingStepToAdd);

                InsertAfterNoValidation(previousRenderingStep, renderingStepToAdd);
                previousRenderingStep = renderingStepToAdd;
            }
        }

        /// <summary>
        /// Starts from the predecessor of existingRenderingStep and chains forward: on A,B,
        /// AddBefore(B, X, Y) gives A,X,Y,B. If the same step appears twice in the array, its
        /// second validation throws because its parent is already this list.
        /// </summary>
        public void AddBefore(RenderingStepBase existingRenderingStep, params RenderingStepBase[] renderingStepsToAdd)
        {
            if (renderingStepsToAdd == null)
                throw new ArgumentNullException("renderingStepsToAdd");

            ValidateExistingRenderingStep(existingRenderingStep);

            var previousRenderingStep = existingRenderingStep.PreviousRenderingStep;
            foreach (var renderingStepToAdd in renderingStepsToAdd)
            {
                ValidateRenderingStep(renderingStepToAdd);

                InsertAfterNoValidation(previousRenderingStep, renderingStepToAdd);
                previousRenderingStep = renderingStepToAdd;
            }
        }


        /// <summary>
        /// Unlinks every step so each can be added to a list again, then resets the head, tail and
        /// count. It raises a single change notification for the whole clear.
        /// </summary>
        public void Clear()
        {
            var renderingStep = FirstRenderingStep;
            while (renderingStep != null)
            {
                var detachedRenderingStep = renderingStep;
                // The next step is read before the current step's links are cleared; the other
                // order would end the loop after the first step.
                renderingStep         = renderingStep.NextRenderingStep;
                detachedRenderingStep.NextRenderingStep     = null;
                detachedRenderingStep.PreviousRenderingStep = null;
                detachedRenderingStep.ParentStepsList       = null;
            }

            FirstRenderingStep = null;
            LastRenderingStep  = null;
            Count              = 0;
            modificationCount++;

            NotifyListModified();
        }

        #endregion


        #region Contains, Remove, RemoveFirst, RemoveLast

        /// <summary>
        /// Checks the step's parent reference in constant time instead of walking the chain; a null
        /// argument throws NullReferenceException.
        /// </summary>
        public bool Contains(RenderingStepBase renderingStep)
        {
            return (renderingStep.ParentStepsList == this);
        }

        /// <summary>
        /// Returns true whenever it returns; a null step or a step that belongs elsewhere throws
        /// from ValidateExistingRenderingStep.
        /// </summary>
        public bool Remove(RenderingStepBase renderingStep)
        {
            ValidateExistingRenderingStep(renderingStep);
            RemoveRenderingStep(renderingStep);

            return true;
        }

        /// <summary>
        /// Throws on an empty list; otherwise it unlinks the head through RemoveRenderingStep.
        /// </summary>
        public void RemoveFirst()
        {
            if (FirstRenderingStep == null)
                throw new InvalidOperationException("RenderingStepsList is empty");

            RemoveRenderingStep(FirstRenderingStep);
        }

        public void RemoveLast()
        {
            if (LastRenderingStep == null)
                throw new InvalidOperationException("RenderingStepsList is empty");

            RemoveRenderingStep(LastRenderingStep);
        }

        #endregion


        #region CopyTo method

        /// <summary>
        /// The space check happens before anything is written. For example, with a length of 5,
        /// index 3 and Count 3, only 2 slots are left, so it throws and writes nothing. An empty
        /// list returns without writing.
        /// </summary>
        public void CopyTo(RenderingStepBase[] renderingStepsArray, int index = 0)
        {
            if (renderingStepsArray == null)
                throw new ArgumentNullException("renderingStepsArray");

            if (renderingStepsArray.Length - index < Count)
                throw new ArgumentException("Target array is too small to hold the RenderingStepsList");

            RenderingStepBase renderingStep = FirstRenderingStep;
            if (renderingStep == null)
                return;

            do
            {
                renderingStepsArray[index++] = renderingStep;
                renderingStep = renderingStep.NextRenderingStep;
            }
            while (renderingStep != null);
        }

        #endregion


        #region  Find methods before and after

        /// <summary>
        /// A null name is rejected here because the generic overload treats a null name as matching
        /// any name.
        /// </summary>
        public RenderingStepBase FindFirst(string renderingStepName, bool searchInChildRenderingSteps = false)
        {
            if (renderingStepName == null)
                throw new ArgumentNullException("renderingStepName");
            
            return FindFirst<RenderingStepBase>(renderingStepName, searchInChildRenderingSteps);
        }

        public T FindFirst<T>(bool searchInChildRenderingSteps = false) where T : RenderingStepBase
        {
            return FindFirst<T>(null, searchInChildRenderingSteps);
        }

        /// <summary>
        /// Searches depth first in pre-order. Each step is tested before its group children, and
        /// the children are searched before later siblings; the first match wins. With a null name,
        /// the first step of type T is returned.
        /// </summary>
        public T FindFirst<T>(string renderingStepName, bool searchInChildRenderingSteps = false) where T : RenderingStepBase
        {
            for (RenderingStepBase renderingStep = FirstRenderingStep; renderingStep != null; renderingStep = renderingStep.NextRenderingStep)
            {
                var typedRenderingStep = renderingStep as T;

                // The name comparison is ordinal and case-sensitive string equality.
                if (typedRenderingStep != null)
                    if (renderingStepName == null || typedRenderingStep.Name == renderingStepName)
                        return typedRenderingStep;

                if (searchInChildRenderingSteps)
                {
                    var renderingStepsGroup = renderingStep as RenderingStepsGroup;
                    if (renderingStepsGroup != null)
                    {
                        typedRenderingStep = renderingStepsGroup.Children.FindFirst<T>(renderingStepName, searchInChildRenderingSteps: true);

                        if (typedRenderingStep != null)
                            return typedRenderingStep;
                    }
                }
            }

            return null;
        }


        /// <summary>
        /// Same null-name rule as FindFirst.
        /// </summary>
        public RenderingStepBase FindLast(string renderingStepName, bool searchInChildRenderingSteps = false)
        {
            if (renderingStepName == null)
                throw new ArgumentNullException("renderingStepName");
            
            return FindLast<RenderingStepBase>(renderingStepName, searchInChildRenderingSteps);
        }

        public T FindLast<T>(bool searchInChildRenderingSteps = false) where T : RenderingStepBase
        {
            return FindLast<T>(null, searchInChildRenderingSteps);
        }

        /// <summary>
        /// Walks from LastRenderingStep backwards, and searches a group's children from their last
        /// step. A group itself is still tested before its children, even though its children come
        /// after it in forward order.
        /// </summary>
        public T FindLast<T>(string renderingStepName, bool searchInChildRenderingSteps = false) where T : RenderingStepBase
        {
            for (RenderingStepBase renderingStep = LastRenderingStep; renderingStep != null; renderingStep = renderingStep.PreviousRenderingStep)
            {
                var typedRenderingStep = renderingStep as T;
                if (typedRenderingStep != null)
                {
                    if (renderingStepName == null || typedRenderingStep.Name == renderingStepName)
                        return typedRenderingStep;
                }

                if (searchInChildRenderingSteps)
                {
                    var renderingStepsGroup = renderingStep as RenderingStepsGroup;
                    if (renderingStepsGroup != null)
                    {
                        typedRenderingStep = renderingStepsGroup.Children.FindLast<T>(renderingStepName, searchInChildRenderingSteps: true);
                        if (typedRenderingStep != null)
                            return typedRenderingStep;
                    }
                }
            }

            return null;
        }

        #endregion


        #region ForEach method

        /// <summary>
        /// Runs the action in pre-order, on a group before its children. NextRenderingStep is read
        /// after the action returns, so if the action removes the current step, its cleared link
        /// ends the walk.
        /// </summary>
        public void ForEach(Action<RenderingStepBase> action, bool executeInChildRenderingSteps = false)
        {
            for (RenderingStepBase renderingStep = FirstRenderingStep; renderingStep != null; renderingStep = renderingStep.NextRenderingStep)
            {
                action(renderingStep);
                    
                if (executeInChildRenderingSteps)
                {
                    var renderingStepsGroup = renderingStep as RenderingStepsGroup;
                    if (renderingStepsGroup != null)
                        renderingStepsGroup.Children.ForEach(action, true);
                }
            }
        }

        #endregion


        #region private methods ...

        // Assume that all parameters are already valid
        private void InsertAfterNoValidation(RenderingStepBase existingRenderingStep, RenderingStepBase renderingStepToAdd)
        {
            // Head insertion. This branch does not set LastRenderingStep, so it is reached only
            // when the list is not empty, through AddBefore on the first step.
            if (existingRenderingStep == null)
            {
                // Add as first
                renderingStepToAdd.PreviousRenderingStep = null;                
                renderingStepToAdd.NextRenderingStep     = FirstRenderingStep;

                if (FirstRenderingStep != null)
                    FirstRenderingStep.PreviousRenderingStep = renderingStepToAdd;

                FirstRenderingStep = renderingStepToAdd;
            }
            else
            {
                renderingStepToAdd.NextRenderingStep     = existingRenderingStep.NextRenderingStep;
                renderingStepToAdd.PreviousRenderingStep = existingRenderingStep;

                if (existingRenderingStep.NextRenderingStep != null)
                    existingRenderingStep.NextRenderingStep.PreviousRenderingStep = renderingStepToAdd;

                existingRenderingStep.NextRenderingStep = renderingStepToAdd;

                // Appending after the tail moves the tail to the new step.
                if (existingRenderingStep == LastRenderingStep)
                    LastRenderingStep = renderingStepToAdd;
            }

            // The parent is set before InitializeResources runs, so the step already belongs to
            // this list during initialization.
            renderingStepToAdd.ParentStepsList = this;
                
            // Initialization happens at most once per step and only when the list has a scene; a
            // step moved between lists keeps its earlier initialization.
            if (!renderingStepToAdd.IsInitialized && this.Scene != null)
                renderingStepToAdd.InitializeResources(this.Scene);

            // The counters are updated after all links are in place, and the notification comes
            // last, so handlers see a consistent list.
            modificationCount++;
            Count++;

            NotifyListModified();
        }

        // Assume that all parameters are already valid
        private void InsertFirst(RenderingStepBase renderingStepToAdd)
        {
            // Only used when the list is empty; head and tail both become this step and its own
            // Next and Previous links are not set.
            FirstRenderingStep = renderingStepToAdd;
            LastRenderingStep  = renderingStepToAdd;
            renderingStepToAdd.ParentStepsList = this;

            if (!renderingStepToAdd.IsInitialized && this.Scene != null)
                renderingStepToAdd.InitializeResources(this.Scene);

            modificationCount++;
            Count++;

            NotifyListModified();
        }

        // Assume that all parameters are already valid
        internal void RemoveRenderingStep(RenderingStepBase renderingStep)
        {
            // Head and tail are fixed first from the step's own links, then its neighbours are
            // spliced together. Removing B from A,B,C gives A.Next = C and C.Previous = A;
            // removing the only step sets both head and tail to null.
            if (FirstRenderingStep == renderingStep)
                FirstRenderingStep = renderingStep.NextRenderingStep;

            if (LastRenderingStep == renderingStep)
                LastRenderingStep = renderingStep.PreviousRenderingStep;

            if (renderingStep.NextRenderingStep != null)
                renderingStep.NextRenderingStep.PreviousRenderingStep = renderingStep.PreviousRenderingStep;

            if (renderingStep.PreviousRenderingStep != null)
                renderingStep.PreviousRenderingStep.NextRenderingStep = renderingStep.NextRenderingStep;

            // The step's links are cleared only after the neighbours have used them, which lets
            // the step be added to a list again.
            renderingStep.ParentStepsList       = null;
            renderingStep.NextRenderingStep     = null;
            renderingStep.PreviousRenderingStep = null;

            Count--;
            modificationCount++;

            NotifyListModified();
        }


        // When adding RenderingStepBase to RenderingStepsList the RenderingStepBase must not already belong to any RenderingStepsList
        internal void ValidateRenderingStep(RenderingStepBase renderingStep)
        {
            // Throws for null, then with separate messages for a step already in this list and a
            // step in another list.
            if (renderingStep == null)
                throw new ArgumentNullException("renderingStep");

            if (renderingStep.ParentStepsList == this)
                throw new InvalidOperationException("Cannot add RenderingStepBase to this RenderingStepsList because it is already child of this RenderingStepsList");

            if (renderingStep.ParentStepsList != null)
                throw new InvalidOperationException("Cannot add RenderingStepBase to this RenderingStepsList because it is already child of another RenderingStepsList");
        }

        // When removing or InsertingAfter/InsertBefore existing RenderingStepBase needs to belong to this RenderingStepsList
        internal void ValidateExistingRenderingStep(RenderingStepBase renderingStep)
        {
            // Anchors and steps to remove must belong to this list.
            if (renderingStep == null)
                throw new ArgumentNullException("renderingStep");

            if (renderingStep.ParentStepsList != this)
                throw new InvalidOperationException("RenderingStep that is specified does not belong the this RenderingStepsList");
        }

        /// <summary>
        /// Accepts only arrays that cast to RenderingStepBase[] and passes them to the typed CopyTo
        /// with its checks.
        /// </summary>
        void ICollection.CopyTo(Array array, int index)
        {
            if (array == null)
                throw new ArgumentNullException("array");
            
            var renderingStepsArray = array as RenderingStepBase[];
            if (renderingStepsArray == null)
                throw new ArgumentException("Array is not of type RenderingStepBase");

            CopyTo(renderingStepsArray, index);
        }

        /// <summary>
        /// The handler is invoked with a null EventArgs.
        /// </summary>
        private void NotifyListModified()
        {
            if (RenderingStepsListChanged != null)
                RenderingStepsListChanged(this, null);
        }

        /// <summary>
        /// Lists the type names of the steps, not their Name values. The trailing "; " is cut off,
        /// giving, for example, "RenderingStepsList Count: 2 (TypeA; TypeB)".
        /// </summary>
        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.AppendFormat("RenderingStepsList Count: {0}", this.Count);
            var renderingStep = this.FirstRenderingStep;
            if (renderingStep != null)
            {
                sb.Append(" (");
                while (renderingStep != null)
                {
                    sb.Append(renderingStep.GetType().Name).Append("; ");
                    renderingStep = renderingStep.NextRenderingStep;
                }
                sb.Remove(sb.Length - 2, 2);
                sb.Append(")");
            }
            return sb.ToString();
        }

        #endregion
    }
}
