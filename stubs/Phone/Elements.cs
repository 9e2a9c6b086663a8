// Stand-in for Silverlight's element tree: UIElement, FrameworkElement and the plain controls the app's
// pages hold (panels, text, buttons, check boxes, progress bars), with the input events a finger raises.
using System.Collections;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Phone.Controls;

namespace System.Windows
{
    public enum Visibility
    {
        Visible = 0,
        Collapsed = 1,
    }

    public struct Point
    {
        public Point(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; set; }

        public double Y { get; set; }
    }

    public class RoutedEventArgs : EventArgs
    {
        public object OriginalSource { get; internal set; }
    }

    public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);

    public abstract class UIElement : DependencyObject
    {
        private Visibility visibility;

        public Visibility Visibility
        {
            get
            {
                return visibility;
            }

            set
            {
                visibility = value;
                Changed("Visibility");
            }
        }

        public bool IsHitTestVisible { get; set; } = true;

        public event MouseButtonEventHandler MouseLeftButtonDown;

        public event KeyEventHandler KeyDown;

        public event KeyEventHandler KeyUp;

        public event RoutedEventHandler GotFocus;

        public event EventHandler<ManipulationCompletedEventArgs> ManipulationCompleted;

        protected virtual void OnManipulationCompleted(ManipulationCompletedEventArgs e)
        {
            if (ManipulationCompleted != null)
            {
                ManipulationCompleted(this, e);
            }
        }

        internal void RaiseManipulationCompleted(ManipulationCompletedEventArgs e)
        {
            OnManipulationCompleted(e);
        }

        /// <summary>A finger touches the element: the event bubbles up through its parents.</summary>
        internal void RaiseMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            e.OriginalSource = this;
            VisualTreeHelper.Touched = this;
            for (UIElement el = this; el != null && !e.Handled; el = (el as FrameworkElement) == null ? null : ((FrameworkElement)el).Parent)
            {
                if (el.MouseLeftButtonDown != null)
                {
                    el.MouseLeftButtonDown(el, e);
                }
            }
        }

        internal void RaiseKey(KeyEventArgs e)
        {
            e.OriginalSource = this;
            for (UIElement el = this; el != null && !e.Handled; el = (el as FrameworkElement) == null ? null : ((FrameworkElement)el).Parent)
            {
                if (el.KeyDown != null)
                {
                    el.KeyDown(el, e);
                }

                if (!e.Handled && el.KeyUp != null)
                {
                    el.KeyUp(el, e);
                }
            }
        }

        internal void RaiseGotFocus()
        {
            if (GotFocus != null)
            {
                GotFocus(this, new RoutedEventArgs { OriginalSource = this });
            }
        }
    }

    public class FrameworkElement : UIElement
    {
        private object dataContext;
        private bool hasDataContext;
        private ResourceDictionary resources;

        /// <summary>Names registered by the XAML this element is the root of.</summary>
        internal Dictionary<string, object> NameScope;

        public string Name { get; set; }

        public object Tag { get; set; }

        public FrameworkElement Parent { get; internal set; }

        public double Width { get; set; } = double.NaN;

        public double Height { get; set; } = double.NaN;

        /// <summary>
        /// Gives a fixed 480 when no Width is set, and the Width itself otherwise. Silverlight
        /// works ActualWidth out from layout, so a stretched element reports its real rendered size
        /// there.
        /// </summary>
        public double ActualWidth
        {
            get { return double.IsNaN(Width) ? 480 : Width; }
        }

        public Style Style { get; set; }

        public ResourceDictionary Resources
        {
            get { return resources ?? (resources = new ResourceDictionary()); }
            set { resources = value; }
        }

        public object DataContext
        {
            get
            {
                if (hasDataContext)
                {
                    return dataContext;
                }

                return Parent == null ? null : Parent.DataContext;
            }

            set
            {
                dataContext = value;
                hasDataContext = true;
                Attached();
            }
        }

        public event RoutedEventHandler Loaded;

        public object FindName(string name)
        {
            for (FrameworkElement el = this; el != null; el = el.Parent)
            {
                object found;
                if (el.NameScope != null && el.NameScope.TryGetValue(name, out found))
                {
                    return found;
                }
            }

            return null;
        }

        /// <summary>The elements this one holds, for the tree walks of the stand-in.</summary>
        internal virtual IEnumerable<FrameworkElement> Nodes
        {
            get
            {
                var menu = ContextMenuService.GetContextMenu(this) as FrameworkElement;
                if (menu != null)
                {
                    yield return menu;
                }
            }
        }

        internal void Adopt(object child)
        {
            var fe = child as FrameworkElement;
            if (fe != null)
            {
                fe.Parent = this;
                fe.Attached();
            }
        }

        /// <summary>The element joined a tree or got a DataContext: its bindings read their sources again.</summary>
        internal void Attached()
        {
            RefreshBindings();
            foreach (FrameworkElement child in Nodes)
            {
                if (!child.hasDataContext)
                {
                    child.Attached();
                }
                else
                {
                    child.RefreshBindings();
                }
            }
        }

        internal void RaiseLoaded()
        {
            foreach (FrameworkElement child in new List<FrameworkElement>(Nodes))
            {
                child.RaiseLoaded();
            }

            if (Loaded != null)
            {
                Loaded(this, new RoutedEventArgs { OriginalSource = this });
            }
        }
    }

    public class PresentationFrameworkCollection<T> : IList<T>, IList
    {
        private readonly List<T> items = new List<T>();

        internal Action<int, T> Inserted;
        internal Action<int, T> Removed;

        public int Count
        {
            get { return items.Count; }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        bool IList.IsFixedSize
        {
            get { return false; }
        }

        bool ICollection.IsSynchronized
        {
            get { return false; }
        }

        object ICollection.SyncRoot
        {
            get { return items; }
        }

        public T this[int index]
        {
            get
            {
                return items[index];
            }

            set
            {
                RemoveAt(index);
                Insert(index, value);
            }
        }

        object IList.this[int index]
        {
            get { return this[index]; }
            set { this[index] = (T)value; }
        }

        public void Add(T value)
        {
            Insert(items.Count, value);
        }

        public void Insert(int index, T value)
        {
            items.Insert(index, value);
            if (Inserted != null)
            {
                Inserted(index, value);
            }
        }

        public bool Remove(T value)
        {
            int i = items.IndexOf(value);
            if (i < 0)
            {
                return false;
            }

            RemoveAt(i);
            return true;
        }

        public void RemoveAt(int index)
        {
            T value = items[index];
            items.RemoveAt(index);
            if (Removed != null)
            {
                Removed(index, value);
            }
        }

        public void Clear()
        {
            while (items.Count > 0)
            {
                RemoveAt(items.Count - 1);
            }
        }

        public bool Contains(T value)
        {
            return items.Contains(value);
        }

        public int IndexOf(T value)
        {
            return items.IndexOf(value);
        }

        public void CopyTo(T[] array, int arrayIndex)
        {
            items.CopyTo(array, arrayIndex);
        }

        public IEnumerator<T> GetEnumerator()
        {
            return items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return items.GetEnumerator();
        }

        int IList.Add(object value)
        {
            Add((T)value);
            return items.Count - 1;
        }

        bool IList.Contains(object value)
        {
            return value is T && Contains((T)value);
        }

        int IList.IndexOf(object value)
        {
            return value is T ? IndexOf((T)value) : -1;
        }

        void IList.Insert(int index, object value)
        {
            Insert(index, (T)value);
        }

        void IList.Remove(object value)
        {
            if (value is T)
            {
                Remove((T)value);
            }
        }

        void ICollection.CopyTo(Array array, int index)
        {
            ((ICollection)items).CopyTo(array, index);
        }
    }

    public enum GridUnitType
    {
        Auto = 0,
        Pixel = 1,
        Star = 2,
    }

    public struct GridLength
    {
        public GridLength(double pixels)
            : this(pixels, GridUnitType.Pixel)
        {
        }

        public GridLength(double value, GridUnitType type)
        {
            Value = value;
            GridUnitType = type;
        }

        public static GridLength Auto
        {
            get { return new GridLength(1, GridUnitType.Auto); }
        }

        public double Value { get; private set; }

        public GridUnitType GridUnitType { get; private set; }

        public bool IsAbsolute
        {
            get { return GridUnitType == GridUnitType.Pixel; }
        }
    }
}

namespace System.Windows.Input
{
    public enum Key
    {
        None = 0,
        Back = 2,
        Tab = 3,
        Enter = 4,
        Escape = 8,
        Space = 9,
        Unknown = 255,
    }

    public class KeyEventArgs : RoutedEventArgs
    {
        public KeyEventArgs(Key key)
        {
            Key = key;
        }

        public Key Key { get; private set; }

        public bool Handled { get; set; }
    }

    public delegate void KeyEventHandler(object sender, KeyEventArgs e);

    public class MouseEventArgs : RoutedEventArgs
    {
        /// <summary>
        /// Always returns the point (0, 0), whatever element is passed. Silverlight gives the
        /// pointer's position relative to that element.
        /// </summary>
        public Point GetPosition(UIElement relativeTo)
        {
            return new Point(0, 0);
        }
    }

    public class MouseButtonEventArgs : MouseEventArgs
    {
        public bool Handled { get; set; }
    }

    public delegate void MouseButtonEventHandler(object sender, MouseButtonEventArgs e);

    public sealed class ManipulationDelta
    {
        public Point Translation { get; internal set; }
    }

    public sealed class ManipulationCompletedEventArgs : RoutedEventArgs
    {
        public ManipulationCompletedEventArgs(double x, double y)
        {
            TotalManipulation = new ManipulationDelta { Translation = new Point(x, y) };
        }

        public ManipulationDelta TotalManipulation { get; private set; }

        public bool Handled { get; set; }
    }

    public static class FocusManager
    {
        internal static Control Focused;

        public static object GetFocusedElement()
        {
            return Focused;
        }
    }
}

namespace System.Windows.Controls.Primitives
{
    public abstract class ButtonBase : ContentControl
    {
        public event RoutedEventHandler Click;

        protected virtual void OnClick()
        {
            if (Click != null)
            {
                Click(this, new RoutedEventArgs { OriginalSource = this });
            }
        }

        /// <summary>A finger taps the button.</summary>
        internal void PerformClick()
        {
            if (IsEnabled)
            {
                OnClick();
            }
        }
    }

    public class ToggleButton : ButtonBase
    {
        private bool? isChecked = false;

        public bool? IsChecked
        {
            get
            {
                return isChecked;
            }

            set
            {
                if (isChecked == value)
                {
                    return;
                }

                isChecked = value;
                Changed("IsChecked");
                // A null IsChecked raises Unchecked here. Silverlight raises the separate
                // Indeterminate event for null.
                RoutedEventHandler h = value == true ? Checked : Unchecked;
                if (h != null)
                {
                    h(this, new RoutedEventArgs { OriginalSource = this });
                }
            }
        }

        public event RoutedEventHandler Checked;

        public event RoutedEventHandler Unchecked;

        protected override void OnClick()
        {
            IsChecked = !(IsChecked == true);
            base.OnClick();
        }
    }
}

namespace System.Windows.Controls
{
    public enum Orientation
    {
        Vertical = 0,
        Horizontal = 1,
    }

    public class Control : FrameworkElement
    {
        private bool isEnabled = true;

        public bool IsEnabled
        {
            get
            {
                return isEnabled && (Parent == null || !(Parent is Control) || ((Control)Parent).IsEnabled);
            }

            set
            {
                isEnabled = value;
                Changed("IsEnabled");
            }
        }

        public double FontSize { get; set; } = 20;

        /// <summary>
        /// Always records this control as focused and returns true, even when the control is
        /// disabled or collapsed. Silverlight's Control.Focus returns false when the control cannot
        /// take focus.
        /// </summary>
        public bool Focus()
        {
            FocusManager.Focused = this;
            RaiseGotFocus();
            return true;
        }
    }

    public class ContentControl : Control
    {
        private object content;
        private DataTemplate contentTemplate;
        private FrameworkElement visual;

        public object Content
        {
            get
            {
                return content;
            }

            set
            {
                content = value;
                Rebuild();
                Changed("Content");
            }
        }

        public DataTemplate ContentTemplate
        {
            get
            {
                return contentTemplate;
            }

            set
            {
                contentTemplate = value;
                Rebuild();
            }
        }

        internal override IEnumerable<FrameworkElement> Nodes
        {
            get
            {
                foreach (FrameworkElement fe in base.Nodes)
                {
                    yield return fe;
                }

                if (visual != null)
                {
                    yield return visual;
                }
            }
        }

        /// <summary>An element is shown as it is; other content through the ContentTemplate.</summary>
        private void Rebuild()
        {
            visual = content as FrameworkElement;
            if (visual == null && content != null && contentTemplate != null)
            {
                visual = contentTemplate.LoadContent() as FrameworkElement;
                if (visual != null)
                {
                    visual.DataContext = content;
                }
            }

            Adopt(visual);
        }
    }

    public class UserControl : Control
    {
        private UIElement content;

        public UIElement Content
        {
            get
            {
                return content;
            }

            set
            {
                content = value;
                Adopt(value);
            }
        }

        internal override IEnumerable<FrameworkElement> Nodes
        {
            get
            {
                foreach (FrameworkElement fe in base.Nodes)
                {
                    yield return fe;
                }

                if (content is FrameworkElement)
                {
                    yield return (FrameworkElement)content;
                }
            }
        }
    }

    public sealed class UIElementCollection : PresentationFrameworkCollection<UIElement>
    {
    }

    public abstract class Panel : FrameworkElement
    {
        private readonly UIElementCollection children = new UIElementCollection();

        protected Panel()
        {
            // Only insertion is handled, so a child removed from Children keeps its Parent and
            // still inherits DataContext and finds names through it. In Silverlight, removing a
            // child takes it out of the visual tree.
            children.Inserted = (i, e) => Adopt(e);
        }

        public UIElementCollection Children
        {
            get { return children; }
        }

        public Brush Background { get; set; }

        internal override IEnumerable<FrameworkElement> Nodes
        {
            get
            {
                foreach (FrameworkElement fe in base.Nodes)
                {
                    yield return fe;
                }

                foreach (UIElement e in children)
                {
                    if (e is FrameworkElement)
                    {
                        yield return (FrameworkElement)e;
                    }
                }
            }
        }
    }

    public class StackPanel : Panel
    {
        public Orientation Orientation { get; set; }
    }

    public class RowDefinition : DependencyObject
    {
        public GridLength Height { get; set; } = new GridLength(1, GridUnitType.Star);

        public double MaxHeight { get; set; } = double.PositiveInfinity;
    }

    public class ColumnDefinition : DependencyObject
    {
        public GridLength Width { get; set; } = new GridLength(1, GridUnitType.Star);
    }

    public sealed class RowDefinitionCollection : PresentationFrameworkCollection<RowDefinition>
    {
    }

    public sealed class ColumnDefinitionCollection : PresentationFrameworkCollection<ColumnDefinition>
    {
    }

    public class Grid : Panel
    {
        public static readonly DependencyProperty RowProperty = DependencyProperty.RegisterAttached("Row", typeof(int), typeof(Grid), null);
        public static readonly DependencyProperty ColumnProperty = DependencyProperty.RegisterAttached("Column", typeof(int), typeof(Grid), null);
        public static readonly DependencyProperty RowSpanProperty = DependencyProperty.RegisterAttached("RowSpan", typeof(int), typeof(Grid), new PropertyMetadata(1));
        public static readonly DependencyProperty ColumnSpanProperty = DependencyProperty.RegisterAttached("ColumnSpan", typeof(int), typeof(Grid), new PropertyMetadata(1));

        private readonly RowDefinitionCollection rows = new RowDefinitionCollection();
        private readonly ColumnDefinitionCollection columns = new ColumnDefinitionCollection();

        public RowDefinitionCollection RowDefinitions
        {
            get { return rows; }
        }

        public ColumnDefinitionCollection ColumnDefinitions
        {
            get { return columns; }
        }

        public static int GetRow(UIElement element)
        {
            return (int)element.GetValue(RowProperty);
        }
    }

    public class Border : FrameworkElement
    {
        private UIElement child;

        public UIElement Child
        {
            get
            {
                return child;
            }

            set
            {
                child = value;
                Adopt(value);
            }
        }

        public Brush Background { get; set; }

        internal override IEnumerable<FrameworkElement> Nodes
        {
            get
            {
                foreach (FrameworkElement fe in base.Nodes)
                {
                    yield return fe;
                }

                if (child is FrameworkElement)
                {
                    yield return (FrameworkElement)child;
                }
            }
        }
    }

    public class ScrollViewer : ContentControl
    {
    }

    public class TextBlock : FrameworkElement
    {
        private string text = string.Empty;

        public string Text
        {
            get { return text; }
            set { text = value ?? string.Empty; }
        }

        public double FontSize { get; set; } = 20;

        public Brush Foreground { get; set; }
    }

    public class TextBox : Control
    {
        private string text = string.Empty;

        public string Text
        {
            get
            {
                return text;
            }

            set
            {
                if (text == (value ?? string.Empty))
                {
                    return;
                }

                text = value ?? string.Empty;
                Changed("Text");
            }
        }

        /// <summary>
        /// The body is empty, so no text is selected. Silverlight's SelectAll selects the whole
        /// Text.
        /// </summary>
        public void SelectAll()
        {
        }
    }

    public sealed class PasswordBox : Control
    {
        private string password = string.Empty;

        public string Password
        {
            get
            {
                return password;
            }

            set
            {
                password = value ?? string.Empty;
                Changed("Password");
            }
        }
    }

    public class Button : ButtonBase
    {
    }

    public class HyperlinkButton : ButtonBase
    {
        public Uri NavigateUri { get; set; }

        public string TargetName { get; set; }

        protected override void OnClick()
        {
            base.OnClick();
            if (NavigateUri != null)
            {
                Microsoft.Phone.PhoneHost.OpenLink(NavigateUri);
            }
        }
    }

    public class CheckBox : ToggleButton
    {
    }

    public class ProgressBar : Control
    {
        public bool IsIndeterminate { get; set; }
    }

    public class Image : FrameworkElement
    {
        /// <summary>The image's address; the stand-in draws no pictures.</summary>
        public object Source { get; set; }
    }
}
