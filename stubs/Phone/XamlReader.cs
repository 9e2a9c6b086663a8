// Stand-in for Silverlight's XAML loader: Application.LoadComponent reads a page's embedded .xaml and
// builds its elements into the page: properties, names (FindName), event handlers by name, {Binding},
// {StaticResource}, property elements, attached properties and DataTemplates built anew for each item.
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Xml.Linq;
using Microsoft.Phone.Shell;

namespace System.Windows.Markup
{
    public class XamlParseException : Exception
    {
        public XamlParseException(string message)
            : base(message)
        {
        }
    }

    internal static class XamlReader
    {
        private static readonly XNamespace X = "http://schemas.microsoft.com/winfx/2006/xaml";
        private static readonly XNamespace Presentation = "http://schemas.microsoft.com/winfx/2006/xaml/presentation";
        private static readonly string[] PresentationNamespaces =
        {
            "System.Windows", "System.Windows.Controls", "System.Windows.Controls.Primitives", "System.Windows.Media",
            "System.Windows.Media.Animation", "System.Windows.Data",
        };

        private static readonly Dictionary<string, Type> pages = new Dictionary<string, Type>();
        private static readonly Dictionary<XName, Type> types = new Dictionary<XName, Type>();

        internal sealed class NoPageException : Exception
        {
            public NoPageException(string message)
                : base(message)
            {
            }
        }

        /// <summary>A DataTemplate's XAML with the page it was written in, built anew on each use.</summary>
        internal sealed class Template
        {
            private readonly Func<DependencyObject> build;

            private Template(Func<DependencyObject> build)
            {
                this.build = build;
            }

            internal static Template For(Context ctx, XElement e)
            {
                List<object> parents = ctx.Parents.ToList();
                return new Template(() =>
                {
                    var local = new Context(ctx.Component, parents);
                    var root = Create(local, e) as FrameworkElement;
                    if (root != null)
                    {
                        root.NameScope = local.Names;
                    }

                    return root;
                });
            }

            /// <summary>The template an item list uses for its DisplayMemberPath.</summary>
            internal static Template ForPath(string path)
            {
                return new Template(() =>
                {
                    var tb = new TextBlock();
                    Bind(tb, "Text", new Binding(path));
                    return tb;
                });
            }

            internal DependencyObject Build()
            {
                return build();
            }
        }

        internal sealed class Context
        {
            internal Context(object component, IEnumerable<object> parents)
            {
                Component = component;
                Parents = new Stack<object>(parents.Reverse());
            }

            /// <summary>The x:Class instance, whose methods handle the events.</summary>
            internal object Component { get; private set; }

            internal Stack<object> Parents { get; private set; }

            internal Dictionary<string, object> Names { get; } = new Dictionary<string, object>();
        }

        internal static void LoadComponent(object component, Uri resourceLocator)
        {
            string s = resourceLocator.OriginalString;
            // The assembly named in the address is ignored: the XAML is always read from the
            // component's own assembly, while Silverlight loads it from the assembly the address
            // names.
            XElement root = Document(component.GetType().Assembly, s.Substring(s.IndexOf("component/") + 10));
            var ctx = new Context(component, new object[0]);
            var fe = component as FrameworkElement;
            if (fe != null)
            {
                fe.NameScope = ctx.Names;
            }

            Fill(ctx, component, root);
        }

        /// <summary>The class of the page whose XAML is at the address, as the phone's frame finds it.</summary>
        internal static Type PageType(Uri source)
        {
            string path = source.OriginalString.Split('?')[0].TrimStart('/');
            lock (pages)
            {
                Type type;
                if (!pages.TryGetValue(path, out type))
                {
                    Assembly app = Application.Current.GetType().Assembly;
                    if (app.GetManifestResourceInfo(path) == null)
                    {
                        throw new NoPageException("No XAML file at " + source.OriginalString);
                    }

                    string cls = (string)Document(app, path).Attribute(X + "Class");
                    type = cls == null ? null : app.GetType(cls);
                    if (type == null)
                    {
                        throw new NoPageException("No page class for " + source.OriginalString);
                    }

                    pages[path] = type;
                }

                return type;
            }
        }

        internal static void Bind(DependencyObject target, string property, Binding binding)
        {
            var b = new BindingExpression(target, property, binding);
            (target.Bindings ?? (target.Bindings = new List<BindingExpression>())).Add(b);
            b.Refresh();
        }

        /// <summary>Sets a property by name: the control's own property, a registered one, or kept as an attribute.</summary>
        internal static void SetMember(DependencyObject target, string name, object value)
        {
            PropertyInfo pi = Property(target.GetType(), name);
            if (pi != null && pi.CanWrite)
            {
                pi.SetValue(target, Convert(value, pi.PropertyType));
                return;
            }

            DependencyProperty dp = DependencyProperty.Find(target.GetType(), name);
            if (dp != null)
            {
                target.SetValue(dp, Convert(value, dp.PropertyType));
                return;
            }

            // A name that matches nothing is kept in Attributes instead of failing; Silverlight's
            // parser raises a XamlParseException for an attribute it cannot set.
            target.Attributes[name] = value;
        }

        internal static object GetMember(DependencyObject target, string name)
        {
            PropertyInfo pi = Property(target.GetType(), name);
            if (pi != null)
            {
                return pi.GetValue(target);
            }

            DependencyProperty dp = DependencyProperty.Find(target.GetType(), name);
            object value;
            return dp != null ? target.GetValue(dp) : target.Attributes.TryGetValue(name, out value) ? value : null;
        }

        internal static object Convert(object value, Type type)
        {
            Type t = Nullable.GetUnderlyingType(type) ?? type;
            if (value == null || t.IsInstanceOfType(value))
            {
                return value == null && t.IsValueType && t == type ? Activator.CreateInstance(t) : value;
            }

            string s = value as string;
            if (t == typeof(string))
            {
                return value.ToString();
            }

            if (s == null)
            {
                return t.IsEnum ? Enum.ToObject(t, value) : System.Convert.ChangeType(value, t, CultureInfo.InvariantCulture);
            }

            if (t.IsEnum)
            {
                return Enum.Parse(t, s, true);
            }

            if (t == typeof(double))
            {
                return s == "Auto" ? double.NaN : double.Parse(s, CultureInfo.InvariantCulture);
            }

            if (t == typeof(GridLength))
            {
                return s == "Auto" ? GridLength.Auto
                    : s.EndsWith("*") ? new GridLength(s == "*" ? 1 : double.Parse(s.TrimEnd('*'), CultureInfo.InvariantCulture), GridUnitType.Star)
                    : new GridLength(double.Parse(s, CultureInfo.InvariantCulture));
            }

            if (t == typeof(Uri))
            {
                return new Uri(s, UriKind.RelativeOrAbsolute);
            }

            if (t == typeof(Color))
            {
                return ColorOf(s);
            }

            if (typeof(Brush).IsAssignableFrom(t))
            {
                return new SolidColorBrush(ColorOf(s));
            }

            if (t == typeof(FontFamily))
            {
                return new FontFamily(s);
            }

            if (t == typeof(Type))
            {
                return TypeOf(Presentation + s);
            }

            return System.Convert.ChangeType(s, t, CultureInfo.InvariantCulture);
        }

        private static Color ColorOf(string s)
        {
            if (s.StartsWith("#"))
            {
                return Color.Parse(s);
            }

            PropertyInfo named = typeof(Colors).GetProperty(s);
            // An unknown color name gives Transparent here, while Silverlight rejects it as a
            // parse error.
            return named != null ? (Color)named.GetValue(null) : Colors.Transparent;
        }

        private static PropertyInfo Property(Type type, string name)
        {
            for (Type t = type; t != null; t = t.BaseType)
            {
                PropertyInfo pi = t.GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                if (pi != null && pi.GetIndexParameters().Length == 0)
                {
                    return pi;
                }
            }

            return null;
        }

        private static XElement Document(Assembly assembly, string name)
        {
            using (Stream stream = assembly.GetManifestResourceStream(name))
            {
                if (stream == null)
                {
                    throw new XamlParseException("No XAML resource " + name + " in " + assembly.GetName().Name);
                }

                return XDocument.Load(stream).Root;
            }
        }

        private static Type TypeOf(XName name)
        {
            lock (types)
            {
                Type type;
                if (types.TryGetValue(name, out type))
                {
                    return type;
                }

                string ns = name.NamespaceName;
                // For a clr-namespace, the assembly= part is dropped and every loaded assembly is
                // searched, so a type in an assembly not yet loaded is not found; Silverlight
                // loads the named assembly.
                IEnumerable<string> candidates = ns == Presentation.NamespaceName
                    ? PresentationNamespaces.Select(n => n + "." + name.LocalName)
                    : new[] { ns.Substring(ns.IndexOf(':') + 1).Split(';')[0] + "." + name.LocalName };
                foreach (string full in candidates)
                {
                    type = typeof(UIElement).Assembly.GetType(full)
                        ?? AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(full)).FirstOrDefault(t => t != null);
                    if (type != null)
                    {
                        break;
                    }
                }

                if (type == null)
                {
                    throw new XamlParseException("Unknown XAML element " + name);
                }

                types[name] = type;
                return type;
            }
        }

        private static object Create(Context ctx, XElement e)
        {
            Type type = TypeOf(e.Name);
            if (type == typeof(DataTemplate))
            {
                XElement content = e.Elements().FirstOrDefault();
                return new DataTemplate { Source = content == null ? null : Template.For(ctx, content) };
            }

            object o = Activator.CreateInstance(type);
            var sb = o as Storyboard;
            if (sb != null)
            {
                sb.Scope = ctx.Component as FrameworkElement;
            }

            Fill(ctx, o, e);
            return o;
        }

        private static void Fill(Context ctx, object o, XElement e)
        {
            ctx.Parents.Push(o);
            var deferred = new List<XAttribute>();
            foreach (XAttribute a in e.Attributes())
            {
                if (a.Name.LocalName == "SelectedIndex" || a.Name.LocalName == "SelectedItem")
                {
                    deferred.Add(a);
                }
                else
                {
                    Attribute(ctx, o, a);
                }
            }

            foreach (XElement child in e.Elements())
            {
                if (child.Name.LocalName.Contains("."))
                {
                    PropertyElement(ctx, o, child);
                }
                else
                {
                    AddContent(o, Create(ctx, child), child);
                }
            }

            if (!e.HasElements && !string.IsNullOrWhiteSpace(e.Value))
            {
                AddContent(o, e.Value.Trim(), e);
            }

            foreach (XAttribute a in deferred)
            {
                Attribute(ctx, o, a);
            }

            ctx.Parents.Pop();
        }

        private static void Attribute(Context ctx, object o, XAttribute a)
        {
            string ns = a.Name.NamespaceName;
            string local = a.Name.LocalName;
            if (a.IsNamespaceDeclaration)
            {
                return;
            }

            if (a.Name == X + "Name" || (ns.Length == 0 && local == "Name"))
            {
                ctx.Names[a.Value] = o;
                var fe = o as FrameworkElement;
                if (fe != null)
                {
                    fe.Name = a.Value;
                }

                return;
            }

            if (ns.Length > 0 && !ns.StartsWith("clr-namespace:"))
            {
                return;
            }

            var target = o as DependencyObject;
            int dot = local.IndexOf('.');
            if (dot > 0)
            {
                Attach(target, TypeOf(XName.Get(local.Substring(0, dot), ns.Length == 0 ? Presentation.NamespaceName : ns)), local.Substring(dot + 1), Value(ctx, a.Value));
                return;
            }

            EventInfo ev = o.GetType().GetEvent(local);
            if (ev != null)
            {
                MethodInfo handler = ctx.Component.GetType().GetMethod(a.Value, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (handler == null)
                {
                    throw new XamlParseException("No handler " + a.Value + " for " + local + " on " + ctx.Component.GetType().Name);
                }

                ev.AddEventHandler(o, Delegate.CreateDelegate(ev.EventHandlerType, ctx.Component, handler));
                return;
            }

            object value = Value(ctx, a.Value);
            var binding = value as Binding;
            if (binding != null && target != null)
            {
                Bind(target, local, binding);
            }
            else if (target != null)
            {
                SetMember(target, local, value);
            }
            else
            {
                PropertyInfo pi = Property(o.GetType(), local);
                if (pi != null)
                {
                    pi.SetValue(o, Convert(value, pi.PropertyType));
                }
            }
        }

        private static void Attach(DependencyObject target, Type owner, string property, object value)
        {
            for (Type t = owner; t != null; t = t.BaseType)
            {
                // A property may be registered by a base class (Storyboard.TargetName by Timeline).
                RuntimeHelpers.RunClassConstructor(t.TypeHandle);
            }

            DependencyProperty dp = DependencyProperty.Find(owner, property);
            if (dp != null && target != null)
            {
                target.SetValue(dp, Convert(value, dp.PropertyType));
            }
            else if (target != null)
            {
                // An attached property that is not registered is likewise stored by name here
                // rather than rejected.
                target.Attributes[owner.Name + "." + property] = value;
            }
        }

        private static void PropertyElement(Context ctx, object o, XElement e)
        {
            string local = e.Name.LocalName;
            int dot = local.IndexOf('.');
            string property = local.Substring(dot + 1);
            List<object> values = e.Elements().Select(c => Create(ctx, c)).ToList();
            if (!string.IsNullOrWhiteSpace(e.Value) && !e.HasElements)
            {
                values.Add(e.Value.Trim());
            }

            PropertyInfo pi = Property(o.GetType(), property);
            if (pi == null)
            {
                Attach(o as DependencyObject, TypeOf(XName.Get(local.Substring(0, dot), e.Name.NamespaceName)), property, values.FirstOrDefault());
                return;
            }

            object current = pi.GetValue(o);
            if (current is ResourceDictionary || (current is IList && !(values.Count == 1 && pi.CanWrite && pi.PropertyType.IsInstanceOfType(values[0]))))
            {
                for (int i = 0; i < values.Count; i++)
                {
                    AddContent(current, values[i], e.Elements().ElementAt(i));
                }
            }
            else if (values.Count > 0)
            {
                pi.SetValue(o, Convert(values[0], pi.PropertyType));
                var owner = o as FrameworkElement;
                if (owner != null)
                {
                    owner.Adopt(values[0]);
                }
            }
        }

        /// <summary>Puts a child where the element keeps its content.</summary>
        private static void AddContent(object o, object child, XElement e)
        {
            var resources = o as ResourceDictionary;
            if (resources != null)
            {
                var style = child as Style;
                resources.Add((string)e.Attribute(X + "Key") ?? (string)e.Attribute(X + "Name") ?? (object)(style == null ? null : style.TargetType), child);
            }
            else if (o is Panel)
            {
                ((Panel)o).Children.Add((UIElement)child);
            }
            else if (o is ItemsControl)
            {
                ((ItemsControl)o).Items.Add(child);
            }
            else if (o is ContentControl)
            {
                ((ContentControl)o).Content = child;
            }
            else if (o is UserControl)
            {
                ((UserControl)o).Content = (UIElement)child;
            }
            else if (o is Border)
            {
                ((Border)o).Child = (UIElement)child;
            }
            else if (o is TextBlock)
            {
                ((TextBlock)o).Text = child as string;
            }
            else if (o is Style)
            {
                ((Style)o).Setters.Add((SetterBase)child);
            }
            else if (o is Storyboard)
            {
                ((Storyboard)o).Children.Add((Timeline)child);
            }
            else if (o is ApplicationBar)
            {
                ((ApplicationBar)o).Buttons.Add(child);
            }
            else if (o is IList)
            {
                ((IList)o).Add(child);
            }
            else
            {
                throw new XamlParseException(o.GetType().Name + " takes no content " + e.Name.LocalName);
            }
        }

        /// <summary>An attribute's value: text, or a markup extension ({Binding}, {StaticResource}, {x:Null}).</summary>
        private static object Value(Context ctx, string text)
        {
            if (!text.StartsWith("{") || text.StartsWith("{}"))
            {
                return text.StartsWith("{}") ? text.Substring(2) : text;
            }

            string inner = text.Substring(1, text.Length - 2).Trim();
            int space = inner.IndexOf(' ');
            string kind = space < 0 ? inner : inner.Substring(0, space);
            string args = space < 0 ? string.Empty : inner.Substring(space + 1).Trim();
            switch (kind)
            {
                case "x:Null":
                    return null;
                case "StaticResource":
                    return Resource(ctx, args);
                // TemplateBinding gives null here, while in a Silverlight control template it
                // follows the templated parent's property.
                case "TemplateBinding":
                    return null;
                case "Binding":
                    var binding = new Binding();
                    foreach (string part in SplitArgs(args))
                    {
                        int eq = part.IndexOf('=');
                        string key = eq < 0 ? "Path" : part.Substring(0, eq).Trim();
                        string value = eq < 0 ? part : part.Substring(eq + 1).Trim();
                        // Only Path, Mode, Source and StringFormat are read; other keys such as
                        // Converter or ElementName are dropped without error, though Silverlight
                        // honours them.
                        if (key == "Path")
                        {
                            binding.Path = value;
                        }
                        else if (key == "Mode")
                        {
                            binding.Mode = (BindingMode)Enum.Parse(typeof(BindingMode), value);
                        }
                        else if (key == "Source")
                        {
                            binding.Source = Value(ctx, value);
                        }
                        else if (key == "StringFormat")
                        {
                            binding.StringFormat = value.Trim('\'');
                        }
                    }

                    return binding;
                default:
                    throw new XamlParseException("Unknown markup extension " + text);
            }
        }

        private static IEnumerable<string> SplitArgs(string args)
        {
            int depth = 0, start = 0;
            for (int i = 0; i <= args.Length; i++)
            {
                if (i == args.Length || (args[i] == ',' && depth == 0))
                {
                    string part = args.Substring(start, i - start).Trim();
                    if (part.Length > 0)
                    {
                        yield return part;
                    }

                    start = i + 1;
                }
                else if (args[i] == '{')
                {
                    depth++;
                }
                else if (args[i] == '}')
                {
                    depth--;
                }
            }
        }

        /// <summary>{StaticResource}: the nearest element's resources, then the application's (with the theme's).</summary>
        private static object Resource(Context ctx, string key)
        {
            foreach (object parent in ctx.Parents)
            {
                var fe = parent as FrameworkElement;
                if (fe != null && fe.Resources.Contains(key))
                {
                    return fe.Resources[key];
                }

                var app = parent as Application;
                if (app != null && app.Resources.Contains(key))
                {
                    return app.Resources[key];
                }
            }

            if (Application.Current != null && Application.Current.Resources.Contains(key))
            {
                return Application.Current.Resources[key];
            }

            throw new XamlParseException("Cannot find resource " + key);
        }
    }
}
