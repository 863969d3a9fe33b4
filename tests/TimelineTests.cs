/*
 * Tests the Timeline tab (tab 3) on timeline-bridges.cxml, and on timeline-rivers.cxml, whose
 * items carry no dates. Tray and Combo find controls in the viewer's visual tree, with combo 0 for
 * the scale and combo 1 for the facet. Click imitates a user's event click by filling the tray's
 * selection and raising SelectionChanged. The asserts read the printed tray ("TimelineTray
 * <current date> [titles]") and band ("scale xWindowSize") and the $timelineZoom$,
 * $timelineScale$, $timelineTime$ and $timelineFacet$ bookmark pairs. CalculateBandInfo is also
 * called directly with made-up events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TimelineLibrary;
using Xunit;

namespace PivotViewer.Tests
{
    /// <summary>The Timeline tab: its tray, scale and facet choices, clicks, zoom bookmarks and undated collections.</summary>
    public class TimelineTests
    {
        private static readonly string Bridges = Page.Data("timeline-bridges.cxml");

        /// <summary>
        /// Last picks the tray that comes last in tree order if there are several; after a rebuild,
        /// a test checks that only one remains.
        /// </summary>
        private static TimelineTray Tray() { return Page.Tree(Page.Viewer).OfType<TimelineTray>().Last(); }

        /// <summary>
        /// ElementAt throws when the viewer holds fewer than n + 1 combo boxes.
        /// </summary>
        private static ComboBox Combo(int n) { return Page.Tree(Page.Viewer).OfType<ComboBox>().ElementAt(n); }

        /// <summary>A user's click on a shown event: the tray fills its selection and raises SelectionChanged.</summary>
        private static string Click(string title)
        {
            TimelineTray tray = Tray();
            // The selection is cleared first so only the clicked event is selected. Single throws
            // if no event, or more than one, has this title.
            tray.SelectedTimelineEvents.Clear();
            tray.SelectedTimelineEvents.Add(tray.Events.Single(e => e.Title == title));
            return Page.Act(() => Page.Raise(tray, "SelectionChanged", EventArgs.Empty));
        }

        [Fact]
        public void TimelineTabShowsInScopeEventsOfFirstDatedFacetAtCalculatedScale()
        {
            // The USA filter leaves two events on the Opened facet, and the tray opens at Brooklyn
            // Bridge's opening date.
            Page.Start("collectionUrl=" + Bridges, "bookmark=Country=EQ.USA");

            string page = Page.Act(() => Page.SelectTab("Timeline"));
            Assert.Contains("TimelineTray 1883-05-24T00:00:00 [Brooklyn Bridge, Golden Gate Bridge]", page);
            Assert.Contains("TimelineBand years x10", page);
            Assert.Contains("milliseconds] selected: years", page);
            Assert.Contains("ComboBox [Opened, Building Timeline] selected: Opened", page);
            // The band must be built with item and event templates and a style.
            TimelineBand band = Page.Find<TimelineBand>();
            Assert.True(band.DefaultItemTemplate != null && band.DefaultEventTemplate != null && band.Style != null);
            Assert.Equal(30, Page.Find<TimelineToolbox>().Height);
        }

        [Fact]
        public void ChoosingScaleOrFacetRebuildsTheBand()
        {
            Page.Start("collectionUrl=" + Bridges, "bookmark=$tab$=3");

            // Choosing decades rebuilds the band with a window of 20. Switching to Building
            // Timeline keeps decades, shows three events and makes the window 10.
            Page.Act(() => Combo(0).SelectedItem = "decades");
            Assert.Equal("decades x20", Tray().Children.OfType<TimelineBand>().Single().Describe().Trim());
            string page = Page.Act(() => Combo(1).SelectedItem = "Building Timeline");
            Assert.Contains("[Brooklyn Bridge, Tower Bridge, Golden Gate Bridge]", Tray().Describe());
            Assert.Equal("decades x10", Tray().Children.OfType<TimelineBand>().Single().Describe().Trim());
            Assert.Single(Page.Tree(Page.Viewer).OfType<TimelineTray>());
            // The expected time text is DateTime's default string in the current culture, so this
            // assert depends on matching the bookmark's formatting.
            Assert.EndsWith("&$timelineScale$=decades&$timelineTime$=" + new DateTime(1869, 1, 3) + "&$timelineFacet$=Building Timeline", Page.LastBookmark(page));
        }

        [Fact]
        public void ClickingEventSelectsThenClearsItsItemAndCurrentItemSelectsEvent()
        {
            Page.Start("collectionUrl=" + Bridges, "bookmark=$tab$=3");

            // Clicking the event makes item 2 current, moves the tray to its date and records
            // $selection$=2. A second click clears the current item.
            string page = Click("Tower Bridge");
            Assert.Equal("2", Page.Viewer.CurrentItemId);
            Assert.Contains("TimelineTray 1894-06-30T00:00:00", page);
            Assert.Contains("&$selection$=2&", Page.LastBookmark(page));
            Click("Tower Bridge");
            Assert.Null(Page.Viewer.CurrentItemId);

            // Setting the current item marks its event with asterisks and moves the tray to its
            // date.
            page = Page.Act(() => Page.Viewer.CurrentItemId = "3");
            Assert.Contains("TimelineTray 1937-05-27T00:00:00 [Brooklyn Bridge, Tower Bridge, *Golden Gate Bridge*, Millau Viaduct]", page);
        }

        [Fact]
        public void ZoomIsBookmarkedAndBookmarkRestoresTimeline()
        {
            Page.Start("collectionUrl=" + Bridges, "bookmark=$tab$=3");
            TimelineToolbox toolbox = Page.Find<TimelineToolbox>();

            string page = Page.Act(() =>
            {
                // Two zoom-ins and one zoom-out are bookmarked as a net $timelineZoom$=1.
                Page.Raise(toolbox, "ZoomingIn", new RoutedEventArgs());
                Page.Raise(toolbox, "ZoomingIn", new RoutedEventArgs());
                Page.Raise(toolbox, "ZoomingOut", new RoutedEventArgs());
            });
            Assert.Equal(Bridges + "#&$tab$=3&$timelineZoom$=1&$timelineScale$=years&$timelineTime$=" + new DateTime(1883, 5, 24) + "&$timelineFacet$=Opened", Page.LastBookmark(page));

            // A full timeline bookmark restores the facet, scale, window size, tray time and zoom
            // level.
            page = Page.Start("collectionUrl=" + Bridges, "bookmark=$tab$=3&$timelineZoom$=-1&$timelineScale$=decades&$timelineTime$=1886-04-22T00:00:00&$timelineFacet$=Building Timeline");
            Assert.Contains("TimelineTray 1886-04-22T00:00:00 [Brooklyn Bridge, Tower Bridge, Golden Gate Bridge]", page);
            Assert.Contains("TimelineBand decades x20", page);
            Assert.Contains("milliseconds] selected: decades", page);
            Assert.Contains("selected: Building Timeline", page);
            Assert.Contains("$timelineZoom$=-1&", Page.LastBookmark(page));

            // An unknown facet falls back to Opened, the first dated facet.
            page = Page.Start("collectionUrl=" + Bridges, "bookmark=$tab$=3&$timelineFacet$=Demolished");
            Assert.Contains("TimelineTray 1883-05-24T00:00:00 [Brooklyn Bridge, Tower Bridge, Golden Gate Bridge, Millau Viaduct]", page);
            Assert.Contains("selected: Opened", page);
        }

        [Fact]
        public void CollectionWithoutDatesSaysSoAndSurvivesFilterChange()
        {
            string rivers = Page.Data("timeline-rivers.cxml");
            string message = "TextBlock \"The current data selection does not contain any date or time information that can be shown on a timeline\"";
            string page = Page.Start("collectionUrl=" + rivers, "bookmark=$tab$=3");
            Assert.Contains(message, page);
            // Changing the current item or the scale while no tray exists must not raise an error
            // on the page.
            Assert.DoesNotContain("Eval: throw", Page.Act(() => Page.Viewer.CurrentItemId = "1"));
            Assert.DoesNotContain("Eval: throw", Page.Act(() => Combo(0).SelectedItem = "decades"));

            // filters change before any tray exists, then again after a dated collection's tray was dropped
            foreach (string url in new[] { rivers, Bridges, rivers, rivers })
            {
                // Bridges loads with no filter, and the rivers loads filter Continent=EQ.Europe,
                // which leaves only item 3 in scope at the end.
                page = Page.Act(() => Page.Viewer.LoadCollection(url, url == Bridges ? "" : "Continent=EQ.Europe"));
                Assert.DoesNotContain("Eval: throw", page);
            }
            Assert.Contains(message, page);
            Assert.Equal(new[] { "3" }, Page.Viewer.InScopeItemIds);
        }

        [Fact]
        public void BandScaleFollowsSpreadOfDatesWithBoundariesInFinerScale()
        {
            Page.Start("collectionUrl=" + Bridges);
            DateTime start = new DateTime(2000, 1, 1);
            // Each case pairs a date span with its expected "scale xWindowSize". Exactly 7300 days
            // gives months x20, but one tick more gives years x10, so a span on a boundary gets
            // the finer scale.
            var cases = new (TimeSpan Span, string Scale)[]
            {
                (TimeSpan.FromDays(400000), "decades x20"), (TimeSpan.FromDays(7300) + TimeSpan.FromTicks(1), "years x10"),
                (TimeSpan.FromDays(7300), "months x20"), (TimeSpan.FromDays(2), "hours x10"),
                (TimeSpan.FromMinutes(201), "minutes10 x10"), (TimeSpan.FromMilliseconds(150), "milliseconds x20"),
            };
            foreach (var c in cases)
            {
                TimelineTray tray = new TimelineTray();
                TimelineBand band = new TimelineBand();
                // The dates are passed out of order, as middle, end, start. The tray still gets
                // the earliest as MinDateTime and CurrentDateTime and the latest as MaxDateTime.
                List<TimelineEvent> events = new[] { start + c.Span / 2, start + c.Span, start }.Select(d => new TimelineEvent { StartDate = d }).ToList();
                // Returns the scale name and sets TimelineWindowSize on the band it is given.
                string scale = Page.Viewer.CalculateBandInfo(events, tray, band);
                Assert.Equal(c.Scale, scale + " x" + band.TimelineWindowSize);
                Assert.Equal((start, start + c.Span, start), (tray.MinDateTime, tray.MaxDateTime, tray.CurrentDateTime));
            }
        }
    }
}
