// Stand-in for the Silverlight PivotViewer control (System.Windows.Pivot) and the internals of its
// template that the project walks (Microsoft.Pivot.Internal.Views and .Model). It downloads a CXML
// collection with WebClient, filters its items by the viewer state's facet filters and fills the
// template's filter pane, tiles and info pane.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Windows.Controls;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Pivot.Internal.Model;
using Microsoft.Pivot.Internal.Views;

namespace System.Windows.Pivot
{
    public class PivotItem
    {
        public string Id { get; internal set; }
        public string Name { get; internal set; }
        public string Href { get; internal set; }
        public IDictionary<string, IList<string>> Facets { get; } = new Dictionary<string, IList<string>>();
    }

    public enum CollectionError { DownloadFailure, XmlParseFailure }

    public class CollectionErrorEventArgs : EventArgs
    {
        public CollectionError ErrorCode { get; }
        public Exception Exception { get; }

        internal CollectionErrorEventArgs(CollectionError errorCode, Exception exception)
        {
            ErrorCode = errorCode; Exception = exception;
        }
    }

    public class LinkEventArgs : EventArgs
    {
        public Uri Link { get; }
        internal LinkEventArgs(Uri link) { Link = link; }
    }

    public class ItemEventArgs : EventArgs
    {
        public string ItemId { get; }
        internal ItemEventArgs(string itemId) { ItemId = itemId; }
    }

    public class ItemActionEventArgs : EventArgs
    {
        public string ItemId { get; }
        internal ItemActionEventArgs(string itemId) { ItemId = itemId; }
    }

    public class PivotViewer : Control, INotifyPropertyChanged
    {
        private readonly List<PivotItem> items = new List<PivotItem>();
        private readonly List<FacetCategory> categories = new List<FacetCategory>();
        private Dictionary<string, IList<string>> appliedFilters = new Dictionary<string, IList<string>>();
        private List<string> inScope = new List<string>();
        private string currentItemId;
        private string pendingState;
        private readonly ItemsControl tiles = new ItemsControl { Name = "PART_Tiles" };
        private readonly TextBlock title = new TextBlock();
        private readonly TextBlock infoPane = new TextBlock();
        private readonly Accordion filterPane = new Accordion();

        /// <summary>
        /// LinkClicked, ItemDoubleClicked and ItemActionExecuted are declared but never raised
        /// here; the real PivotViewer raises them when the user clicks a link, double-clicks an
        /// item or runs an item action.
        /// </summary>
        public event EventHandler<LinkEventArgs> LinkClicked;
        public event EventHandler<ItemEventArgs> ItemDoubleClicked;
        public event EventHandler<ItemActionEventArgs> ItemActionExecuted;
        public event EventHandler<CollectionErrorEventArgs> CollectionLoadingFailed;
        public event EventHandler CollectionLoadingCompleted;
        public event PropertyChangedEventHandler PropertyChanged;

        public PivotViewer()
        {
            TemplateRoot = BuildTemplate();
            TemplateRoot.VisualParent = this;
        }

        public Uri CollectionUri { get; private set; }
        public string CollectionName { get; private set; }
        public ReadOnlyCollection<string> InScopeItemIds { get { return inScope.AsReadOnly(); } }
        public IDictionary<string, IList<string>> AppliedFilters { get { return appliedFilters; } }

        /// <summary>The applied filters as "facet=value" pairs joined by "&amp;", names and values escaped.</summary>
        public string ViewerState
        {
            // The state string is rebuilt from the applied filters alone, so the $ entries that
            // ApplyState skips are lost; the real control also keeps state such as the current
            // view in $ entries.
            get { return string.Join("&", appliedFilters.SelectMany(f => f.Value.Select(v => Uri.EscapeDataString(f.Key) + "=" + Uri.EscapeDataString(v)))); }
        }

        public string CurrentItemId
        {
            get { return currentItemId; }
            set
            {
                if (value == currentItemId)
                    return;
                currentItemId = value;
                infoPane.Text = value == null ? "" : GetItem(value).Name;
                OnPropertyChanged("CurrentItemId");
            }
        }

        public PivotItem GetItem(string itemId)
        {
            return items.FirstOrDefault(i => i.Id == itemId);
        }

        /// <summary>Downloads the collection and applies the viewer state's filters once it is read.</summary>
        public void LoadCollection(string collectionUri, string viewerState)
        {
            CollectionUri = new Uri(collectionUri);
            pendingState = viewerState;
            // Only the CXML text is fetched; the real control also downloads the Deep Zoom images
            // that the collection names, in order to draw its tiles.
            WebClient client = new WebClient();
            client.DownloadStringCompleted += Downloaded;
            client.DownloadStringAsync(CollectionUri);
        }

        private void Downloaded(object sender, DownloadStringCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                CollectionLoadingFailed?.Invoke(this, new CollectionErrorEventArgs(CollectionError.DownloadFailure, e.Error));
                return;
            }
            try
            {
                Read(XElement.Parse(e.Result));
            }
            catch (XmlException x)
            {
                CollectionLoadingFailed?.Invoke(this, new CollectionErrorEventArgs(CollectionError.XmlParseFailure, x));
                return;
            }
            currentItemId = null;
            infoPane.Text = "";
            ApplyState(pendingState);
            title.Text = CollectionName;
            filterPane.Items.Clear();
            foreach (FacetCategory category in categories)
                filterPane.Items.Add(category);
            OnPropertyChanged("InScopeItemIds");
            OnPropertyChanged("AppliedFilters");
            OnPropertyChanged("ViewerState");
            CollectionLoadingCompleted?.Invoke(this, EventArgs.Empty);
        }

        private void Read(XElement collection)
        {
            items.Clear();
            categories.Clear();
            CollectionName = (string)collection.Attribute("Name");
            foreach (XElement fc in collection.Descendants().Where(d => d.Name.LocalName == "FacetCategory"))
            {
                XAttribute visible = fc.Attributes().FirstOrDefault(a => a.Name.LocalName == "IsFilterVisible");
                bool filter = visible == null || (bool)visible;
                categories.Add(new FacetCategory
                {
                    Name = (string)fc.Attribute("Name"),
                    FacetCategoryType = (FieldSchemaType)Enum.Parse(typeof(FieldSchemaType), (string)fc.Attribute("Type")),
                    Field = new Field { DisplayName = (string)fc.Attribute("Name"), DisplayInfo = filter ? FieldDisplayInfo.FilterCategory : FieldDisplayInfo.None }
                });
            }
            foreach (XElement element in collection.Descendants().Where(d => d.Name.LocalName == "Item"))
            {
                PivotItem item = new PivotItem { Id = (string)element.Attribute("Id"), Name = (string)element.Attribute("Name"), Href = (string)element.Attribute("Href") };
                foreach (XElement facet in element.Descendants().Where(d => d.Name.LocalName == "Facet"))
                {
                    item.Facets[(string)facet.Attribute("Name")] = facet.Elements()
                        .Select(v => v.Name.LocalName == "Link" ? (string)v.Attribute("Href") + "||" + (string)v.Attribute("Name") : (string)v.Attribute("Value"))
                        .ToList();
                }
                items.Add(item);
            }
        }

        private void ApplyState(string viewerState)
        {
            appliedFilters = new Dictionary<string, IList<string>>();
            foreach (string pair in (viewerState ?? "").Split('&'))
            {
                int eq = pair.IndexOf('=');
                if (eq <= 0 || pair.StartsWith("$"))
                    continue;
                string facet = Uri.UnescapeDataString(pair.Substring(0, eq));
                if (!appliedFilters.TryGetValue(facet, out IList<string> values))
                    appliedFilters[facet] = values = new List<string>();
                values.Add(Uri.UnescapeDataString(pair.Substring(eq + 1)));
            }
            inScope = items.Where(i => appliedFilters.All(f => f.Value.Any(v => Matches(i, f.Key, v)))).Select(i => i.Id).ToList();
            // Tiles here are just the names of the in-scope items, in collection order, as text;
            // the real PivotViewer lays out each item's image instead.
            tiles.ItemsSource = inScope.Select(id => GetItem(id).Name).ToList();
        }

        /// <summary>EQ.v, NT.HV (no value), or ranges GE/GT/LE/LT joined by "_".</summary>
        private static bool Matches(PivotItem item, string facet, string filter)
        {
            item.Facets.TryGetValue(facet, out IList<string> values);
            if (filter == "NT.HV")
                return values == null;
            if (values == null)
                return false;
            if (filter.StartsWith("EQ."))
                return values.Contains(filter.Substring(3));
            string[] bounds = filter.Split('_');
            return values.Any(v => bounds.All(b => InRange(v, b.Substring(0, 2), b.Substring(3))));
        }

        private static bool InRange(string value, string op, string bound)
        {
            int c;
            if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double x) && double.TryParse(bound, NumberStyles.Float, CultureInfo.InvariantCulture, out double y))
                c = x.CompareTo(y);
            else if (DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime d) && DateTime.TryParse(bound, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime e))
                c = d.CompareTo(e);
            else
                c = string.CompareOrdinal(value, bound);
            switch (op)
            {
                case "GE": return c >= 0;
                case "GT": return c > 0;
                case "LE": return c <= 0;
                default: return c < 0;
            }
        }

        private void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// PART_Container > [0] CollectionViewerView > Grid: [0] title, [1] viewer Grid (tiles, tile
        /// controls, side bar with the filter pane, info pane), [2] ControlBarView.
        /// </summary>
        private Grid BuildTemplate()
        {
            Grid filterGrid = new Grid();
            filterGrid.Children.Add(new TextBlock { Text = "Filters" });
            filterGrid.Children.Add(new Grid());
            filterGrid.Children.Add(new Grid());
            filterGrid.Children.Add(new Grid());
            StackPanel filterStack = new StackPanel();
            filterStack.Children.Add(filterPane);
            filterGrid.Children.Add(new ScrollViewer { Content = filterStack });

            Grid sideBar = new Grid();
            sideBar.Children.Add(new FilterPaneView { Content = filterGrid });

            Grid viewer = new Grid();
            viewer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(200) });
            viewer.ColumnDefinitions.Add(new ColumnDefinition());
            viewer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(200) });
            viewer.Children.Add(tiles);
            viewer.Children.Add(new Grid());
            viewer.Children.Add(sideBar);
            viewer.Children.Add(infoPane);
            Grid.SetColumn(tiles, 1);
            Grid.SetColumn(infoPane, 2);

            Grid secondary = new Grid();
            secondary.Children.Add(new Button { Content = "Download Collection" });
            DockPanel dock = new DockPanel();
            dock.Children.Add(new Button { Content = "Sort" });
            dock.Children.Add(new Button { Content = "Grid" });
            dock.Children.Add(new Button { Content = "Graph" });
            Grid bar = new Grid();
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(200) });
            bar.ColumnDefinitions.Add(new ColumnDefinition());
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(300) });
            bar.Children.Add(new Grid());
            bar.Children.Add(secondary);
            bar.Children.Add(dock);
            Grid.SetColumn(secondary, 1);
            Grid.SetColumn(dock, 2);

            Grid content = new Grid();
            content.Children.Add(title);
            content.Children.Add(viewer);
            content.Children.Add(new ControlBarView { Content = bar });

            Grid container = new Grid { Name = "PART_Container" };
            container.Children.Add(new CollectionViewerView { Content = content });
            return container;
        }
    }
}

namespace Microsoft.Pivot.Internal.Views
{
    public class CollectionViewerView : System.Windows.Controls.ContentControl { }
    public class ControlBarView : System.Windows.Controls.ContentControl { }
    public class FilterPaneView : System.Windows.Controls.ContentControl { }
}

namespace Microsoft.Pivot.Internal.Model
{
    public enum FieldSchemaType { String, LongString, Number, DateTime, Link }

    [System.Flags]
    public enum FieldDisplayInfo { None = 0, FilterCategory = 1 }

    public class Field
    {
        public string DisplayName { get; internal set; }
        public FieldDisplayInfo DisplayInfo { get; internal set; }
    }

    public class FacetCategory
    {
        public string Name { get; internal set; }
        public FieldSchemaType FacetCategoryType { get; internal set; }
        public Field Field { get; internal set; }

        public override string ToString() { return Name; }
    }
}
