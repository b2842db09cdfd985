/*
 * Stores per-attribute values for one object in a dictionary and notifies handlers held through
 * weak references, so subscribing does not keep a handler alive. SetValue and ClearValue notify
 * only when the stored content actually changes. Each notification also drops handlers that have
 * been collected. DXAttributeException carries the attribute whose value had a type that could not
 * be used.
 */
using System;
using System.Collections.Generic;
using Elvozo.DirectX.Common;

namespace Elvozo.DirectX
{
    /// <summary>
    /// DXAttributeCollection stores the DXAttributeType values set on one WPF object (DXView.DXAttributeCollectionProperty attached property)
    /// and tells the subscribed handlers when a value is set or cleared. Handlers are held weakly.
    /// </summary>
    public class DXAttributeCollection
    {
        private readonly Dictionary<DXAttributeType, object> _values = new Dictionary<DXAttributeType, object>();
        private readonly List<WeakReference<IDXAttributeChangedHandler>> _handlers = new List<WeakReference<IDXAttributeChangedHandler>>();

        public bool IsValueSet(DXAttributeType attributeType)
        {
            // True even when the stored value is null.
            return _values.ContainsKey(attributeType);
        }

        public object GetValue(DXAttributeType attributeType)
        {
            object value;
            // A missing key yields null, the same as a stored null; use IsValueSet to tell them
            // apart.
            _values.TryGetValue(attributeType, out value);
            return value;
        }

        public object GetValueOrDefault(DXAttributeType attributeType)
        {
            return GetValue(attributeType);
        }

        public T GetValueOrDefault<T>(DXAttributeType attributeType)
        {
            return GetValueOrDefault(attributeType, default(T));
        }

        public T GetValueOrDefault<T>(DXAttributeType attributeType, T defaultValue)
        {
            object value;
            // A missing key and a stored null both return the caller's default.
            if (!_values.TryGetValue(attributeType, out value) || value == null)
                return defaultValue;

            if (value is T typedValue)
                return typedValue;

            // For example a double stored for a float attribute
            if (value is IConvertible && typeof(IConvertible).IsAssignableFrom(typeof(T)))
            {
                // Conversion uses the invariant culture, so a stored double 0.5 read as float
                // gives 0.5f on every system. A failing conversion (format, overflow or invalid
                // cast) is swallowed, and the default is returned.
                try
                {
                    return (T)Convert.ChangeType(value, typeof(T), System.Globalization.CultureInfo.InvariantCulture);
                }
                catch (Exception)
                {
                }
            }

            return defaultValue;
        }

        public void SetValue(DXAttributeType attributeType, object value)
        {
            object oldValue;
            // Equals compares boxed numbers by value, so setting 1.0 again after 1.0 notifies no
            // one; a first set, even of null, always notifies.
            if (_values.TryGetValue(attributeType, out oldValue) && Equals(oldValue, value))
                return;

            _values[attributeType] = value;
            OnAttributeChanged(attributeType);
        }

        public void ClearValue(DXAttributeType attributeType)
        {
            // Remove returns false for an unset key, so clearing an unset attribute raises
            // nothing.
            if (_values.Remove(attributeType))
                OnAttributeChanged(attributeType);
        }

        public void SubscribeAttributeChanged(IDXAttributeChangedHandler handler)
        {
            if (handler == null)
                throw new ArgumentNullException(nameof(handler));

            // Rejects duplicates by reference. Collected entries are skipped here and left for
            // later cleanup.
            for (int i = 0; i < _handlers.Count; i++)
            {
                IDXAttributeChangedHandler existing;
                if (_handlers[i].TryGetTarget(out existing) && ReferenceEquals(existing, handler))
                    return;
            }

            _handlers.Add(new WeakReference<IDXAttributeChangedHandler>(handler));
        }

        public void UnsubscribeAttributeChanged(IDXAttributeChangedHandler handler)
        {
            // Walks backward so RemoveAt does not shift entries not yet visited; entries whose
            // target was collected are removed as well.
            for (int i = _handlers.Count - 1; i >= 0; i--)
            {
                IDXAttributeChangedHandler existing;
                if (!_handlers[i].TryGetTarget(out existing) || ReferenceEquals(existing, handler))
                    _handlers.RemoveAt(i);
            }
        }

        private void OnAttributeChanged(DXAttributeType attributeType)
        {
            // Copy first: a handler may subscribe or unsubscribe while being called
            var handlers = _handlers.ToArray();
            for (int i = 0; i < handlers.Length; i++)
            {
                IDXAttributeChangedHandler handler;
                // A collected handler is removed from the live list, not from the copy, so the
                // loop over the copy is unaffected.
                if (handlers[i].TryGetTarget(out handler))
                    handler.OnDXAttributeChanged(attributeType);
                else
                    _handlers.Remove(handlers[i]);
            }
        }
    }
}

namespace Elvozo.DirectX
{
    /// <summary>
    /// Thrown when a DXAttribute has a value of a type that cannot be used for that attribute.
    /// </summary>
    public class DXAttributeException : DXEngineException
    {
        public DXAttributeType AttributeType { get; private set; }

        public DXAttributeException(DXAttributeType attributeType, string message)
            : base(message)
        {
            AttributeType = attributeType;
        }
    }
}
