/*
 * Tests of the Map tab, opened by $tab$=2. With bingmapkey the viewer draws pins on a Map; without
 * it, it shows a static map image or a message. Place names are geocoded through a GeocodeServer
 * that runs only inside a using block, and the results are cached in isolated storage, which the
 * constructor empties. Pin colours follow the legend: yellow for the selection, black Classic,
 * blue Modern, red Default.
 */
using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows.Controls;
using System.Windows.Input;
using GeocodeService;
using Microsoft.Maps.MapControl;
using Xunit;

namespace PivotViewer.Tests
{
    /// <summary>The Map tab: pins, geocoding and its cache, selection, the static map and its limits.</summary>
    public class MapTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so every test starts without the cache an
        /// earlier test saved.
        /// </summary>
        public MapTests()
        {
            IsolatedStorageFile.GetUserStoreForApplication().Remove();
        }

        private static GeocodeServer Geocoder()
        {
            // Answers come from gazetteer.txt next to the test binaries; outside the using blocks
            // that wrap it, lookups get no answer.
            return new GeocodeServer(GeocodeServer.DefaultPrefix, Path.Combine(AppContext.BaseDirectory, "gazetteer.txt"));
        }

        [Fact]
        public void PinsEveryLocationFormatGroupedAndColouredWithLegend()
        {
            string page = Page.Start("collectionUrl=" + Page.Data("map-places.cxml"), "bingmapkey=KEY", "bookmark=$tab$=2");

            // The pin labelled 2 stands for two items at one place; the pin at 48.2,16.3 comes
            // from a location written with degree signs.
            Assert.Contains("AlratixPushPin at 51.5,-0.1 #FF0000FF", page);
            Assert.Contains("AlratixPushPin \"2\" at 48.8,2.3", page);
            Assert.Contains("AlratixPushPin at 40.4,-3.7 #FF000000", page);
            Assert.Contains("AlratixPushPin at 43.7,11.2 #FF000000", page);
            Assert.Contains("AlratixPushPin at 52.3,4.8 #FFFF0000", page);
            Assert.Contains("AlratixPushPin at 48.2,16.3 #FFFF0000", page);
            Assert.Contains("Map center 46.3", page);

            TextBlock legend = Page.Tree(Page.Viewer).OfType<TextBlock>().Single(t => t.Text == "Legend");
            // The legend opens as a popup on MouseEnter; carriage returns are stripped so the
            // expected text uses \n alone.
            page = Page.Act(() => Page.Raise(legend, "MouseEnter", new MouseEventArgs()));
            Assert.Contains("Popup:\n  ListBox\n    StackPanel\n      Ellipse #FFFFFF00\n      TextBlock \" Selected\"\n    StackPanel\n      Ellipse #FF000000\n      TextBlock \" Classic\"\n    StackPanel\n      Ellipse #FF0000FF\n      TextBlock \" Modern\"\n    StackPanel\n      Ellipse #FFFF0000\n      TextBlock \" Default\"", page.Replace("\r", ""));
        }

        [Fact]
        public void SinglePinIsNotZoomedPastThirteen()
        {
            // %2C is an encoded comma, so only the items at 52.3,4.8 stay, and fitting one pin
            // stops at zoom 13.
            string page = Page.Start("collectionUrl=" + Page.Data("map-places.cxml"), "bingmapkey=KEY", "bookmark=Location=EQ.52.3%2C4.8&$tab$=2");

            Assert.Contains("Map center 52.3,4.8 zoom 13", page);
        }

        [Fact]
        public void PlaceNamesAreGeocodedAndCachedForTheNextStart()
        {
            string page;
            using (Geocoder())
                page = Page.Start("collectionUrl=" + Page.Data("map-towns.cxml"), "bingmapkey=KEY", "bookmark=$tab$=2");
            Assert.Contains("AlratixPushPin at 51.5074,-0.1278", page);
            Assert.Contains("AlratixPushPin at 48.8566,2.3522", page);
            Assert.Contains("AlratixPushPin at 52.52,13.405", page);
            Assert.Contains("AlratixPushPin at 40.4168,-3.7038", page);
            Assert.DoesNotContain("does not contain any location", page);
            // Four towns give four pins and no other children of the Map.
            Assert.Equal(4, Page.Find<Map>().Children.Count);

            // the outlet's first place name now comes from the cache, and its second is not looked up
            page = Page.Start("collectionUrl=" + Page.Data("map-towns.cxml"), "bingmapkey=KEY", "bookmark=$tab$=2");
            // No geocoder runs for this start, so the pins below come only from the cache the
            // first start saved, and nothing fails.
            Assert.DoesNotContain("Eval:", page);
            Assert.Contains("AlratixPushPin at 51.5074,-0.1278", page);
            Assert.Contains("AlratixPushPin at 40.4168,-3.7038", page);
        }

        [Fact]
        public void FailedGeocodingSaysSoAndIsAskedAgainOnTheNextStart()
        {
            string page = Page.Start("collectionUrl=" + Page.Data("map-towns.cxml"), "bingmapkey=KEY", "bookmark=$tab$=2");
            Assert.DoesNotContain("Eval:", page);
            Assert.Contains("TextBlock \"The current data selection does not contain any location information that can be shown on a map\"", page);
            // After the failed lookups the cursor ends as Arrow.
            Assert.Equal(Cursors.Arrow, Page.Viewer.Cursor);

            // The failure was not cached: with the geocoder running, the same start pins London.
            using (Geocoder())
                page = Page.Start("collectionUrl=" + Page.Data("map-towns.cxml"), "bingmapkey=KEY", "bookmark=$tab$=2");
            Assert.Contains("AlratixPushPin at 51.5074,-0.1278", page);
        }

        [Fact]
        public void FiltersChangingWhileGeocodingWaitsDoNotFail()
        {
            Page.Start("collectionUrl=" + Page.Data("map-towns.cxml"), "bingmapkey=KEY", "bookmark=Country=EQ.UK");
            // the geocoder's address takes the requests and answers none; stopping it after the reload fails them
            TcpListener geocoder = new TcpListener(IPAddress.Loopback, 8737);
            geocoder.Start();
            // The listener stops when the reload completes, so the pending requests fail only
            // after the filters have changed.
            Page.Viewer.CollectionLoadingCompleted += (sender, e) => geocoder.Stop();

            string page;
            try
            {
                page = Page.Act(() =>
                {
                    Page.SelectTab("Map");
                    Page.Viewer.LoadCollection(Page.Data("map-towns.cxml"), "");
                });
            }
            finally
            {
                // Stops the listener even when Act throws, so port 8737 is free for later tests.
                geocoder.Stop();
            }
            Assert.DoesNotContain("Eval:", page);
        }

        [Fact]
        public void SelectingAndClickingPinsMovesTheMapAndIsBookmarked()
        {
            Page.Start("collectionUrl=" + Page.Data("map-places.cxml"), "bingmapkey=KEY", "bookmark=$tab$=2");
            Map map = Page.Find<Map>();
            // Kept so the checks below can see a pin click zoom in by one and a second click
            // return to it.
            double zoom = map.ZoomLevel;

            string page = Page.Act(() => Page.Viewer.CurrentItemId = "3");
            Assert.Contains("AlratixPushPin at 40.4,-3.7 #FFFFFF00", page);
            Assert.Contains("Map center 40.4,-3.7", page);
            // Item 8 has no location, so selecting it shows the message and no map.
            page = Page.Act(() => Page.Viewer.CurrentItemId = "8");
            Assert.Contains("TextBlock \"The current data selection does not contain any location information that can be shown on a map\"", page);
            Assert.DoesNotContain("Map center", page);

            Page.Act(() => Page.Viewer.CurrentItemId = null);
            // The two-item pin at 48.8,2.3; clicking it makes item 2 current.
            AlratixPushPin pin = map.Children.OfType<AlratixPushPin>().Single(p => p.pinItems.Count == 2);
            page = Page.Act(() => Page.Raise(pin, "MouseLeftButtonUp", new MouseButtonEventArgs()));
            Assert.Equal("2", Page.Viewer.CurrentItemId);
            Assert.Equal(zoom + 1, map.ZoomLevel);
            // The bookmark records the view: one zoom step in, centred on the clicked pin.
            Assert.Contains("&$tab$=2&$selection$=2&$zoom$=" + (zoom + 1) + "&$latitude$=48.8&$longitude$=2.3", Page.LastBookmark(page));
            Page.Act(() => Page.Raise(pin, "MouseLeftButtonUp", new MouseButtonEventArgs()));
            Assert.Null(Page.Viewer.CurrentItemId);
            Assert.Equal(zoom, map.ZoomLevel);
        }

        [Fact]
        public void BookmarkRestoresMapViewAndSelection()
        {
            // $zoom$, $latitude$ and $longitude$ set the view, and $selection$ makes item 5
            // current, so its pin is yellow.
            string page = Page.Start("collectionUrl=" + Page.Data("map-places.cxml"), "bingmapkey=KEY", "bookmark=$tab$=2&$selection$=5&$zoom$=9&$latitude$=52&$longitude$=5");

            Assert.Equal("5", Page.Viewer.CurrentItemId);
            Assert.Contains("AlratixPushPin at 52.3,4.8 #FFFFFF00", page);
            Assert.Equal(9, Page.Find<Map>().ZoomLevel);
        }

        [Fact]
        public void WithoutKeyShowsStaticMapOfInScopeLocationsOrSaysTooMany()
        {
            string page = Page.Start("collectionUrl=" + Page.Data("map-places.cxml"), "bookmark=$tab$=2");
            // Without bingmapkey, the in-scope locations go into one static map URL as red
            // markers, each kept as written in the collection, degree signs included.
            Assert.Contains("Image http://maps.google.com/maps/api/staticmap?size=624x768&maptype=roadmap&markers=color:red|size:mid|51.5,-0.1|48.8,2.3|40.4,-3.7|43.7,11.2|52.3,4.8|48.2°, 16.3°&sensor=false", page);

            // This collection has too many locations for the static map, so a message replaces the
            // image.
            page = Page.Start("collectionUrl=" + Page.Data("map-many.cxml"), "bookmark=$tab$=2");
            Assert.Contains("TextBlock \"The current data selection has too many points to display on a static map\"", page);
        }

        [Fact]
        public void CollectionWithoutLocationsSaysSo()
        {
            string page = Page.Start("collectionUrl=" + Page.Data("plain.cxml"), "bingmapkey=KEY", "bookmark=$tab$=2");

            Assert.Contains("TextBlock \"The current data selection does not contain any location information that can be shown on a map\"", page);
        }

        [Fact]
        public void FailedCacheSaveAsksForQuotaAndWritesAgain()
        {
            IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication();
            // A directory named __LocalSettings makes writing the cache file of that name fail,
            // which brings up the quota window.
            store.CreateDirectory("__LocalSettings");
            string page;
            using (Geocoder())
                page = Page.Start("collectionUrl=" + Page.Data("map-towns.cxml"), "bingmapkey=KEY", "bookmark=$tab$=2");
            Assert.Contains("ChildWindow: IncreaseQuotaWindow", page);

            // With the directory removed, the write after OK can succeed, although the geocoder
            // has already stopped.
            store.DeleteDirectory("__LocalSettings");
            IncreaseQuotaWindow window = (IncreaseQuotaWindow)System.Windows.Plugin.OpenPopups.Last().Child;
            page = Page.Act(() => Page.Raise(window.FindName("OKButton"), "Click", new System.Windows.RoutedEventArgs()));
            Assert.True(window.DialogResult);
            // An entry holds the place name in capitals, its latitude and its longitude, separated
            // by tabs.
            using (StreamReader saved = new StreamReader(store.OpenFile("__LocalSettings", FileMode.Open)))
                Assert.Contains("LONDON, UK\t51.5074\t-0.1278", saved.ReadToEnd());
        }
    }
}
