/*
 * Checks the start-up path end to end by starting App with initParams, sometimes against a local
 * Server, and asserting on the lines the page printed. The tests cover opening a collection
 * directly or through proxyUrl, the error reports for empty, missing and unparsable collections,
 * what link clicks and item double-clicks do, switching tabs, and writing and restoring bookmarks.
 * Each call to Page.Start replaces the running application, so tests share no state through the
 * viewer. The asserts show a bookmark's layout: the collection URL, '#', the filter part, then
 * $tab$ and any further $key$=value pairs joined by '&'.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Pivot;
using Xunit;

namespace PivotViewer.Tests
{
    /// <summary>The start path: opening a collection, load errors, links, double-clicks, tabs and bookmarks.</summary>
    public class StartTests
    {
        [Fact]
        public void OpensCollectionOnTilesTabAndBookmarksIt()
        {
            string page = Page.Start("collectionUrl=" + Page.Data("colours.cxml"));

            Assert.Contains("ItemsControl #PART_Tiles [Crimson, Scarlet, Navy]", page);
            Assert.Contains("TabControl [Tiles] Table Map Timeline Bubble Chart", page);
            // Nothing is filtered, so the part after '#' is empty before "&$tab$=0". Tab 0 is
            // Tiles, the first tab in the printed TabControl.
            Assert.Equal(Page.Data("colours.cxml") + "#&$tab$=0", Page.LastBookmark(page));
        }

        [Fact]
        public void LoadsThroughProxyButBookmarksCollectionUrl()
        {
            string cxml = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data", "colours.cxml"));
            // Only "/proxy" has a route, so a direct request for colours.cxml would get 404. The
            // items can therefore only have come through the proxy, yet the bookmark still names
            // collectionUrl.
            using (Server server = new Server(new Dictionary<string, (int, string)> { ["/proxy"] = (200, cxml) }))
            {
                string page = Page.Start("collectionUrl=" + server.Root + "colours.cxml", "proxyUrl=" + server.Root + "proxy");

                Assert.Contains("[Crimson, Scarlet, Navy]", page);
                Assert.Equal(server.Root + "colours.cxml#&$tab$=0", Page.LastBookmark(page));
            }
        }

        [Fact]
        public void EmptyCollectionUrlIsReported()
        {
            string page = Page.Start("collectionUrl=");

            // An empty collectionUrl fails while the URI is being built and is reported in a
            // message box, not in the error window.
            Assert.Contains("MessageBox: Error opening PivotViewer...  Invalid URI: The URI is empty.", page);
        }

        [Fact]
        public void NotFoundOpensErrorWindowWhoseDetailsExpandAndClose()
        {
            // With no routes, every request gets 404.
            using (Server server = new Server(new Dictionary<string, (int, string)>()))
            {
                string page = Page.Start("collectionUrl=" + server.Root + "missing.cxml");

                Assert.Contains("ChildWindow: ErrorMessageWindow \"Error\"", page);
                Assert.Contains("TextBlock #ErrorType \"Error downloading the collection:\"", page);
                Assert.Contains("HTTP Response Status Code: 404\r\nHTTP Response Status Description: Not Found", page);
                Assert.Contains("TextBlock #Collection \"" + server.Root + "missing.cxml\"", page);
                // Single also checks that exactly one popup is open.
                ErrorMessageWindow window = (ErrorMessageWindow)System.Windows.Plugin.OpenPopups.Single().Child;
                Assert.Equal(300, window.Height);

                // Details makes the window taller, shows ExceptionText and hides its own button.
                page = Page.Act(() => Page.Raise(window.FindName("DetailsButton"), "Click", new RoutedEventArgs()));
                Assert.Equal(424, window.Height);
                Assert.Contains("TextBlock #ExceptionText \"", page);
                Assert.DoesNotContain("Button #DetailsButton", page);

                // Close hides the exception text and brings the Details button back. The window
                // ends at 274, not at the 300 it opened with.
                page = Page.Act(() => Page.Raise(window.FindName("CloseButton"), "Click", new RoutedEventArgs()));
                Assert.Equal(274, window.Height);
                Assert.DoesNotContain("#ExceptionText", page);
                Assert.Contains("Button #DetailsButton", page);

                // OK closes the window, so it no longer appears in the output.
                page = Page.Act(() => Page.Raise(window.FindName("OKButton"), "Click", new RoutedEventArgs()));
                Assert.DoesNotContain("ErrorMessageWindow", page);
            }
        }

        [Fact]
        public void FileThatIsNotXmlIsAParseError()
        {
            string page = Page.Start("collectionUrl=" + Page.Data("not-xml.cxml"));

            Assert.Contains("TextBlock #ErrorType \"Error parsing the collection:\"", page);
        }

        [Fact]
        public void FirstServerErrorThroughProxyRetriesCollectionUrl()
        {
            string cxml = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data", "colours.cxml"));
            // The proxy answers 500 and the direct URL answers 200. The app loads from
            // collectionUrl without opening an error window, and the viewer's CollectionUri ends
            // up as the direct URL.
            using (Server server = new Server(new Dictionary<string, (int, string)> { ["/proxy"] = (500, ""), ["/colours.cxml"] = (200, cxml) }))
            {
                string page = Page.Start("collectionUrl=" + server.Root + "colours.cxml", "proxyUrl=" + server.Root + "proxy");

                Assert.DoesNotContain("ChildWindow", page);
                Assert.Contains("[Crimson, Scarlet, Navy]", page);
                Assert.Equal(server.Root + "colours.cxml", Page.Viewer.CollectionUri.ToString());
            }
        }

        [Fact]
        public void LinksOpenCollectionsOrNavigateByKind()
        {
            Page.Start("collectionUrl=" + Page.Data("colours.cxml"));

            string page = Page.Act(() => Page.Raise(Page.Viewer, "LinkClicked", new LinkEventArgs(new Uri(Page.Data("plain.cxml")))));
            Assert.Contains("TextBlock \"Plain Paints\"", page);
            // Changing the current item writes a new bookmark, and that bookmark now starts with
            // the collection opened from the link.
            Assert.StartsWith(Page.Data("plain.cxml") + "#", Page.LastBookmark(Page.Act(() => Page.Viewer.CurrentItemId = "a")));
            // Which frame the page navigates in depends on the link. A .vsp link uses "_self",
            // other http or https links use "TargetFrame", and a javascript: link does not
            // navigate at all.
            page = Page.Act(() => Page.Raise(Page.Viewer, "LinkClicked", new LinkEventArgs(new Uri("http://127.0.0.1/pivot.vsp?x=1"))));
            Assert.Contains("Navigate: http://127.0.0.1/pivot.vsp?x=1 _self", page);
            page = Page.Act(() => Page.Raise(Page.Viewer, "LinkClicked", new LinkEventArgs(new Uri("https://127.0.0.1/about.html"))));
            Assert.Contains("Navigate: https://127.0.0.1/about.html TargetFrame", page);
            page = Page.Act(() => Page.Raise(Page.Viewer, "LinkClicked", new LinkEventArgs(new Uri("javascript:alert(1)"))));
            Assert.DoesNotContain("Navigate:", page);
        }

        [Fact]
        public void DoubleClickNavigatesToItemPageOrSaysThereIsNone()
        {
            Page.Start("collectionUrl=" + Page.Data("colours.cxml"));

            // Item "1" has a web page, so a double-click makes it current and navigates to it.
            string page = Page.Act(() => Page.Raise(Page.Viewer, "ItemDoubleClicked", new ItemEventArgs("1")));
            Assert.Equal("1", Page.Viewer.CurrentItemId);
            Assert.Contains("Navigate: http://127.0.0.1/crimson.html TargetFrame", page);

            // Item "2" has no page, so the page shows a message and the current item stays "1".
            page = Page.Act(() => Page.Raise(Page.Viewer, "ItemDoubleClicked", new ItemEventArgs("2")));
            Assert.Contains("MessageBox: No Web Page...", page);
            Assert.Equal("1", Page.Viewer.CurrentItemId);
        }

        [Fact]
        public void EachTabShowsItsViewAndIsBookmarkedWithSelectionAndFilters()
        {
            // The bookmark filter Colour=EQ.Red leaves only Crimson and Scarlet in scope, as the
            // Tiles check below shows.
            Page.Start("collectionUrl=" + Page.Data("colours.cxml"), "bookmark=Colour=EQ.Red");

            string page = Page.Act(() => Page.SelectTab("Table"));
            Assert.Contains("DataGrid", page);
            Assert.DoesNotContain("#PART_Tiles", page);
            page = Page.Act(() => Page.SelectTab("Map"));
            // The Map tab prints an Image whose source is a static-map request URL.
            Assert.Contains("Image http://maps.google.com/maps/api/staticmap?", page);
            page = Page.Act(() => Page.SelectTab("Timeline"));
            Assert.Contains("TimelineTray", page);
            page = Page.Act(() => Page.SelectTab("Bubble Chart"));
            Assert.Contains("BubbleSeries", page);
            page = Page.Act(() => Page.SelectTab("Tiles"));
            Assert.Contains("ItemsControl #PART_Tiles [Crimson, Scarlet]", page);

            page = Page.Act(() => Page.Viewer.CurrentItemId = "2");
            // The bookmark puts the filter first, then $tab$, then $selection$, and more pairs
            // follow after the final '&'.
            Assert.StartsWith(Page.Data("colours.cxml") + "#Colour=EQ.Red&$tab$=0&$selection$=2&", Page.LastBookmark(page));
            // The second SetBookmark argument is the title, built from the collection name and the
            // active filter.
            Assert.Contains("\", \"Paint Samples | Colour: Red\")", page);
        }

        [Fact]
        public void BookmarkRestoresTabAndSelection()
        {
            // $tab$=1 opens Table and $selection$=2 makes item 2 current, so the table lists only
            // Scarlet's rows.
            string page = Page.Start("collectionUrl=" + Page.Data("colours.cxml"), "bookmark=Colour=EQ.Red&$tab$=1&$selection$=2");

            Assert.Equal("2", Page.Viewer.CurrentItemId);
            Assert.Contains("TabControl Tiles [Table]", page);
            Assert.Contains("Scarlet | Colour | Red", page);
            Assert.DoesNotContain("Crimson |", page);
        }

        [Fact]
        public void EscapedExceptionIsReportedToThePage()
        {
            // $tab$=4 opens Bubble Chart, the fifth tab, on a collection built to make it fail.
            // The exception that escapes is reported to the host page as a script throw.
            string page = Page.Start("collectionUrl=" + Page.Data("bad-number.cxml"), "bookmark=$tab$=4");

            Assert.Contains("Eval: throw new Error(\"Unhandled Error in Silverlight Application ", page);
        }
    }
}
