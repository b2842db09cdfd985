using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using Elvozo.Common;
using Elvozo.Utilities;
using System.ComponentModel;
#pragma warning disable

namespace Elvozo.Visuals
{
    /// <summary>
    /// This extends ModelVisual3D and adds support for 
    /// Tags, Visibility as Dependency properties and other helpful methods.
    /// </summary>
    public abstract class BaseVisual3D : ModelVisual3D, ISupportInitialize
    {
	    private bool _parentIsActuallyVisible;
		private bool _isSettingParent;
		private bool _unloadingSetContentToNull;
		protected Model3D savedHiddenContent;
		private bool _isActuallyVisible;
		private Func<bool, bool> _isVisibleChanged;

		// Note: We use our own ParentChanged event because
		// the Parent property can only be found in FrameworkElement
		// (so cannot be used on Model3D nor Visual3D).
		private DependencyObject _parent;
		private ParentChangedEventHandler _parentChanged;

		/// <summary>
		/// Identifies the IsVisible dependency property.
		/// </summary>
		/// <returns>
		/// The identifier for the IsVisible dependency property.
		/// </returns>
		public static readonly DependencyProperty IsVisibleProperty =
		   DependencyProperty.Register("IsVisible", typeof(bool), typeof(BaseVisual3D),
			  new PropertyMetadata(true, OnIsVisiblePropertyChanged));

		/// <summary>
		/// Called when it is time to rebuild the model.
		/// </summary>
		protected abstract void CreateModel();

		protected BaseVisual3D() { }

		protected BaseVisual3D(string name)
		{
			if (name != null)
			{
				Extensions.SetName(this, name);
			}
		}

		public Model3D GetContent()
		{
			return this.Content ?? savedHiddenContent;
		}

		public void SetContent(Model3D model3D)
		{
			if (IsActuallyVisible)
			{
				Content = model3D;
			}
			else
			{
				savedHiddenContent = model3D;
			}
		}

		/// <summary>
		/// Gets or sets an arbitrary programming object value that can be associated with this <see cref="BaseVisual3D"/>.
		/// </summary>
		/// <returns>
		/// An object reference that is provided by the programmer and is identified as usable custom data.
		/// <see langword="null" /> is the default value.
		/// </returns>
		public object Tag { get => GetValue(FrameworkElement.TagProperty); set => SetValue(FrameworkElement.TagProperty, value); }

		/// <summary>
		/// Gets a value that indicates whether the BaseVisual3D is
		/// actually visible. It's possible for IsVisible to be true
		/// but IsActuallyVisible to be false. For example, IsActuallyVisible
		/// will be false when the parent visual is not visible
		/// and IsVisible can be true.
		/// </summary>
		/// <returns>
		/// true if this element is visible; otherwise, false.
		/// </returns>
		public bool IsActuallyVisible
		{
			get { return _isActuallyVisible; }
			private set { _isActuallyVisible = value; }
		}

		/// <summary>
		/// Gets or sets a value that indicates whether this
		/// element is visible in the user interface (UI).
		/// </summary>
		/// <returns>
		/// true if this element is visible; otherwise, false.
		/// </returns>
		public bool IsVisible
		{
			get => (bool)GetValue(IsVisibleProperty);
			set => SetValue(IsVisibleProperty, value);
		}

		/// <summary>
		/// Occurs when the value of the IsVisible property changes.
		/// If a subscriber to this event returns true then the property change is marked as handled,
		/// change won't be applied to the content (child visuals are still updated) and the 
		/// OnIsVisibleChanged method won't be called.
		/// </summary>
		public event Func<bool, bool> IsVisibleChanged
		{
			add
			{
				var oldHandler = this._isVisibleChanged;
				Func<bool, bool> curHandler;
				do
				{
					curHandler = oldHandler;
					var newHandler = (Func<bool, bool>)Delegate.Combine(curHandler, value);
					oldHandler = System.Threading.Interlocked
						.CompareExchange(ref this._isVisibleChanged, newHandler, curHandler);
				}
				while (oldHandler != curHandler);
			}
			remove
			{
				var oldHandler = this._isVisibleChanged;
				Func<bool, bool> curHandler;
				do
				{
					curHandler = oldHandler;
					var newHandler = (Func<bool, bool>)Delegate.Remove(curHandler, value);
					oldHandler = System.Threading.Interlocked
						.CompareExchange(ref this._isVisibleChanged, newHandler, curHandler);
				}
				while (oldHandler != curHandler);
			}
		}

		private static void OnIsVisiblePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs args)
		{
			var visual3D = (BaseVisual3D)d;
			bool newVisible = (bool)args.NewValue;

			bool newIsActuallyVisible = visual3D._parentIsActuallyVisible && newVisible;
			visual3D.IsActuallyVisible = newIsActuallyVisible;
			visual3D.OnIsVisibleChanged(newIsActuallyVisible);
		}

		/// <summary>
		/// This method is raised when the IsVisible property value is changed and can be overridden in inherited class to run custom code.
		/// This method makes the necessary changes when the IsVisible property is changed - 
		/// changes the content or saves it and sets it to null.
		/// If an overridden method is not going to change anything then it should not call the base.OnIsVisibleChanged method.
		/// Also when this method is called it can be for the same newIsActuallyVisible value - this can happen when setting the Parent or if an ancestor's visibility changed.
		/// </summary>
		/// <param name="newIsActuallyVisible"></param>
		protected virtual void OnIsVisibleChanged(bool newIsActuallyVisible)
		{
			// Also inform all child BaseVisual3D objects about the changed visibility
			for (var i = 0; i < this.Children.Count; i++)
				(this.Children[i] as BaseVisual3D)?.SetInheritedVisibility(newIsActuallyVisible);

			// store true when the content was already restored before the IsVisibleChanged callback
			bool isCallbackChangedIsVisibleState = false;

			if (_isVisibleChanged != null)
			{
				if (newIsActuallyVisible)
				{
					if (savedHiddenContent != null)
					{
						// it is important to first set
						Content = savedHiddenContent;
						savedHiddenContent = null;
						isCallbackChangedIsVisibleState = true;
					}
					else
					{
						// Make sure that the this.Content is not null
						if (Content == null && _unloadingSetContentToNull)
							Content = new GeometryModel3D();

						UpdateContentIfNotInitializing();

						isCallbackChangedIsVisibleState = true;
					}
				}
				else
				{
					if (savedHiddenContent == null)
						saveHiddenContent();
				}

				_unloadingSetContentToNull = false;

				// raise the event after Content is actually set;
				if ((_isVisibleChanged != null && _isVisibleChanged(newIsActuallyVisible)) || isCallbackChangedIsVisibleState)
					return;
			}


			if (newIsActuallyVisible)
			{

				// If this is a GeometryModel3D with null Geometry and no line info then treat it as if it is null
				bool savedHiddenContentIsNotNull = savedHiddenContent != null;
				if (savedHiddenContentIsNotNull)
				{
					GeometryModel3D savedGeometryModel = savedHiddenContent as GeometryModel3D;
					if (savedGeometryModel != null && savedGeometryModel.Geometry == null && DxViewportHelper.GetLineInfo(savedGeometryModel) == null)
					{
						savedHiddenContentIsNotNull = false;
						savedHiddenContent = null;
					}
				}

				if (savedHiddenContentIsNotNull)
				{
					if (_unloadingSetContentToNull && Content != null)
						throw new InvalidOperationException("Visual.IsVisible is set to true but savedHiddenContent is set and Content is not null. savedHiddenContent must be null.");

					// it is important to first set
					Content = savedHiddenContent;
					savedHiddenContent = null;
				}
				else
				{
					// Make sure that the this.Content is not null
					if (Content == null && _unloadingSetContentToNull)
						Content = new GeometryModel3D();

					UpdateContentIfNotInitializing();
				}

				_unloadingSetContentToNull = false;
			}
			else
			{
				if (savedHiddenContent == null)
					saveHiddenContent();

				// it is important to first set
				if (Content != null)
				{
					Content = null;
					_unloadingSetContentToNull = true;
				}
			}
		}

		private void saveHiddenContent()
		{
			Model3D content = Content;

			// If this is a GeometryModel3D with null Geometry and no line info then treat it as if it is null
			GeometryModel3D geomModel = content as GeometryModel3D;
			if (geomModel != null && geomModel.Geometry == null && DxViewportHelper.GetLineInfo(geomModel) == null)
			{
				savedHiddenContent = null;
			}
			else
			{
				savedHiddenContent = content;
			}
		}

		internal void SetInheritedVisibility(bool isParentActuallyVisible)
		{
			_parentIsActuallyVisible = isParentActuallyVisible;

			bool newIsActuallyVisible = _parentIsActuallyVisible && IsVisible;

			if (newIsActuallyVisible == IsActuallyVisible)
				return;

			IsActuallyVisible = newIsActuallyVisible;
			OnIsVisibleChanged(newIsActuallyVisible);
		}

		/// <summary>
		/// Gets the visual tree parent of the BaseVisual3D.
		/// </summary>
		/// <returns>
		/// The visual tree parent of the <see cref="BaseVisual3D"/>.
		/// </returns>
		public DependencyObject Parent
		{
			get => _parent;
			private set => _parent = value;
		}

		/// <summary>
		/// Occurs when *any* change is made to the value of the Parent property, same as FrameworkElement
		/// </summary>
		public event ParentChangedEventHandler ParentChanged
		{
			add
			{
				var originalValue = _parentChanged;
				while (true)
				{
					var currentValue = originalValue;
					var newValue = (ParentChangedEventHandler)Delegate.Combine(currentValue, value);
					originalValue = System.Threading.Interlocked.CompareExchange(
						ref _parentChanged, newValue, currentValue);
					if (originalValue == currentValue)
					{
						break;
					}
				}
			}
			remove
			{
				var originalValue = _parentChanged;
				while (true)
				{
					var currentValue = originalValue;
					var newValue = (ParentChangedEventHandler)Delegate.Remove(currentValue, value);
					originalValue = System.Threading.Interlocked.CompareExchange(
						ref _parentChanged, newValue, currentValue);
					if (originalValue == currentValue)
					{
						break;
					}
				}
			}
		}

		/// <summary>
		/// OnParentChanged is called from OnVisualParentChanged and
		/// raises the ParentChanged event.
		/// </summary>
		/// <param name="oldParent">The old Parent value.</param>
		/// <param name="newParent">The new Parent value.</param>
		protected bool OnParentChanged(DependencyObject oldParent, DependencyObject newParent)
		{
			if (_parentChanged != null)
			{
				_isSettingParent = true;
				_parentChanged(this, new ParentChangedEventArgs(oldParent, newParent));
				_isSettingParent = false;

				// Return true because the ParentChanged event was raised.
				return true;
			}

			// Return false because there are no event handlers on ParentChanged.
			return false;
		}

		/// <summary>
		/// Called when the parent changes in the visual tree.
		/// </summary>
		/// <param name="oldParent">
		/// The previous parent object.
		/// </param>
		protected override void OnVisualParentChanged(DependencyObject oldParent)
		{
			if (_isSettingParent)
			{
				// This is a recursive call because we explicitly added the child visual.
				return;
			}


			// need to get the parent from the visual tree because it can be changed in the by the event subscriber
			DependencyObject newParent = VisualTreeHelper.GetParent(this);

			bool parentWasSet = OnParentChanged(oldParent, newParent);


			// If OnParentChanged added this child visual to a parent then
			// return because this child visual will be added again
			// after OnParentChanged returns.
			if (parentWasSet && VisualTreeHelper.GetParent(this) == oldParent)
			{
				return;
			}

			bool newParentIsActuallyVisible;
			if (newParent != null)
			{
				BaseVisual3D bv3 = newParent as BaseVisual3D;

				if (bv3 != null)
				{
					_parentIsActuallyVisible = bv3.IsActuallyVisible;
				}
				else
				{
					_parentIsActuallyVisible = true;
				}
			}
			else
			{
				_parentIsActuallyVisible = false;
			}


			Parent = newParent;

			newParentIsActuallyVisible = _parentIsActuallyVisible && IsVisible;

			// Need to recalculate the IsVisible property
			// because it may have changed.
			if (newParentIsActuallyVisible != IsActuallyVisible)
			{
				IsActuallyVisible = newParentIsActuallyVisible;

				OnIsVisibleChanged(newParentIsActuallyVisible);
			}

            if (newParentIsActuallyVisible)
			{
				// needed to add this check as sometimes it would be null when we unload and reload another 3DView
				if ((Content == null ||
					 (Content is GeometryModel3D && ((GeometryModel3D) Content).Geometry == null)) && !(this is BaseLineVisual3D))
				{
					// Rebuild the model
					CreateModel();
				}
			}
			else
			{
				BaseVisual3D parentVisual = newParent as BaseVisual3D;

				// If the new parent visual is not visible, then save the content and set Content to null
				if (Content != null && savedHiddenContent == null
					&& parentVisual != null && !parentVisual.IsActuallyVisible)
				{
					saveHiddenContent();

					// it is important to first set
					Content = null;
					_unloadingSetContentToNull = true;
				}
			}

			base.OnVisualParentChanged(oldParent);
		}

		/// <summary>
		/// Returns the dependency property name from the name of the static field that is initialized (StartPositionProperty gives StartPosition).
		/// </summary>
		protected static string DepPropName([System.Runtime.CompilerServices.CallerMemberName] string fieldName = null)
		{
			const string suffix = "Property";
			return fieldName != null && fieldName.EndsWith(suffix, StringComparison.Ordinal) ? fieldName.Substring(0, fieldName.Length - suffix.Length) : fieldName;
		}

		/// <summary>
		/// Called when a property that affects the model is changed; updates the content.
		/// </summary>
		/// <param name="obj">The DependencyObject.</param>
		protected static void OnPropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
		{
			var b3d = (BaseVisual3D)obj;

			b3d.UpdateContentIfNotInitializing();
		}


		protected virtual void UpdateContentIfNotInitializing()
		{
			if (isInitializing)
				return;

			savedHiddenContent = null;

			if (IsVisible)
				CreateModel(); // rebuild the 3D object
		}

		protected static bool ValidateDoublePropertyValue(object value)
		{
			return NumberValidator.IsValidDouble((double)value);
		}

		protected static bool ValidatePositiveDoublePropertyValue(object value)
		{
			return NumberValidator.IsValidDouble((double)value) && (double)value > 0;
		}
		protected static bool ValidatePositiveIntPropertyValue(object value)
		{
			return (int)value > 0;
		}

		protected static bool ValidateSize3DPropertyValue(object value)
		{
			return NumberValidator.IsValidSize3D((Size3D)value);
		}
		protected static bool ValidateSize3DOneZeroAllowedPropertyValue(object value)
		{
			var size3D = (Size3D)value;

			var isValid = NumberValidator.IsValidNonNegativeSize3D(size3D);
			if (isValid)
			{
				// Allow one of the sizes to be zero
				double zeroSizesCount = 0;
				if (MathUtils.IsZero(size3D.X))
					zeroSizesCount++;
				if (MathUtils.IsZero(size3D.Y))
					zeroSizesCount++;
				if (MathUtils.IsZero(size3D.Z))
					zeroSizesCount++;

				if (zeroSizesCount > 1)
					return false;
			}
			
			return isValid;
		}

		protected static bool ValidateSizePropertyValue(object value)
		{
			return NumberValidator.IsValidSize((Size)value);
		}

		#region ISupportInitialize implementation
		protected bool isInitializing;

		public void BeginInit()
		{
			isInitializing = true;
		}

		public void EndInit()
		{
			isInitializing = false;
			UpdateContentIfNotInitializing();
		}
		#endregion
    }
}
