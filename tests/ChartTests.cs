/*
 * Tests of the Bubble Chart tab, opened by $tab$=4. Each test begins with Page.Start and checks
 * the page text that Page.Start or Page.Act returns, and the bookmark. In that text a BubbleSeries
 * line gives one (X, Y, size) triple per in-scope item, in item order, with the current item
 * between asterisks. $chartInd$, $chartDep$ and $chartSize$ carry the X, Y and size facets.
 */
using System.Linq;
using System.Windows.Controls;
using System.Windows.Controls.DataVisualization.Charting;
using System.Windows.Input;
using Xunit;

namespace PivotViewer.Tests
{
    /// <summary>The Bubble Chart tab: plotting, axis choices, bookmarks, bubble clicks and unplottable data.</summary>
    public class ChartTests
    {
        /// <summary>The chart bar's combo beside this label.</summary>
        private static ComboBox Combo(string label)
        {
            // Takes the first TextBlock with exactly this text and the first StackPanel holding
            // it; the next child must be a ComboBox or the cast throws.
            TextBlock text = Page.Tree(Page.Viewer).OfType<TextBlock>().First(t => t.Text == label);
            StackPanel bar = Page.Tree(Page.Viewer).OfType<StackPanel>().First(p => p.Children.Contains(text));
            return (ComboBox)bar.Children[bar.Children.IndexOf(text) + 1];
        }

        [Fact]
        public void PlotsInScopeItemsOnFirstThreeNumberFacets()
        {
            // The Type=EQ.City filter leaves two items in scope, so there are two triples, and
            // Year, the fourth facet, gets no axis.
            Page.Start("collectionUrl=" + Page.Data("chart-bikes.cxml"), "bookmark=Type=EQ.City");

            string page = Page.Act(() => Page.SelectTab("Bubble Chart"));
            Assert.Contains("BubbleSeries #Gears \"Gears\" (450, 15, 3) (600, 12, 0)\n", page);
            Assert.Contains("ComboBox [Price, Weight, Gears, Year] selected: Price\n", page);
            Assert.Contains("ComboBox [Price, Weight, Gears, Year] selected: Weight\n", page);
            Assert.Contains("ComboBox [Price, Weight, Gears, Year] selected: Gears\n", page);
        }

        [Fact]
        public void ChosenFacetReplotsKeepingSelectionAndIsBookmarkedAndRestored()
        {
            Page.Start("collectionUrl=" + Page.Data("chart-bikes.cxml"), "bookmark=$selection$=2");
            Page.Act(() => Page.SelectTab("Bubble Chart"));

            // Only X changes, to Year: Weight and Gears stay, and the second item keeps its
            // asterisk and plots at X 0.
            string page = Page.Act(() => Combo("X axis:").SelectedItem = "Year");
            Assert.Contains("BubbleSeries #Gears \"Gears\" (2010, 9, 22) *(0, 15, 3) (2012, 12, 0)\n", page);
            string bookmark = Page.LastBookmark(page);
            // All three axis facets are written, not only the changed one; the restart passes the
            // part after '#' back as the bookmark.
            Assert.Equal(Page.Data("chart-bikes.cxml") + "#&$tab$=4&$selection$=2&$chartInd$=Year&$chartDep$=Weight&$chartSize$=Gears", bookmark);

            page = Page.Start("collectionUrl=" + Page.Data("chart-bikes.cxml"), "bookmark=" + bookmark.Substring(bookmark.IndexOf('#') + 1));
            Assert.Contains("ComboBox [Price, Weight, Gears, Year] selected: Year\n", page);
            Assert.Contains("BubbleSeries #Gears \"Gears\" (2010, 9, 22) *(0, 15, 3) (2012, 12, 0)\n", page);
            Assert.Equal(bookmark, Page.LastBookmark(page));
        }

        [Fact]
        public void ClickingBubblesSetsCurrentItemAndCurrentItemSelectsBubble()
        {
            Page.Start("collectionUrl=" + Page.Data("chart-bikes.cxml"), "bookmark=$tab$=4");
            BubbleSeries series = Page.Find<BubbleSeries>();

            string page = Page.Act(() =>
            {
                // A bubble click is acted out as a SelectedItem change followed by
                // MouseLeftButtonUp; the second plotted item has id 2.
                series.SelectedItem = series.ItemsSource.Cast<AlratixPivotViewer.ChartData>().ElementAt(1);
                Page.Raise(series, "MouseLeftButtonUp", new MouseButtonEventArgs());
            });
            Assert.Equal("2", Page.Viewer.CurrentItemId);
            Assert.Contains("$tab$=4&$selection$=2&", Page.LastBookmark(page));

            page = Page.Act(() => Page.Raise(series, "MouseLeftButtonUp", new MouseButtonEventArgs()));
            Assert.Null(Page.Viewer.CurrentItemId);
            Assert.DoesNotContain("$selection$", Page.LastBookmark(page));

            // Setting the current item from outside moves the asterisk to the third bubble.
            page = Page.Act(() => Page.Viewer.CurrentItemId = "3");
            Assert.Contains("\"Gears\" (1200, 9, 22) (450, 15, 3) *(600, 12, 0)\n", page);
        }

        [Fact]
        public void CollectionWithoutNumberFacetsSaysNothingCanBePlotted()
        {
            string page = Page.Start("collectionUrl=" + Page.Data("chart-poems.cxml"), "bookmark=$tab$=4");

            Assert.Contains("TextBlock \"The current data selection does not contain any data that can be plotted on a graph\"", page);
            Assert.DoesNotContain("BubbleSeries", page);
            Assert.DoesNotContain("Eval:", Page.Act(() => Page.Viewer.CurrentItemId = "1"));
        }

        [Fact]
        public void MissingOrUnknownFacetsFallBackToFirstNumberFacets()
        {
            // The Rainfall choice does not stay; the plot uses Height instead.
            string page = Page.Start("collectionUrl=" + Page.Data("chart-hills.cxml"), "bookmark=$tab$=4&$chartInd$=Rainfall");

            Assert.Contains("BubbleSeries #Height \"Height\" (978, 912, 978) (1085, 1039, 1085)\n", page);
            Assert.Contains("selected: Height\n", page);
        }
    }
}
