// Stand-in for Silverlight 4's controls (System.Windows.Controls) and the Silverlight Toolkit's
// DockPanel and Accordion: panels, content and items controls, selectors, tabs, child windows,
// popups and tooltips, with the plain layout and selection behaviour the project relies on.
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace System.Windows.Controls
{
    public enum Orientation { Vertical, Horizontal }

    public class Control : FrameworkElement
    {
        internal FrameworkElement TemplateRoot;
        internal bool TemplateApplied;

        public Brush Background { get; set; }
        public Brush Foreground { get; set; }
        public Brush BorderBrush { get; set; }
        public Thickness BorderThickness { get; set; }
        public bool IsTabStop { get; set; } = true;

        public virtual void OnApplyTemplate() { }

        protected DependencyObject GetTemplateChild(string childName)
        {
            return Find(TemplateRoot, childName);
        }

        private static FrameworkElement Find(UIElement element, string name)
        {
            if (element is FrameworkElement fe && fe.Name == name)
                return fe;
            foreach (UIElement child in element?.VisualChildren() ?? Enumerable.Empty<UIElement>())
            {
                FrameworkElement found = Find(child, name);
                if (found != null)
                    return found;
            }
            return null;
        }

        internal override IEnumerable<UIElement> VisualChildren()
        {
            if (TemplateRoot != null)
                yield return TemplateRoot;
        }
    }

    public class ContentControl : Control
    {
        private object content;

        public object Content
        {
            get { return content; }
            set
            {
                content = value;
                if (value is UIElement element)
                    UIElementCollection.Adopt(this, element);
            }
        }

        internal override IEnumerable<UIElement> VisualChildren()
        {
            foreach (UIElement child in base.VisualChildren())
                yield return child;
            if (content is UIElement element)
                yield return element;
        }

        internal override string Describe()
        {
            return content == null || content is UIElement ? "" : " \"" + content + "\"";
        }
    }

    public class UserControl : Control
    {
        private UIElement content;

        public UIElement Content
        {
            get { return content; }
            set { content = value; UIElementCollection.Adopt(this, value); }
        }

        internal override IEnumerable<UIElement> VisualChildren()
        {
            if (content != null)
                yield return content;
        }
    }

    /// <summary>Children of a panel; elements added to a loaded tree get Loaded when the dispatcher next runs.</summary>
    public class UIElementCollection : Collection<UIElement>
    {
        private readonly UIElement owner;

        internal UIElementCollection(UIElement owner) { this.owner = owner; }

        internal static void Adopt(UIElement owner, UIElement child)
        {
            if (child == null)
                return;
            // An element that already has a parent is not checked, and removal never clears
            // VisualParent. Silverlight throws when an element that is already a child of another
            // element is added.
            child.VisualParent = owner;
            if (owner is FrameworkElement fe && fe.IsLoaded)
                Deployment.Current.Dispatcher.BeginInvoke(() => Plugin.Load(child));
        }

        protected override void InsertItem(int index, UIElement item)
        {
            base.InsertItem(index, item);
            Adopt(owner, item);
        }

        protected override void SetItem(int index, UIElement item)
        {
            base.SetItem(index, item);
            Adopt(owner, item);
        }
    }

    public class Panel : FrameworkElement
    {
        public Brush Background { get; set; }
        public UIElementCollection Children { get; }

        public Panel() { Children = new UIElementCollection(this); }

        internal override IEnumerable<UIElement> VisualChildren() { return Children; }
    }

    public class ColumnDefinition
    {
        internal Grid Owner;
        public GridLength Width { get; set; } = new GridLength(1, GridUnitType.Star);

        /// <summary>Its pixel width; star columns share what the pixel columns leave of the grid.</summary>
        public double ActualWidth
        {
            get
            {
                if (Width.GridUnitType == GridUnitType.Pixel)
                    return Width.Value;
                if (Owner == null)
                    return 0;
                double fixedWidth = Owner.ColumnDefinitions.Where(c => c.Width.GridUnitType == GridUnitType.Pixel).Sum(c => c.Width.Value);
                double stars = Owner.ColumnDefinitions.Where(c => c.Width.GridUnitType == GridUnitType.Star).Sum(c => c.Width.Value);
                // The width is computed when read, from the grid's ActualWidth, with no layout
                // pass; in Silverlight layout sets it, and it is 0 before layout runs. For
                // example, a 1000-wide grid with columns of 200 pixels, 1* and 3* gives the 1*
                // column (1000 - 200) × 1 / 4 = 200.
                return Math.Max(0, Owner.ActualWidth - fixedWidth) * Width.Value / stars;
            }
        }
    }

    public class RowDefinition
    {
        public GridLength Height { get; set; } = new GridLength(1, GridUnitType.Star);
    }

    public class ColumnDefinitionCollection : Collection<ColumnDefinition>
    {
        private readonly Grid owner;
        internal ColumnDefinitionCollection(Grid owner) { this.owner = owner; }

        protected override void InsertItem(int index, ColumnDefinition item)
        {
            item.Owner = owner;
            base.InsertItem(index, item);
        }
    }

    public class Grid : Panel
    {
        public ColumnDefinitionCollection ColumnDefinitions { get; }
        public Collection<RowDefinition> RowDefinitions { get; } = new Collection<RowDefinition>();

        public Grid() { ColumnDefinitions = new ColumnDefinitionCollection(this); }

        public static void SetColumn(FrameworkElement element, int value) { element.Attached["Grid.Column"] = value; }
        public static void SetRow(FrameworkElement element, int value) { element.Attached["Grid.Row"] = value; }
    }

    public class Canvas : Panel
    {
        public static void SetZIndex(UIElement element, int value) { element.Attached["Canvas.ZIndex"] = value; }
    }

    public class StackPanel : Panel
    {
        public Orientation Orientation { get; set; }
    }

    /// <summary>Silverlight Toolkit's DockPanel.</summary>
    public class DockPanel : Panel { }

    public class TextBlock : FrameworkElement
    {
        public string Text { get; set; } = "";
        public Brush Foreground { get; set; }
        public TextAlignment TextAlignment { get; set; }
        public TextDecorationCollection TextDecorations { get; set; }

        internal override string Describe()
        {
            return Text == "" ? "" : " \"" + Text + "\"";
        }
    }

    public class Image : FrameworkElement
    {
        public ImageSource Source { get; set; }

        internal override string Describe()
        {
            return Source == null ? "" : " " + Source;
        }
    }

    public class Button : ContentControl
    {
        /// <summary>
        /// Nothing in this stub raises Click. In Silverlight a mouse or keyboard press on the
        /// button raises it.
        /// </summary>
        public event RoutedEventHandler Click;
    }

    public class ScrollViewer : ContentControl { }

    /// <summary>
    /// Items added one by one, or, once ItemsSource is set, what that source holds (read as it is now).
    /// </summary>
    public class ItemCollection : IEnumerable<object>
    {
        private readonly ItemsControl owner;
        private readonly List<object> items = new List<object>();
        internal IEnumerable Source;

        internal ItemCollection(ItemsControl owner) { this.owner = owner; }

        private IEnumerable<object> Current { get { return Source == null ? items : Source.Cast<object>(); } }

        public int Count { get { return Current.Count(); } }

        public object this[int index] { get { return Current.ElementAt(index); } }

        public int IndexOf(object item) { return Current.ToList().IndexOf(item); }

        public void Add(object item)
        {
            if (Source != null)
                throw new InvalidOperationException("Operation not supported while ItemsSource is in use.");
            items.Add(item);
            if (item is UIElement element)
                UIElementCollection.Adopt(owner, element);
            owner.OnItemAdded(item);
        }

        public void Clear()
        {
            if (Source != null)
                throw new InvalidOperationException("Operation not supported while ItemsSource is in use.");
            items.Clear();
        }

        public IEnumerator<object> GetEnumerator() { return Current.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class ItemsControl : Control
    {
        private IEnumerable itemsSource;
        public ItemCollection Items { get; }

        public ItemsControl() { Items = new ItemCollection(this); }

        public IEnumerable ItemsSource
        {
            get { return itemsSource; }
            set { itemsSource = value; Items.Source = value; }
        }

        internal virtual void OnItemAdded(object item) { }

        internal override IEnumerable<UIElement> VisualChildren()
        {
            return base.VisualChildren().Concat(Items.OfType<UIElement>());
        }

        internal override string Describe()
        {
            List<string> texts = Items.Where(i => !(i is UIElement)).Select(i => i.ToString()).ToList();
            return texts.Count == 0 ? "" : " [" + string.Join(", ", texts) + "]";
        }
    }

    public class SelectionChangedEventArgs : RoutedEventArgs
    {
        public IList RemovedItems { get; }
        public IList AddedItems { get; }

        public SelectionChangedEventArgs(IList removedItems, IList addedItems)
        {
            RemovedItems = removedItems; AddedItems = addedItems;
        }

        /// <summary>Sets a control's selected item and, when it changes, raises the control's SelectionChanged.</summary>
        internal static void Select(object control, ref object selectedItem, object value, SelectionChangedEventHandler selectionChanged)
        {
            if (Equals(value, selectedItem))
                return;
            object old = selectedItem;
            selectedItem = value;
            selectionChanged?.Invoke(control, new SelectionChangedEventArgs(old == null ? new object[0] : new[] { old }, value == null ? new object[0] : new[] { value }));
        }
    }

    public delegate void SelectionChangedEventHandler(object sender, SelectionChangedEventArgs e);

    public class ComboBox : Selector
    {
        internal override string Describe()
        {
            return base.Describe() + (SelectedItem == null ? "" : " selected: " + SelectedItem);
        }
    }

    public class ListBox : Selector { }

    public class TabItem : ContentControl
    {
        public object Header { get; set; }

        internal override string Describe()
        {
            return " \"" + Header + "\"";
        }
    }

    /// <summary>Selects its first item when that item is added.</summary>
    public class TabControl : Selector
    {
        internal override void OnItemAdded(object item)
        {
            if (SelectedItem == null)
                SelectedItem = item;
        }

        /// <summary>
        /// Tabs are left out of the tree walks, so the plug-in's page walk neither prints nor loads
        /// a tab's content. Silverlight's TabControl shows and loads the selected tab's content.
        /// </summary>
        internal override IEnumerable<UIElement> VisualChildren() { return Enumerable.Empty<UIElement>(); }

        internal override string Describe()
        {
            return " " + string.Join(" ", Items.Select(i => i == SelectedItem ? "[" + ((TabItem)i).Header + "]" : ((TabItem)i).Header));
        }
    }

    /// <summary>Silverlight Toolkit's Accordion (the PivotViewer filter pane's list of facet categories).</summary>
    public class Accordion : ItemsControl { }

    public class ChildWindow : ContentControl
    {
        private readonly Popup popup = new Popup();

        public object Title { get; set; }

        public bool? DialogResult
        {
            get; set
            {
                // Setting the value only closes the popup. Silverlight's ChildWindow also raises
                // Closing, which can cancel the close, and then Closed.
                field = value;
                popup.IsOpen = false;
            }
        }

        /// <summary>Opens the window over the page; the page's screen gets one line.</summary>
        public void Show()
        {
            Console.WriteLine("ChildWindow: " + GetType().Name + (Title == null ? "" : " \"" + Title + "\""));
            popup.Child = this;
            popup.IsOpen = true;
        }
    }

    public static class ToolTipService
    {
        public static void SetToolTip(DependencyObject element, object value) { element.Attached["ToolTip"] = value; }
    }
}

namespace System.Windows.Controls.Primitives
{
    public class Selector : ItemsControl
    {
        private object selectedItem;

        public event SelectionChangedEventHandler SelectionChanged;

        public object SelectedItem
        {
            get { return selectedItem; }
            set { SelectionChangedEventArgs.Select(this, ref selectedItem, value, SelectionChanged); }
        }

        public object SelectedValue { get { return selectedItem; } }

        public int SelectedIndex
        {
            get { return Items.IndexOf(selectedItem); }
            set { SelectedItem = value < 0 ? null : Items[value]; }
        }
    }

    /// <summary>Shown over the page while open; the plug-in prints open popups after the page.</summary>
    public class Popup : FrameworkElement
    {
        private bool isOpen;

        public UIElement Child { get; set; }
        public double HorizontalOffset { get; set; }
        public double VerticalOffset { get; set; }

        public bool IsOpen
        {
            get { return isOpen; }
            set
            {
                isOpen = value;
                Plugin.OpenPopups.Remove(this);
                if (value)
                    Plugin.OpenPopups.Add(this);
            }
        }

        internal override IEnumerable<UIElement> VisualChildren()
        {
            if (Child != null)
                yield return Child;
        }
    }
}
