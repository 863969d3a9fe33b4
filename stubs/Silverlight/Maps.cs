// Stand-in for the Bing Maps Silverlight control (Microsoft.Maps.MapControl): a map holding pins,
// with a centre and zoom level that SetView fits to a rectangle, and ViewChangeEnd after a change.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Microsoft.Maps.MapControl
{
    /// <summary>A point on the map; two locations with the same coordinates are equal.</summary>
    public class Location
    {
        public double Latitude { get; set; }
        public double Longitude { get; set; }

        public Location() { }

        public Location(double latitude, double longitude)
        {
            Latitude = latitude; Longitude = longitude;
        }

        public override bool Equals(object obj)
        {
            return obj is Location other && other.Latitude == Latitude && other.Longitude == Longitude;
        }

        public override int GetHashCode() { return Latitude.GetHashCode() ^ Longitude.GetHashCode(); }

        public override string ToString()
        {
            return Latitude.ToString(CultureInfo.InvariantCulture) + "," + Longitude.ToString(CultureInfo.InvariantCulture);
        }
    }

    /// <summary>The bounding box of the locations it is made from.</summary>
    public class LocationRect
    {
        public double North { get; }
        public double South { get; }
        public double East { get; }
        public double West { get; }

        public LocationRect(IEnumerable<Location> locations)
        {
            North = locations.Max(l => l.Latitude);
            South = locations.Min(l => l.Latitude);
            East = locations.Max(l => l.Longitude);
            West = locations.Min(l => l.Longitude);
        }

        public Location Center { get { return new Location((North + South) / 2, (East + West) / 2); } }
    }

    public class Credentials
    {
        public string ApplicationId { get; set; }
    }

    public abstract class CredentialsProvider { }

    public class ApplicationIdCredentialsProvider : CredentialsProvider
    {
        public string ApplicationId { get; set; }

        public ApplicationIdCredentialsProvider(string applicationId) { ApplicationId = applicationId; }
    }

    public class MapEventArgs : EventArgs
    {
        internal MapEventArgs() { }
    }

    public class Pushpin : ContentControl
    {
        public Location Location { get; set; }

        internal override string Describe()
        {
            return base.Describe() + " at " + Location + " " + Background;
        }
    }

    public class Map : Control
    {
        private Location center = new Location();
        private double zoomLevel = 1;
        private bool viewChanging;

        public UIElementCollection Children { get; }
        public CredentialsProvider CredentialsProvider { get; set; }
        public double TargetZoomLevel { get; private set; } = 1;

        public event EventHandler<MapEventArgs> ViewChangeEnd;

        public Map() { Children = new UIElementCollection(this); }

        public Location Center
        {
            get { return center; }
            set { center = value; ViewChanged(); }
        }

        /// <summary>Setting the zoom level also sets the level the map is moving towards.</summary>
        public double ZoomLevel
        {
            get { return zoomLevel; }
            set { zoomLevel = TargetZoomLevel = value; ViewChanged(); }
        }

        /// <summary>Centres on the rectangle and picks the closest zoom that shows its span (at most 21).</summary>
        public void SetView(LocationRect boundingRectangle)
        {
            // The zoom comes only from the rectangle's larger span in degrees, whatever the map's
            // size on screen, unlike the real control, which fits the rectangle into its view. For
            // example, a span of 10 degrees gives log2(360 / 10) ≈ 5.17, floored to level 5, and a
            // single point (span 0) gives level 21.
            double span = Math.Max(boundingRectangle.North - boundingRectangle.South, boundingRectangle.East - boundingRectangle.West);
            Center = boundingRectangle.Center;
            ZoomLevel = span <= 0 ? 21 : Math.Max(1, Math.Min(21, Math.Floor(Math.Log(360 / span, 2))));
        }

        private void ViewChanged()
        {
            if (viewChanging)
                return;
            viewChanging = true;
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                viewChanging = false;
                ViewChangeEnd?.Invoke(this, new MapEventArgs());
            });
        }

        internal override IEnumerable<UIElement> VisualChildren() { return Children; }

        internal override string Describe() { return " center " + center + " zoom " + zoomLevel; }
    }
}
