/*
 * Tests the Table tab by reading the DataGrid through the page's printed output. The tests use
 * table-bridges.cxml, plus colours.cxml in one case. Rows keeps the printed grid lines, and Click
 * imitates a user's cell click on the grid's List<Triple>. Column 0 holds the key, column 1 the
 * facet and column 2 the value. Clicking a key toggles the current item, clicking a facet toggles
 * a view of that facet alone, and clicking a value either adds a filter or follows a link. The
 * asserts also check how bookmarks carry $tab$=1, $tableFacet$ and escaped filter values.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;
using Xunit;
using Triple = PivotViewer.AlratixPivotViewer.Triple;

namespace PivotViewer.Tests
{
    /// <summary>The Table tab: rows per facet value, cell clicks, filter and link values, value sort, bookmarks.</summary>
    public class TableTests
    {
        /// <summary>
        /// This initParam starts the three-bridge collection and is shared by most tests.
        /// </summary>
        private static readonly string Bridges = "collectionUrl=" + Page.Data("table-bridges.cxml");

        /// <summary>The table's printed rows (lines of cells joined by " | "), header first.</summary>
        private static string[] Rows(string page)
        {
            // Grid rows print indented with cells joined by " | ". Trim removes that indentation
            // and the '\r' left by splitting on '\n'. The header row is kept, so the row count is
            // one more than the number of values.
            return page.Split('\n').Where(l => l.StartsWith("    ") && l.Contains(" | ")).Select(l => l.Trim()).ToArray();
        }

        /// <summary>A user's click on the cell of this column in the first row with this key and facet.</summary>
        private static string Click(int column, string key, string facet)
        {
            DataGrid grid = Page.Find<DataGrid>();
            // First throws if no triple matches, and for a facet with several values, such as
            // Material, it takes the first one.
            Triple row = ((List<Triple>)grid.ItemsSource).First(t => t.Key == key && t.Facet == facet);
            // CurrentColumn is set before SelectedItem, so the column is already in place when the
            // selection change is handled. That is what tells a key click from a facet or value
            // click.
            return Page.Act(() => { grid.CurrentColumn = grid.Columns[column]; grid.SelectedItem = row; });
        }

        [Fact]
        public void TableListsEveryValueOfInScopeItemsOrOfTheCurrentItem()
        {
            Page.Start(Bridges);

            string[] rows = Rows(Page.Act(() => Page.SelectTab("Table")));
            // 16 rows is the header plus 15 value rows, one per value in the sorted list in the
            // header-click test.
            Assert.Equal(16, rows.Length);
            // Filterable values print with a #FF36A3D8 suffix. Link values, such as Designer and
            // Website, print wrapped in underscores with #FF0000FF, and Material values print with
            // no suffix.
            Assert.Equal(new[]
            {
                "Key | Facet | Value",
                "Tower Bridge | Country | UK #FF36A3D8",
                "Tower Bridge | Opened | 1894 #FF36A3D8",
                "Tower Bridge | Type | Bascule & Suspension #FF36A3D8",
                "Tower Bridge | Designer | _Horace Jones_ #FF0000FF",
                "Tower Bridge | Website | _https://127.0.0.1/towerbridge_ #FF0000FF",
                "Tower Bridge | Material | Steel",
                "Tower Bridge | Material | Granite",
            }, rows.Take(8));
            Assert.Equal("Pont Neuf | Material | Stone", rows.Last());

            Page.Act(() => Page.SelectTab("Tiles"));
            Page.Act(() => Page.Viewer.CurrentItemId = "3");
            // With item 3 current, the Table lists only that item's rows.
            rows = Rows(Page.Act(() => Page.SelectTab("Table")));
            Assert.Equal(new[] { "Key | Facet | Value", "Pont Neuf | Country | France #FF36A3D8", "Pont Neuf | Opened | 1607 #FF36A3D8", "Pont Neuf | Type | Arch #FF36A3D8", "Pont Neuf | Material | Stone" }, rows);
        }

        [Fact]
        public void KeyCellTogglesCurrentItemAndFacetCellTogglesThatFacetAlone()
        {
            Page.Start(Bridges);
            Page.Act(() => Page.SelectTab("Table"));

            // The first key click makes Forth Bridge (item 2) current and shows its 4 rows plus
            // the header. Clicking the same key again clears the current item and brings back all
            // 16 rows.
            string page = Click(0, "Forth Bridge", "Type");
            Assert.Equal("2", Page.Viewer.CurrentItemId);
            Assert.Equal(5, Rows(page).Length);
            Assert.All(Rows(page).Skip(1), r => Assert.StartsWith("Forth Bridge | ", r));
            page = Click(0, "Forth Bridge", "Type");
            Assert.Null(Page.Viewer.CurrentItemId);
            Assert.Equal(16, Rows(page).Length);

            // Clicking a facet cell shows that facet's row for every in-scope item.
            page = Click(1, "Tower Bridge", "Country");
            Assert.Equal(new[] { "Key | Facet | Value", "Tower Bridge | Country | UK #FF36A3D8", "Forth Bridge | Country | UK #FF36A3D8", "Pont Neuf | Country | France #FF36A3D8" }, Rows(page));
            page = Page.Act(() => Page.SelectTab("Tiles"));
            // The single-facet view is kept in the bookmark as $tableFacet$ and is still in place
            // when Table is selected again.
            Assert.Equal(Page.Data("table-bridges.cxml") + "#&$tab$=0&$tableFacet$=Country", Page.LastBookmark(page));
            Assert.Equal(4, Rows(Page.Act(() => Page.SelectTab("Table"))).Length);
            // Clicking the same facet on a different row turns the single-facet view off.
            page = Click(1, "Pont Neuf", "Country");
            Assert.Equal(16, Rows(page).Length);
        }

        [Fact]
        public void FilterValueReloadsTableWithThatFilterAndLinkValueNavigates()
        {
            Page.Start(Bridges);
            Page.Act(() => Page.SelectTab("Table"));

            // Clicking a filterable value adds its filter and keeps the Table tab ($tab$=1). Only
            // Pont Neuf is in France.
            string page = Click(2, "Pont Neuf", "Country");
            Assert.Equal(Page.Data("table-bridges.cxml") + "#Country=EQ.France&$tab$=1", Page.LastBookmark(page));
            Assert.Contains("TabControl Tiles [Table]", page);
            Assert.DoesNotContain("#PART_Tiles", page);
            Assert.Equal(new[] { "Key | Facet | Value", "Pont Neuf | Country | France #FF36A3D8", "Pont Neuf | Opened | 1607 #FF36A3D8", "Pont Neuf | Type | Arch #FF36A3D8", "Pont Neuf | Material | Stone" }, Rows(page));

            Page.Start(Bridges, "bookmark=$tab$=1");
            // Link values navigate to their target in "TargetFrame".
            page = Click(2, "Tower Bridge", "Designer");
            Assert.Contains("Navigate: http://127.0.0.1/jones.html TargetFrame", page);
            page = Click(2, "Tower Bridge", "Website");
            Assert.Contains("Navigate: https://127.0.0.1/towerbridge TargetFrame", page);

            Page.Start("collectionUrl=" + Page.Data("colours.cxml"), "bookmark=$tab$=1");
            // Maker in colours.cxml neither navigates nor is expected to.
            Assert.DoesNotContain("Navigate:", Click(2, "Scarlet", "Maker"));
        }

        [Fact]
        public void HeaderClickSortsByValueThenInReverseAndTheNextCellClickActs()
        {
            Page.Start(Bridges, "bookmark=$tab$=1");
            DataGrid grid = Page.Find<DataGrid>();
            string[] ascending = { "1607", "1890", "1894", "Arch", "Bascule & Suspension", "Cantilever", "France", "Granite", "Horace Jones", "https://127.0.0.1/towerbridge", "Steel", "Steel", "Stone", "UK", "UK" };

            // MouseLeftButtonDown on the grid is the header click. The first click sorts ascending
            // by Value, and the second reverses that order.
            Page.Act(() => Page.Raise(grid, "MouseLeftButtonDown", new MouseButtonEventArgs()));
            Assert.Equal(ascending, ((List<Triple>)grid.ItemsSource).Select(t => t.Value));
            Page.Act(() => Page.Raise(grid, "MouseLeftButtonDown", new MouseButtonEventArgs()));
            Assert.Equal(ascending.Reverse(), ((List<Triple>)grid.ItemsSource).Select(t => t.Value));
            // A cell click after sorting still acts, which shows the header clicks do not swallow
            // the next selection.
            Click(0, "Pont Neuf", "Type");
            Assert.Equal("3", Page.Viewer.CurrentItemId);
        }

        [Fact]
        public void BookmarkOpensTableWithTheBookmarkedFacetAlone()
        {
            string page = Page.Start(Bridges, "bookmark=$tab$=1&$tableFacet$=Opened");

            Assert.Contains("TabControl Tiles [Table]", page);
            // The bookmarked $tableFacet$ opens the Opened facet alone, in collection order.
            Assert.Equal(new[] { "Key | Facet | Value", "Tower Bridge | Opened | 1894 #FF36A3D8", "Forth Bridge | Opened | 1890 #FF36A3D8", "Pont Neuf | Opened | 1607 #FF36A3D8" }, Rows(page));
            Assert.Equal(Page.Data("table-bridges.cxml") + "#&$tab$=1&$tableFacet$=Opened", Page.LastBookmark(page));
        }

        [Fact]
        public void FilterValueClickKeepsEarlierFiltersAndEscapesTheValue()
        {
            Page.Start(Bridges, "bookmark=Country=EQ.UK&$tab$=1");

            string page = Click(2, "Tower Bridge", "Type");
            // The earlier Country filter stays first and the new Type filter follows. Spaces and
            // '&' in the value are escaped so the '&' cannot split the bookmark. The 8 rows are
            // the header plus Tower Bridge's 7 rows.
            Assert.Equal(Page.Data("table-bridges.cxml") + "#Country=EQ.UK&Type=EQ.Bascule%20%26%20Suspension&$tab$=1", Page.LastBookmark(page));
            Assert.Equal(8, Rows(page).Length);
            Assert.All(Rows(page).Skip(1), r => Assert.StartsWith("Tower Bridge | ", r));
        }
    }
}
