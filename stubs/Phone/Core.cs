// Stand-in for Silverlight's property system: DependencyObject, DependencyProperty, {Binding} and
// ResourceDictionary/Style/DataTemplate. Controls keep plain properties; a binding finds them by name.
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Threading;

namespace System.Windows
{
    public delegate void PropertyChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e);

    public class PropertyMetadata
    {
        public PropertyMetadata(object defaultValue)
        {
            DefaultValue = defaultValue;
        }

        public PropertyMetadata(PropertyChangedCallback propertyChangedCallback)
        {
            Callback = propertyChangedCallback;
        }

        public PropertyMetadata(object defaultValue, PropertyChangedCallback propertyChangedCallback)
        {
            DefaultValue = defaultValue;
            Callback = propertyChangedCallback;
        }

        public object DefaultValue { get; private set; }

        internal PropertyChangedCallback Callback { get; private set; }
    }

    public sealed class DependencyPropertyChangedEventArgs
    {
        internal DependencyPropertyChangedEventArgs(DependencyProperty property, object oldValue, object newValue)
        {
            Property = property;
            OldValue = oldValue;
            NewValue = newValue;
        }

        public DependencyProperty Property { get; private set; }

        public object OldValue { get; private set; }

        public object NewValue { get; private set; }
    }

    public sealed class DependencyProperty
    {
        private static readonly List<DependencyProperty> registered = new List<DependencyProperty>();

        private DependencyProperty(string name, Type propertyType, Type ownerType, PropertyMetadata metadata)
        {
            Name = name;
            PropertyType = propertyType;
            OwnerType = ownerType;
            Metadata = metadata;
        }

        internal string Name { get; private set; }

        internal Type PropertyType { get; private set; }

        internal Type OwnerType { get; private set; }

        internal PropertyMetadata Metadata { get; private set; }

        internal object DefaultValue
        {
            get
            {
                if (Metadata != null && Metadata.DefaultValue != null)
                {
                    return Metadata.DefaultValue;
                }

                return PropertyType.IsValueType ? Activator.CreateInstance(PropertyType) : null;
            }
        }

        public static DependencyProperty Register(string name, Type propertyType, Type ownerType, PropertyMetadata typeMetadata)
        {
            var dp = new DependencyProperty(name, propertyType, ownerType, typeMetadata);
            lock (registered)
            {
                registered.Add(dp);
            }

            return dp;
        }

        public static DependencyProperty RegisterAttached(string name, Type propertyType, Type ownerType, PropertyMetadata defaultMetadata)
        {
            return Register(name, propertyType, ownerType, defaultMetadata);
        }

        /// <summary>The property registered under this name by the type or one of its bases.</summary>
        internal static DependencyProperty Find(Type ownerType, string name)
        {
            lock (registered)
            {
                for (Type t = ownerType; t != null; t = t.BaseType)
                {
                    foreach (DependencyProperty dp in registered)
                    {
                        if (dp.OwnerType == t && dp.Name == name)
                        {
                            return dp;
                        }
                    }
                }
            }

            return null;
        }
    }

    public class DependencyObject
    {
        private readonly Dictionary<DependencyProperty, object> values = new Dictionary<DependencyProperty, object>();

        /// <summary>XAML attributes that the stand-in keeps no property for (margins, fonts, colours...).</summary>
        internal readonly Dictionary<string, object> Attributes = new Dictionary<string, object>();

        internal List<BindingExpression> Bindings;

        public Dispatcher Dispatcher
        {
            get { return Dispatcher.UI; }
        }

        public bool CheckAccess()
        {
            return Dispatcher.CheckAccess();
        }

        public object GetValue(DependencyProperty dp)
        {
            object value;
            return values.TryGetValue(dp, out value) ? value : dp.DefaultValue;
        }

        public void SetValue(DependencyProperty dp, object value)
        {
            object old = GetValue(dp);
            values[dp] = value;
            if (!Equals(old, value))
            {
                if (dp.Metadata != null && dp.Metadata.Callback != null)
                {
                    dp.Metadata.Callback(this, new DependencyPropertyChangedEventArgs(dp, old, value));
                }

                Changed(dp.Name);
            }
        }

        /// <summary>A control changed one of its values: two-way bindings on it write it back.</summary>
        internal void Changed(string property)
        {
            if (Bindings == null)
            {
                return;
            }

            foreach (BindingExpression b in Bindings.ToArray())
            {
                if (b.Property == property)
                {
                    b.UpdateSource();
                }
            }
        }

        internal void RefreshBindings()
        {
            if (Bindings == null)
            {
                return;
            }

            foreach (BindingExpression b in Bindings.ToArray())
            {
                b.Refresh();
            }
        }
    }

    public class ResourceDictionary : IEnumerable
    {
        private readonly Dictionary<object, object> entries = new Dictionary<object, object>();

        public object this[object key]
        {
            get
            {
                object value;
                return entries.TryGetValue(key, out value) ? value : null;
            }

            set
            {
                entries[key] = value;
            }
        }

        public int Count
        {
            get { return entries.Count; }
        }

        public void Add(object key, object value)
        {
            entries.Add(key, value);
        }

        public bool Contains(object key)
        {
            return entries.ContainsKey(key);
        }

        public void Remove(object key)
        {
            entries.Remove(key);
        }

        public IEnumerator GetEnumerator()
        {
            return entries.GetEnumerator();
        }
    }

    public abstract class SetterBase : DependencyObject
    {
    }

    public sealed class Setter : SetterBase
    {
        public Setter()
        {
        }

        /// <summary>
        /// Any object is taken as the property here, whereas Silverlight's constructor accepts only
        /// a DependencyProperty.
        /// </summary>
        public Setter(object property, object value)
        {
            Property = property;
            Value = value;
        }

        /// <summary>The name of the property the setter sets.</summary>
        public object Property { get; set; }

        public object Value { get; set; }
    }

    public sealed class SetterBaseCollection : PresentationFrameworkCollection<SetterBase>
    {
    }

    public class Style : DependencyObject
    {
        private readonly SetterBaseCollection setters = new SetterBaseCollection();

        public Style()
        {
        }

        public Style(Type targetType)
        {
            TargetType = targetType;
        }

        public Type TargetType { get; set; }

        public SetterBaseCollection Setters
        {
            get { return setters; }
        }
    }

    public abstract class FrameworkTemplate : DependencyObject
    {
    }

    /// <summary>A template keeps its XAML and builds a fresh tree for each item.</summary>
    public class DataTemplate : FrameworkTemplate
    {
        internal XamlReader.Template Source;

        public DependencyObject LoadContent()
        {
            return Source == null ? null : Source.Build();
        }
    }
}

namespace System.Windows.Data
{
    public enum BindingMode
    {
        OneWay = 1,
        OneTime = 2,
        TwoWay = 3,
    }

    public class Binding
    {
        public Binding()
        {
        }

        public Binding(string path)
        {
            Path = path;
        }

        /// <summary>
        /// A plain string here; Silverlight's Binding.Path is a PropertyPath.
        /// </summary>
        public string Path { get; set; }

        public BindingMode Mode { get; set; } = BindingMode.OneWay;

        public object Source { get; set; }

        public string StringFormat { get; set; }
    }

    /// <summary>One {Binding} on one property of one element.</summary>
    internal sealed class BindingExpression
    {
        private readonly Binding binding;
        private readonly List<Action> unhook = new List<Action>();
        private bool updating;

        internal BindingExpression(DependencyObject target, string property, Binding binding)
        {
            Target = target;
            Property = property;
            this.binding = binding;
        }

        internal DependencyObject Target { get; private set; }

        internal string Property { get; private set; }

        private object Root
        {
            get
            {
                if (binding.Source != null)
                {
                    return binding.Source;
                }

                var fe = Target as FrameworkElement;
                return fe == null ? null : fe.DataContext;
            }
        }

        private string[] Parts
        {
            // The path is split on dots into plain property names, so an indexer step such as
            // Items[0], which Silverlight's binding paths allow, is looked up here as a property
            // named "Items[0]".
            get { return string.IsNullOrEmpty(binding.Path) ? new string[0] : binding.Path.Split('.'); }
        }

        internal void Refresh()
        {
            foreach (Action a in unhook)
            {
                a();
            }

            unhook.Clear();
            object o = Root;
            foreach (string part in Parts)
            {
                if (o == null)
                {
                    break;
                }

                Hook(o, part);
                o = Read(o, part);
            }

            if (o != null && binding.StringFormat != null)
            {
                o = string.Format(binding.StringFormat, o);
            }

            updating = true;
            try
            {
                XamlReader.SetMember(Target, Property, o);
            }
            finally
            {
                updating = false;
            }
        }

        internal void UpdateSource()
        {
            string[] parts = Parts;
            if (updating || binding.Mode != BindingMode.TwoWay || parts.Length == 0)
            {
                return;
            }

            object o = Root;
            for (int i = 0; i < parts.Length - 1 && o != null; i++)
            {
                o = Read(o, parts[i]);
            }

            PropertyInfo pi = o == null ? null : o.GetType().GetProperty(parts[parts.Length - 1]);
            if (pi != null && pi.CanWrite)
            {
                pi.SetValue(o, XamlReader.Convert(XamlReader.GetMember(Target, Property), pi.PropertyType));
            }
        }

        private void Hook(object o, string part)
        {
            var notifier = o as INotifyPropertyChanged;
            if (notifier == null)
            {
                return;
            }

            PropertyChangedEventHandler h = (s, e) =>
            {
                if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == part)
                {
                    // A change raised off the UI thread is queued onto it here, while Silverlight
                    // gives an invalid cross-thread access error for such a change to a bound
                    // source.
                    if (Dispatcher.UI.CheckAccess())
                    {
                        Refresh();
                    }
                    else
                    {
                        Dispatcher.UI.BeginInvoke(Refresh);
                    }
                }
            };
            notifier.PropertyChanged += h;
            unhook.Add(() => notifier.PropertyChanged -= h);
        }

        private static object Read(object o, string name)
        {
            PropertyInfo pi = o.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static | BindingFlags.FlattenHierarchy);
            return pi == null ? null : pi.GetValue(pi.GetGetMethod().IsStatic ? null : o);
        }
    }
}
