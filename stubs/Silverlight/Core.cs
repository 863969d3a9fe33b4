// Stand-in for the Silverlight 4 runtime's element model (System.Windows): dependency objects,
// elements, layout sizes, styles, resources and the routed and size events the project uses.
using System.Collections.Generic;
using System.Windows.Input;

namespace System.Windows
{
    public enum Visibility { Visible, Collapsed }
    public enum HorizontalAlignment { Left, Center, Right, Stretch }
    public enum VerticalAlignment { Top, Center, Bottom, Stretch }
    public enum TextAlignment { Center, Left, Right, Justify }
    public enum GridUnitType { Pixel, Star }

    public struct Thickness
    {
        public double Left { get; set; }
        public double Top { get; set; }
        public double Right { get; set; }
        public double Bottom { get; set; }

        public Thickness(double uniformLength) : this(uniformLength, uniformLength, uniformLength, uniformLength) { }

        public Thickness(double left, double top, double right, double bottom)
        {
            Left = left; Top = top; Right = right; Bottom = bottom;
        }
    }

    public struct Point
    {
        public double X { get; set; }
        public double Y { get; set; }
    }

    public struct GridLength
    {
        public double Value { get; }
        public GridUnitType GridUnitType { get; }

        public GridLength(double pixels) : this(pixels, GridUnitType.Pixel) { }

        public GridLength(double value, GridUnitType type)
        {
            Value = value; GridUnitType = type;
        }
    }

    /// <summary>Names a settable property for styles; the stand-in sets it by reflection.</summary>
    public class DependencyProperty
    {
        internal string Name;
        internal DependencyProperty(string name) { Name = name; }
    }

    public class DependencyObject
    {
        // attached values (Grid.Row, Canvas.ZIndex, ToolTipService.ToolTip ...) kept per element
        internal readonly Dictionary<string, object> Attached = new Dictionary<string, object>();
    }

    public class RoutedEventArgs : EventArgs { }
    public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);
    public class SizeChangedEventArgs : RoutedEventArgs { }
    public delegate void SizeChangedEventHandler(object sender, SizeChangedEventArgs e);

    public class UIElement : DependencyObject
    {
        public Visibility Visibility { get; set; }
        internal UIElement VisualParent;

        public event MouseButtonEventHandler MouseLeftButtonDown;
        public event MouseButtonEventHandler MouseLeftButtonUp;
        public event MouseEventHandler MouseEnter;
        public event MouseEventHandler MouseLeave;

        /// <summary>Children the plug-in walks for templates, Loaded and printing.</summary>
        internal virtual IEnumerable<UIElement> VisualChildren() { yield break; }

        /// <summary>What the printed page shows for this element after its type and name.</summary>
        internal virtual string Describe() { return ""; }
    }

    public class FrameworkElement : UIElement
    {
        public static readonly DependencyProperty WidthProperty = new DependencyProperty("Width");
        public static readonly DependencyProperty HeightProperty = new DependencyProperty("Height");

        private Style style;
        private ResourceDictionary resources;
        internal Dictionary<string, object> NameScope;
        internal bool IsLoaded;
        internal bool IsSized;

        public string Name { get; set; }
        public double Width { get; set; } = double.NaN;
        public double Height { get; set; } = double.NaN;
        public Thickness Margin { get; set; }
        public HorizontalAlignment HorizontalAlignment { get; set; }
        public VerticalAlignment VerticalAlignment { get; set; }
        public Cursor Cursor { get; set; }

        public ResourceDictionary Resources
        {
            get { return resources ?? (resources = new ResourceDictionary()); }
            set { resources = value; }
        }

        /// <summary>Setting a style applies its setters (and those it is based on) to this element.</summary>
        public Style Style
        {
            get { return style; }
            set { style = value; if (value != null) value.ApplyTo(this); }
        }

        public double ActualWidth
        {
            // ActualWidth here is Width when Width is set, otherwise the visual parent's
            // ActualWidth, and 0 with no parent; in Silverlight it is the rendered width from the
            // layout pass, so it can differ from Width and is 0 before layout.
            get { return !double.IsNaN(Width) ? Width : (VisualParent as FrameworkElement)?.ActualWidth ?? 0; }
        }

        public double ActualHeight
        {
            // ActualHeight follows the same chain as ActualWidth: Height when set, else the visual
            // parent's ActualHeight, else 0.
            get { return !double.IsNaN(Height) ? Height : (VisualParent as FrameworkElement)?.ActualHeight ?? 0; }
        }

        public event RoutedEventHandler Loaded;
        public event SizeChangedEventHandler SizeChanged;
        public event EventHandler LayoutUpdated;

        public object FindName(string name)
        {
            return NameScope != null && NameScope.TryGetValue(name, out object found) ? found : null;
        }

        internal virtual void OnLoaded()
        {
            Loaded?.Invoke(this, new RoutedEventArgs());
        }

        internal void OnSized()
        {
            SizeChanged?.Invoke(this, new SizeChangedEventArgs());
        }
    }

    public class ResourceDictionary : Dictionary<object, object>
    {
        public new object this[object key]
        {
            get { return TryGetValue(key, out object value) ? value : null; }
            set { base[key] = value; }
        }
    }

    public class Setter
    {
        public DependencyProperty Property { get; set; }
        public object Value { get; set; }

        public Setter() { }

        public Setter(DependencyProperty property, object value)
        {
            Property = property; Value = value;
        }
    }

    public class Style
    {
        public Type TargetType { get; set; }
        public Style BasedOn { get; set; }
        public List<Setter> Setters { get; } = new List<Setter>();

        internal void ApplyTo(FrameworkElement element)
        {
            BasedOn?.ApplyTo(element);
            foreach (Setter setter in Setters)
            {
                Reflection.PropertyInfo property = element.GetType().GetProperty(setter.Property.Name);
                if (property != null)
                    property.SetValue(element, Markup.XamlReader.Convert(setter.Value, property.PropertyType));
            }
        }
    }

    /// <summary>A template kept as its XAML; the stand-in does not instantiate it.</summary>
    public class DataTemplate
    {
        internal Xml.Linq.XElement Content;
    }

    public static class TextDecorations
    {
        public static readonly TextDecorationCollection Underline = new TextDecorationCollection();
    }

    public class TextDecorationCollection { }
}

namespace System.Windows.Input
{
    public class Cursor
    {
        private readonly string name;
        internal Cursor(string name) { this.name = name; }
        public override string ToString() { return name; }
    }

    public static class Cursors
    {
        public static readonly Cursor Arrow = new Cursor("Arrow");
        public static readonly Cursor Wait = new Cursor("Wait");
    }

    public class MouseEventArgs : RoutedEventArgs
    {
        /// <summary>
        /// This always returns (0, 0), whatever element is passed; in Silverlight it gives the
        /// pointer's position relative to that element, or to the plug-in when the element is null.
        /// </summary>
        public Point GetPosition(UIElement relativeTo) { return new Point(); }
    }

    public class MouseButtonEventArgs : MouseEventArgs { }
    public delegate void MouseEventHandler(object sender, MouseEventArgs e);
    public delegate void MouseButtonEventHandler(object sender, MouseButtonEventArgs e);
}
