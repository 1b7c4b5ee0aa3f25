// Stand-in for Xamarin.Forms (Core): BindableObject, BindableProperty and their value store.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Xamarin.Forms
{
    public enum BindingMode { Default, TwoWay, OneWay, OneWayToSource, OneTime }

    public delegate void PropertyChangingEventHandler(object sender, PropertyChangingEventArgs e);

    public class PropertyChangingEventArgs : EventArgs
    {
        public PropertyChangingEventArgs(string propertyName) { PropertyName = propertyName; }
        public virtual string PropertyName { get; }
    }

    /// <summary>Describes one bindable property: name, type, default and callbacks.</summary>
    public sealed class BindableProperty
    {
        public delegate bool ValidateValueDelegate(BindableObject bindable, object value);
        public delegate void BindingPropertyChangedDelegate(BindableObject bindable, object oldValue, object newValue);
        public delegate void BindingPropertyChangingDelegate(BindableObject bindable, object oldValue, object newValue);
        public delegate object CoerceValueDelegate(BindableObject bindable, object value);
        public delegate object CreateDefaultValueDelegate(BindableObject bindable);

        public string PropertyName { get; }
        public Type ReturnType { get; }
        public Type DeclaringType { get; }
        public object DefaultValue { get; }
        public BindingMode DefaultBindingMode { get; }
        public bool IsReadOnly { get; }
        public bool IsAttached { get; }

        internal ValidateValueDelegate ValidateValue;
        internal BindingPropertyChangedDelegate PropertyChanged;
        internal BindingPropertyChangingDelegate PropertyChanging;
        internal CoerceValueDelegate CoerceValue;
        internal CreateDefaultValueDelegate DefaultValueCreator;

        BindableProperty(string propertyName, Type returnType, Type declaringType, object defaultValue, BindingMode defaultBindingMode,
            ValidateValueDelegate validateValue, BindingPropertyChangedDelegate propertyChanged, BindingPropertyChangingDelegate propertyChanging,
            CoerceValueDelegate coerceValue, CreateDefaultValueDelegate defaultValueCreator, bool isAttached)
        {
            if (propertyName == null) throw new ArgumentNullException(nameof(propertyName));
            if (returnType == null) throw new ArgumentNullException(nameof(returnType));
            PropertyName = propertyName;
            ReturnType = returnType;
            DeclaringType = declaringType;
            // A default whose type differs from the return type is converted here (an int 0 for a
            // double property becomes 0.0), whereas Xamarin.Forms throws an ArgumentException for
            // a default that does not match the return type.
            if (defaultValue == null && returnType.IsValueType && Nullable.GetUnderlyingType(returnType) == null)
                defaultValue = Activator.CreateInstance(returnType);
            else if (defaultValue != null && !returnType.IsInstanceOfType(defaultValue))
                defaultValue = ConvertValue(defaultValue, returnType);
            DefaultValue = defaultValue;
            DefaultBindingMode = defaultBindingMode == BindingMode.Default ? BindingMode.OneWay : defaultBindingMode;
            ValidateValue = validateValue;
            PropertyChanged = propertyChanged;
            PropertyChanging = propertyChanging;
            CoerceValue = coerceValue;
            DefaultValueCreator = defaultValueCreator;
            IsAttached = isAttached;
        }

        public static BindableProperty Create(string propertyName, Type returnType, Type declaringType, object defaultValue = null,
            BindingMode defaultBindingMode = BindingMode.OneWay, ValidateValueDelegate validateValue = null,
            BindingPropertyChangedDelegate propertyChanged = null, BindingPropertyChangingDelegate propertyChanging = null,
            CoerceValueDelegate coerceValue = null, CreateDefaultValueDelegate defaultValueCreator = null)
        {
            return new BindableProperty(propertyName, returnType, declaringType, defaultValue, defaultBindingMode, validateValue,
                propertyChanged, propertyChanging, coerceValue, defaultValueCreator, false);
        }

        public static BindableProperty CreateAttached(string propertyName, Type returnType, Type declaringType, object defaultValue,
            BindingMode defaultBindingMode = BindingMode.OneWay, ValidateValueDelegate validateValue = null,
            BindingPropertyChangedDelegate propertyChanged = null, BindingPropertyChangingDelegate propertyChanging = null,
            CoerceValueDelegate coerceValue = null, CreateDefaultValueDelegate defaultValueCreator = null)
        {
            return new BindableProperty(propertyName, returnType, declaringType, defaultValue, defaultBindingMode, validateValue,
                propertyChanged, propertyChanging, coerceValue, defaultValueCreator, true);
        }

        /// <summary>Converts a value to the property type the way a setter call would (numbers, enums, implicit operators, strings via the type converters).</summary>
        internal object Convert(object value) => ConvertValue(value, ReturnType);

        internal static bool TryConvertValue(object value, Type targetType, out object result)
        {
            result = value;
            if (value == null)
                return !targetType.IsValueType || Nullable.GetUnderlyingType(targetType) != null;
            Type underlying = Nullable.GetUnderlyingType(targetType) ?? targetType;
            if (underlying.IsInstanceOfType(value)) return true;
            Type sourceType = value.GetType();
            try
            {
                if (underlying.IsEnum)
                {
                    if (value is string s) { result = Enum.Parse(underlying, s.Trim(), true); return true; }
                    if (sourceType.IsPrimitive) { result = Enum.ToObject(underlying, value); return true; }
                }
                if (IsNumeric(underlying) && (IsNumeric(sourceType) || sourceType.IsEnum))
                {
                    result = System.Convert.ChangeType(value, underlying, System.Globalization.CultureInfo.InvariantCulture);
                    return true;
                }
                MethodInfo op = FindImplicit(sourceType, underlying);
                if (op != null) { result = op.Invoke(null, new[] { value }); return true; }
                if (value is string str)
                {
                    if (underlying == typeof(string)) { result = str; return true; }
                    if (TypeConverters.TryConvertFromString(str, underlying, out result)) return true;
                    if (underlying == typeof(object)) { result = str; return true; }
                }
                if (underlying == typeof(string)) { result = value.ToString(); return true; }
            }
            catch (Exception)
            {
                result = null;
                return false;
            }
            result = null;
            return false;
        }

        internal static object ConvertValue(object value, Type targetType)
        {
            if (TryConvertValue(value, targetType, out object result)) return result;
            throw new ArgumentException($"Value is an invalid value for {targetType.Name}: {value} ({value?.GetType().Name})", nameof(value));
        }

        static bool IsNumeric(Type t) =>
            t == typeof(double) || t == typeof(float) || t == typeof(int) || t == typeof(long) || t == typeof(short) ||
            t == typeof(uint) || t == typeof(ulong) || t == typeof(ushort) || t == typeof(byte) || t == typeof(sbyte) ||
            t == typeof(decimal);

        static MethodInfo FindImplicit(Type from, Type to)
        {
            foreach (Type t in new[] { to, from })
            {
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Public | BindingFlags.Static))
                {
                    if (m.Name != "op_Implicit" || m.ReturnType != to) continue;
                    ParameterInfo[] p = m.GetParameters();
                    if (p.Length == 1 && p[0].ParameterType.IsAssignableFrom(from)) return m;
                }
            }
            // int -> double -> target (e.g. GridLength from int)
            if (IsNumeric(from) && from != typeof(double))
            {
                MethodInfo viaDouble = FindImplicit(typeof(double), to);
                if (viaDouble != null)
                    return typeof(BindableProperty).GetMethod(nameof(ViaDouble), BindingFlags.NonPublic | BindingFlags.Static)
                        .MakeGenericMethod(to);
            }
            return null;
        }

        static T ViaDouble<T>(object value)
        {
            double d = System.Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture);
            return (T)FindImplicit(typeof(double), typeof(T)).Invoke(null, new object[] { d });
        }

        public override string ToString() => PropertyName;
    }

    /// <summary>Base of everything with bindable properties: per-object value store, bindings, BindingContext.</summary>
    public abstract class BindableObject : INotifyPropertyChanged
    {
        internal sealed class Slot
        {
            public object Value;
            public bool IsSet;
            public BindingBase Binding;
            public string DynamicResourceKey;
        }

        readonly Dictionary<BindableProperty, Slot> m_Values = new Dictionary<BindableProperty, Slot>();
        bool m_bContextInherited = true;

        public static readonly BindableProperty BindingContextProperty = BindableProperty.Create(nameof(BindingContext), typeof(object),
            typeof(BindableObject), null, BindingMode.OneWay, null, OnBindingContextPropertyChanged);

        protected BindableObject() { }

        public event PropertyChangedEventHandler PropertyChanged;
        public event PropertyChangingEventHandler PropertyChanging;
        public event EventHandler BindingContextChanged;

        public object BindingContext
        {
            get => GetValue(BindingContextProperty);
            set
            {
                // Only this setter marks the context as the object's own;
                // SetValue(BindingContextProperty, x) leaves it marked inherited, so a later
                // SetInheritedBindingContext overwrites it, whereas Xamarin.Forms treats any
                // manual set as the object's own.
                m_bContextInherited = false;
                SetValue(BindingContextProperty, value);
            }
        }

        #region Value store
        Slot GetSlot(BindableProperty property, bool create)
        {
            if (m_Values.TryGetValue(property, out Slot slot) || !create) return slot;
            slot = new Slot();
            m_Values[property] = slot;
            return slot;
        }

        public object GetValue(BindableProperty property)
        {
            if (property == null) throw new ArgumentNullException(nameof(property));
            Slot slot = GetSlot(property, false);
            if (slot != null && slot.IsSet) return slot.Value;
            if (property.DefaultValueCreator != null)
            {
                slot = GetSlot(property, true);
                slot.Value = property.DefaultValueCreator(this);
                slot.IsSet = true;
                return slot.Value;
            }
            return property.DefaultValue;
        }

        public bool IsSet(BindableProperty property)
        {
            Slot slot = GetSlot(property, false);
            return slot != null && slot.IsSet;
        }

        /// <summary>Setting a value from code drops a OneWay binding and a dynamic resource on that property (as XF does).</summary>
        public void SetValue(BindableProperty property, object value)
        {
            if (property == null) throw new ArgumentNullException(nameof(property));
            Slot slot = GetSlot(property, false);
            if (slot != null)
            {
                if (slot.Binding != null && slot.Binding.GetRealizedMode(property) != BindingMode.TwoWay
                    && slot.Binding.GetRealizedMode(property) != BindingMode.OneWayToSource)
                {
                    slot.Binding.Unapply();
                    slot.Binding = null;
                }
                slot.DynamicResourceKey = null;
            }
            SetValueCore(property, value, true);
        }

        /// <summary>Stores a value (after conversion, validation and coercion) and raises the change notifications.</summary>
        internal void SetValueCore(BindableProperty property, object value, bool bPushToTwoWaySource)
        {
            // A value that cannot be converted throws an ArgumentException from ConvertValue (null
            // for a non-nullable value type included), whereas Xamarin.Forms logs a warning and
            // returns without changing the property.
            value = property.Convert(value);
            if (property.ValidateValue != null && !property.ValidateValue(this, value))
                throw new ArgumentException($"Value is an invalid value for {property.PropertyName}", nameof(value));
            if (property.CoerceValue != null)
                value = property.CoerceValue(this, value);

            object oldValue = GetValue(property);
            Slot slot = GetSlot(property, true);
            // Equals is used for every property here, BindingContext included; Xamarin.Forms
            // compares BindingContext by reference, so a new context that merely Equals the old
            // one re-applies bindings there but raises nothing in this stub.
            bool bSame = slot.IsSet && Equals(oldValue, value);
            if (bSame) return;
            if (!slot.IsSet && Equals(oldValue, value))
            {
                slot.Value = value;
                slot.IsSet = true;
                return;
            }

            property.PropertyChanging?.Invoke(this, oldValue, value);
            OnPropertyChanging(property.PropertyName);
            slot.Value = value;
            slot.IsSet = true;
            OnPropertyChanged(property.PropertyName);
            property.PropertyChanged?.Invoke(this, oldValue, value);

            if (bPushToTwoWaySource && slot.Binding != null)
                slot.Binding.PushToSource(value);
        }

        public void ClearValue(BindableProperty property)
        {
            Slot slot = GetSlot(property, false);
            if (slot == null || !slot.IsSet) return;
            object oldValue = slot.Value;
            // DefaultValueCreator is not consulted, so for such a property the change callbacks
            // receive DefaultValue while the next GetValue creates a fresh value; Xamarin.Forms
            // passes the created default as the new value.
            object newValue = property.DefaultValue;
            if (Equals(oldValue, newValue)) { slot.IsSet = false; slot.Value = null; return; }
            property.PropertyChanging?.Invoke(this, oldValue, newValue);
            OnPropertyChanging(property.PropertyName);
            slot.IsSet = false;
            slot.Value = null;
            OnPropertyChanged(property.PropertyName);
            property.PropertyChanged?.Invoke(this, oldValue, newValue);
        }
        #endregion

        #region Bindings
        public void SetBinding(BindableProperty targetProperty, BindingBase binding)
        {
            if (targetProperty == null) throw new ArgumentNullException(nameof(targetProperty));
            if (binding == null) throw new ArgumentNullException(nameof(binding));
            RemoveBinding(targetProperty);
            Slot slot = GetSlot(targetProperty, true);
            slot.DynamicResourceKey = null;
            slot.Binding = binding;
            binding.Apply(this, targetProperty);
        }

        public void RemoveBinding(BindableProperty property)
        {
            Slot slot = GetSlot(property, false);
            if (slot?.Binding == null) return;
            slot.Binding.Unapply();
            slot.Binding = null;
        }

        internal BindingBase GetBinding(BindableProperty property) => GetSlot(property, false)?.Binding;

        protected void UnapplyBindings()
        {
            foreach (Slot slot in m_Values.Values)
                slot.Binding?.Unapply();
        }

        protected void ApplyBindings()
        {
            foreach (KeyValuePair<BindableProperty, Slot> kv in new List<KeyValuePair<BindableProperty, Slot>>(m_Values))
                kv.Value.Binding?.Apply(this, kv.Key);
        }

        static void OnBindingContextPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            bindable.ApplyBindingsForContext();
            bindable.OnBindingContextSet(newValue);
            bindable.OnBindingContextChanged();
        }

        void ApplyBindingsForContext()
        {
            foreach (KeyValuePair<BindableProperty, Slot> kv in new List<KeyValuePair<BindableProperty, Slot>>(m_Values))
                if (kv.Value.Binding != null && kv.Key != BindingContextProperty)
                    kv.Value.Binding.OnContextChanged();
        }

        /// <summary>Hands a new BindingContext on to children (Element).</summary>
        internal virtual void OnBindingContextSet(object value) { }

        protected virtual void OnBindingContextChanged()
        {
            BindingContextChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Gives a child the parent's BindingContext unless the child has its own.</summary>
        public static void SetInheritedBindingContext(BindableObject bindable, object value)
        {
            if (bindable == null) return;
            Slot slot = bindable.GetSlot(BindingContextProperty, false);
            if (!bindable.m_bContextInherited && slot != null && slot.IsSet) return;
            // When BindingContext itself has a binding, the parent's context is dropped here and
            // nothing is re-evaluated; Xamarin.Forms instead gives the parent's context to that
            // binding as its source.
            if (slot?.Binding != null) return;
            bindable.m_bContextInherited = true;
            // This stores the inherited context as a set value, so IsSet(BindingContextProperty)
            // is true for it, unlike Xamarin.Forms; HasOwnBindingContext therefore also checks the
            // inherited flag.
            bindable.SetValueCore(BindingContextProperty, value, false);
        }

        internal bool HasOwnBindingContext => !m_bContextInherited && IsSet(BindingContextProperty);
        #endregion

        #region Dynamic resources
        internal void SetDynamicResourceKey(BindableProperty property, string key)
        {
            RemoveBinding(property);
            GetSlot(property, true).DynamicResourceKey = key;
        }

        internal IEnumerable<KeyValuePair<BindableProperty, string>> DynamicResources
        {
            get
            {
                foreach (KeyValuePair<BindableProperty, Slot> kv in m_Values)
                    if (kv.Value.DynamicResourceKey != null)
                        yield return new KeyValuePair<BindableProperty, string>(kv.Key, kv.Value.DynamicResourceKey);
            }
        }
        #endregion

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected virtual void OnPropertyChanging([CallerMemberName] string propertyName = null)
        {
            PropertyChanging?.Invoke(this, new PropertyChangingEventArgs(propertyName));
        }
    }

    public static class BindableObjectExtensions
    {
        public static void SetBinding(this BindableObject self, BindableProperty targetProperty, string path,
            BindingMode mode = BindingMode.Default, IValueConverter converter = null, string stringFormat = null)
        {
            self.SetBinding(targetProperty, new Binding(path, mode, converter, null, stringFormat));
        }
    }
}
