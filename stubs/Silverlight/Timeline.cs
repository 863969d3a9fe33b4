// Stand-in for TimelineLibrary, the Silverlight timeline control: a tray (a Grid) holding a toolbox
// and bands, with a date range, a current date, its events and the events the user selected.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace TimelineLibrary
{
    public class TimelineEvent
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public string Link { get; set; }
        public string EventColor { get; set; }
        public string TeaserEventImage { get; set; }
        public DateTime StartDate { get; set; }
        public bool Selected { get; set; }
    }

    /// <summary>The zoom buttons; a user's click raises ZoomingIn or ZoomingOut.</summary>
    public class TimelineToolbox : Control
    {
        public event RoutedEventHandler ZoomingIn;
        public event RoutedEventHandler ZoomingOut;
    }

    public class TimelineBand : Control
    {
        public bool IsMainBand { get; set; }
        public double MaxEventHeight { get; set; }
        public string ItemSourceType { get; set; }
        public int TimelineWindowSize { get; set; }
        public DataTemplate DefaultItemTemplate { get; set; }
        public DataTemplate DefaultEventTemplate { get; set; }

        internal override string Describe() { return " " + ItemSourceType + " x" + TimelineWindowSize; }
    }

    public class TimelineTray : Grid
    {
        private DateTime currentDateTime;
        private bool ready;
        internal List<TimelineEvent> Events = new List<TimelineEvent>();

        public string CalendarType { get; set; }
        public DateTime MinDateTime { get; set; }
        public DateTime MaxDateTime { get; set; }
        public List<TimelineEvent> SelectedTimelineEvents { get; } = new List<TimelineEvent>();

        public event EventHandler CurrentDateChanged;
        public event EventHandler SelectionChanged;
        public event EventHandler TimelineReady;

        public DateTime CurrentDateTime
        {
            get { return currentDateTime; }
            set
            {
                if (value == currentDateTime)
                    return;
                currentDateTime = value;
                CurrentDateChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>Shows these events in place of the old ones.</summary>
        public void ResetEvents(List<TimelineEvent> events)
        {
            Events = events;
            SelectionChanged?.Invoke(this, EventArgs.Empty);
        }

        public void ClearEvents() { Events = new List<TimelineEvent>(); }

        /// <summary>Redraws the events; the stand-in draws them as it prints, so there is nothing to do.</summary>
        public void RefreshEvents(bool fullRefresh) { }

        /// <summary>Zooming in halves the main band's window, zooming out doubles it; a tray not yet ready has nothing to zoom.</summary>
        public void Zoom(bool zoomIn)
        {
            if (!ready)
                return;
            TimelineBand band = Children.OfType<TimelineBand>().First(b => b.IsMainBand);
            band.TimelineWindowSize = zoomIn ? Math.Max(1, band.TimelineWindowSize / 2) : band.TimelineWindowSize * 2;
        }

        internal override void OnLoaded()
        {
            base.OnLoaded();
            Deployment.Current.Dispatcher.BeginInvoke(() => { ready = true; TimelineReady?.Invoke(this, EventArgs.Empty); });
        }

        internal override string Describe()
        {
            return " " + currentDateTime.ToString("s", CultureInfo.InvariantCulture) + " [" + string.Join(", ", Events.Select(e => e.Selected ? "*" + e.Title + "*" : e.Title)) + "]";
        }
    }
}
