// Stand-in for Silverlight's item controls and the phone toolkit's: ItemsControl, ListBox, Pivot,
// ListPicker, ContextMenu and MenuItem. Items and ItemsSource stay in step; each item gets a container
// built from the ItemTemplate; selection raises SelectionChanged at once, as on the phone.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Markup;

namespace System.Windows.Controls
{
    public sealed class ItemCollection : PresentationFrameworkCollection<object>
    {
    }

    public class SelectionChangedEventArgs : RoutedEventArgs
    {
        public SelectionChangedEventArgs(IList removedItems, IList addedItems)
        {
            RemovedItems = removedItems;
            AddedItems = addedItems;
        }

        public IList AddedItems { get; private set; }

        public IList RemovedItems { get; private set; }
    }

    public delegate void SelectionChangedEventHandler(object sender, SelectionChangedEventArgs e);

    /// <summary>
    /// Only index lookups exist here; Silverlight's generator also maps items to containers through
    /// ContainerFromItem and ItemFromContainer.
    /// </summary>
    public sealed class ItemContainerGenerator
    {
        private readonly ItemsControl owner;

        internal ItemContainerGenerator(ItemsControl owner)
        {
            this.owner = owner;
        }

        public DependencyObject ContainerFromIndex(int index)
        {
            return index >= 0 && index < owner.Containers.Count ? owner.Containers[index] : null;
        }

        public int IndexFromContainer(DependencyObject container)
        {
            return owner.Containers.IndexOf(container as FrameworkElement);
        }
    }

    public class ItemsControl : Control
    {
        private readonly ItemCollection items = new ItemCollection();
        private IEnumerable itemsSource;
        private DataTemplate itemTemplate;

        internal readonly List<FrameworkElement> Containers = new List<FrameworkElement>();

        public ItemsControl()
        {
            ItemContainerGenerator = new ItemContainerGenerator(this);
            items.Inserted = (i, item) =>
            {
                FrameworkElement c = ContainerFor(item);
                Containers.Insert(i, c);
                Adopt(c);
                OnInserted(i);
            };
            items.Removed = (i, item) =>
            {
                Containers.RemoveAt(i);
                OnRemoved(i);
            };
        }

        public ItemCollection Items
        {
            get { return items; }
        }

        public ItemContainerGenerator ItemContainerGenerator { get; private set; }

        public string DisplayMemberPath { get; set; }

        public DataTemplate ItemTemplate
        {
            get
            {
                return itemTemplate;
            }

            set
            {
                itemTemplate = value;
                for (int i = 0; i < Containers.Count; i++)
                {
                    var cc = Containers[i] as ContentControl;
                    if (cc != null && cc != items[i])
                    {
                        cc.ContentTemplate = value;
                    }
                }
            }
        }

        public IEnumerable ItemsSource
        {
            get
            {
                return itemsSource;
            }

            set
            {
                var old = itemsSource as INotifyCollectionChanged;
                if (old != null)
                {
                    old.CollectionChanged -= SourceChanged;
                }

                itemsSource = value;
                var now = value as INotifyCollectionChanged;
                if (now != null)
                {
                    now.CollectionChanged += SourceChanged;
                }

                Resync();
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

                foreach (FrameworkElement c in Containers.ToArray())
                {
                    yield return c;
                }
            }
        }

        internal virtual void OnInserted(int index)
        {
        }

        internal virtual void OnRemoved(int index)
        {
        }

        /// <summary>The container the control shows an item in; an element is its own container.</summary>
        internal virtual ContentControl NewContainer()
        {
            return new ContentControl();
        }

        private FrameworkElement ContainerFor(object item)
        {
            var fe = item as FrameworkElement;
            if (fe != null)
            {
                return fe;
            }

            ContentControl c = NewContainer();
            c.DataContext = item;
            if (itemTemplate != null)
            {
                c.ContentTemplate = itemTemplate;
            }
            else if (!string.IsNullOrEmpty(DisplayMemberPath))
            {
                c.ContentTemplate = new DataTemplate { Source = XamlReader.Template.ForPath(DisplayMemberPath) };
            }

            c.Content = item;
            return c;
        }

        private void SourceChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (Dispatcher.CheckAccess())
            {
                Resync();
            }
            else
            {
                Dispatcher.BeginInvoke(Resync);
            }
        }

        /// <summary>Items follow the source: items no longer there go, new ones come in at their place.</summary>
        private void Resync()
        {
            var wanted = new List<object>();
            if (itemsSource != null)
            {
                foreach (object o in itemsSource)
                {
                    wanted.Add(o);
                }
            }

            for (int i = items.Count - 1; i >= 0; i--)
            {
                if (!wanted.Exists(o => ReferenceEquals(o, items[i])))
                {
                    items.RemoveAt(i);
                }
            }

            for (int i = 0; i < wanted.Count; i++)
            {
                if (i < items.Count && ReferenceEquals(items[i], wanted[i]))
                {
                    continue;
                }

                for (int j = i + 1; j < items.Count; j++)
                {
                    if (ReferenceEquals(items[j], wanted[i]))
                    {
                        items.RemoveAt(j);
                        break;
                    }
                }

                items.Insert(i, wanted[i]);
            }

            while (items.Count > wanted.Count)
            {
                items.RemoveAt(items.Count - 1);
            }
        }
    }

    public class ListBoxItem : ContentControl
    {
        /// <summary>
        /// A plain flag that Select keeps in step. Setting it from outside changes nothing here,
        /// whereas in Silverlight setting IsSelected on a ListBoxItem selects that item in its
        /// ListBox.
        /// </summary>
        public bool IsSelected { get; set; }
    }

    /// <summary>
    /// Single selection only: there is no SelectionMode or SelectedItems as on Silverlight's
    /// ListBox.
    /// </summary>
    public class ListBox : Selector
    {
        /// <summary>
        /// Stored but never applied to the ListBoxItem containers, which Silverlight styles with
        /// it.
        /// </summary>
        public Style ItemContainerStyle { get; set; }

        /// <summary>
        /// Empty here; Silverlight's ListBox scrolls so the item is in view.
        /// </summary>
        public void ScrollIntoView(object item)
        {
        }

        internal override ContentControl NewContainer()
        {
            return new ListBoxItem();
        }
    }

    public class HeaderedItemsControl : ItemsControl
    {
        public object Header { get; set; }
    }
}

namespace System.Windows.Controls.Primitives
{
    public abstract class Selector : ItemsControl
    {
        private int selectedIndex = -1;

        public int SelectedIndex
        {
            get { return selectedIndex; }
            set { Select(value); }
        }

        public object SelectedItem
        {
            get { return selectedIndex >= 0 && selectedIndex < Items.Count ? Items[selectedIndex] : null; }
            set { Select(value == null ? -1 : Items.IndexOf(value)); }
        }

        public event SelectionChangedEventHandler SelectionChanged;

        internal void Select(int index)
        {
            if (index < -1 || index >= Items.Count)
            {
                index = -1;
            }

            if (index == selectedIndex)
            {
                return;
            }

            object old = SelectedItem;
            selectedIndex = index;
            for (int i = 0; i < Containers.Count; i++)
            {
                var lbi = Containers[i] as ListBoxItem;
                if (lbi != null)
                {
                    lbi.IsSelected = i == index;
                }
            }

            Changed("SelectedIndex");
            Changed("SelectedItem");
            object now = SelectedItem;
            if (SelectionChanged != null)
            {
                SelectionChanged(this, new SelectionChangedEventArgs(old == null ? new List<object>() : new List<object> { old },
                                                                     now == null ? new List<object>() : new List<object> { now }) { OriginalSource = this });
            }

            OnSelected();
        }

        internal virtual void OnSelected()
        {
        }

        internal override void OnInserted(int index)
        {
            if (index <= selectedIndex && selectedIndex >= 0)
            {
                selectedIndex++;
            }
        }

        internal override void OnRemoved(int index)
        {
            if (index == selectedIndex)
            {
                selectedIndex = Items.Count + 1;
                Select(-1);
            }
            else if (index < selectedIndex)
            {
                selectedIndex--;
            }
        }
    }
}

namespace Microsoft.Phone.Controls
{
    public class PivotItem : ContentControl
    {
        public object Header { get; set; }
    }

    public class PivotItemEventArgs : EventArgs
    {
        public PivotItemEventArgs(PivotItem item)
        {
            Item = item;
        }

        public PivotItem Item { get; private set; }
    }

    /// <summary>The phone's pivot: after it loads and after each change of page it raises LoadedPivotItem.</summary>
    public class Pivot : Selector
    {
        public Pivot()
        {
            Loaded += (s, e) =>
            {
                if (SelectedIndex < 0 && Items.Count > 0)
                {
                    SelectedIndex = 0;
                }
                else
                {
                    OnSelected();
                }
            };
        }

        public object Title { get; set; }

        /// <summary>
        /// Only this pivot event is raised; the phone's Pivot also has LoadingPivotItem,
        /// UnloadingPivotItem and UnloadedPivotItem.
        /// </summary>
        public event EventHandler<PivotItemEventArgs> LoadedPivotItem;

        internal override void OnSelected()
        {
            var item = SelectedItem as PivotItem;
            if (item != null)
            {
                Dispatcher.BeginInvoke(() =>
                {
                    if (SelectedItem == item && LoadedPivotItem != null)
                    {
                        LoadedPivotItem(this, new PivotItemEventArgs(item));
                    }
                });
            }
        }
    }

    public class ListPickerItem : ContentControl
    {
    }

    /// <summary>The toolkit's picker: once it holds items, one of them is always picked.</summary>
    public class ListPicker : Selector
    {
        public object Header { get; set; }

        internal override ContentControl NewContainer()
        {
            return new ListPickerItem();
        }

        internal override void OnInserted(int index)
        {
            base.OnInserted(index);
            if (SelectedIndex < 0)
            {
                SelectedIndex = 0;
            }
        }

        internal override void OnRemoved(int index)
        {
            base.OnRemoved(index);
            if (SelectedIndex < 0 && Items.Count > 0)
            {
                SelectedIndex = 0;
            }
        }
    }

    public class MenuBase : ItemsControl
    {
    }

    public class ContextMenu : MenuBase
    {
        private bool isOpen;

        /// <summary>
        /// Opening only flips the flag and raises Opened or Closed; the toolkit's menu also shows
        /// its items in a popup over the page.
        /// </summary>
        public bool IsOpen
        {
            get
            {
                return isOpen;
            }

            set
            {
                if (isOpen == value)
                {
                    return;
                }

                isOpen = value;
                RoutedEventHandler h = value ? Opened : Closed;
                if (h != null)
                {
                    h(this, new RoutedEventArgs { OriginalSource = this });
                }
            }
        }

        public event RoutedEventHandler Opened;

        public event RoutedEventHandler Closed;
    }

    public class MenuItem : HeaderedItemsControl
    {
        public event RoutedEventHandler Click;

        /// <summary>A finger taps the menu item; the menu closes first, as on the phone.</summary>
        internal void PerformClick()
        {
            var menu = Parent as ContextMenu;
            if (menu != null)
            {
                menu.IsOpen = false;
            }

            // Only Click runs; the toolkit's MenuItem also has Command and CommandParameter, and
            // it executes that command on a tap.
            if (IsEnabled && Click != null)
            {
                Click(this, new RoutedEventArgs { OriginalSource = this });
            }
        }
    }

    public static class ContextMenuService
    {
        public static readonly DependencyProperty ContextMenuProperty = DependencyProperty.RegisterAttached(
            "ContextMenu", typeof(ContextMenu), typeof(ContextMenuService), new PropertyMetadata((d, e) =>
            {
                var menu = e.NewValue as ContextMenu;
                var owner = d as FrameworkElement;
                if (menu != null && owner != null)
                {
                    owner.Adopt(menu);
                }
            }));

        /// <summary>
        /// There is no SetContextMenu as in the toolkit; a menu is attached by SetValue with
        /// ContextMenuProperty, whose callback makes the owner adopt it.
        /// </summary>
        public static ContextMenu GetContextMenu(DependencyObject element)
        {
            return element.GetValue(ContextMenuProperty) as ContextMenu;
        }
    }

    public class PerformanceProgressBar : ProgressBar
    {
    }
}
