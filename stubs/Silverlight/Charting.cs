// Stand-in for the Silverlight Toolkit's charting (System.Windows.Controls.DataVisualization.Charting)
// and data binding's Binding: a chart holding bubble series that plot each item's bound values.
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Data;

namespace System.Windows.Data
{
    public class Binding
    {
        internal string Path;

        public Binding(string path) { Path = path; }

        /// <summary>
        /// Path is taken as the name of a single public property of the item. Silverlight's Binding
        /// also follows dotted and indexed paths, which find no property here and fail.
        /// </summary>
        internal object Read(object item) { return item.GetType().GetProperty(Path).GetValue(item); }
    }
}

namespace System.Windows.Controls.DataVisualization.Charting
{
    public class Chart : Control
    {
        public UIElementCollection Series { get; }
        public Style LegendStyle { get; set; }

        public Chart() { Series = new UIElementCollection(this); }

        internal override IEnumerable<UIElement> VisualChildren() { return Series; }
    }

    /// <summary>One bubble an item: X, Y and size read through the three bindings.</summary>
    public class BubbleSeries : Control
    {
        private object selectedItem;

        public IEnumerable ItemsSource { get; set; }
        public Binding IndependentValueBinding { get; set; }
        public Binding DependentValueBinding { get; set; }
        public Binding SizeValueBinding { get; set; }
        public object Title { get; set; }
        public bool IsSelectionEnabled { get; set; }

        public event SelectionChangedEventHandler SelectionChanged;

        public object SelectedItem
        {
            get { return selectedItem; }
            set { SelectionChangedEventArgs.Select(this, ref selectedItem, value, SelectionChanged); }
        }

        internal override string Describe()
        {
            IEnumerable<string> bubbles = (ItemsSource ?? new object[0]).Cast<object>().Select(i =>
                (i == selectedItem ? "*" : "") + "(" + Format(IndependentValueBinding.Read(i)) + ", " + Format(DependentValueBinding.Read(i)) + ", " + Format(SizeValueBinding.Read(i)) + ")");
            return " \"" + Title + "\" " + string.Join(" ", bubbles);
        }

        private static string Format(object value) { return Convert.ToString(value, CultureInfo.InvariantCulture); }
    }
}
