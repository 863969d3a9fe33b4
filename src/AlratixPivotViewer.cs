/*
 * Extends the PivotViewer control with four more views of the same collection: a table of facet
 * values, a map (a Bing map control when a key is given, otherwise a static Google image), a date
 * timeline and a bubble chart. OnApplyTemplate appends these views, their header bars and a tab
 * control to the template's grids and records each position as a one-based child count. Tab
 * changes drive the visibility properties, which rebuild a view only when flags set by
 * CurrentItemChanged and DataGridSourceUpdate ask for it. UpdateBookmark sends view state to the
 * host page, and CheckBookmark reads it back once the template exists.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Graphics;
using System.Windows.Media;
using System.Windows.Resources;
using System.Windows.Shapes;

using Microsoft.Maps.MapControl;
using System.Windows.Media.Imaging;
using System.Windows.Data;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using System.Windows.Pivot;
using Microsoft.Pivot.Internal.Views;
using Microsoft.Pivot.Internal.Model;
using System.Windows.Threading;
using System.Windows.Input;
using System.Windows.Browser;
using System.Xml.Serialization;
using System.Xml.Linq;
using System.Windows.Controls.DataVisualization.Charting;

using TimelineLibrary;
using System.ServiceModel;
using System.Windows.Controls.DataVisualization.Charting.Primitives;
using System.Globalization;
using PivotViewer.GeocodeService;


namespace PivotViewer
{
  /// <summary>
  /// A PivotViewer control that as well as showing the tile display contains:
  /// Data: a table of all objects in the current selection, showing properties/facets for each.
  /// Map: an shows the geographic location of current objects on a map.
  /// Timeline: a timeline facet viewer, showing any facets containing dates.
  /// Bubble chart: chart displaying two facets plotted against each other. 
  /// </summary>
  public class AlratixPivotViewer : System.Windows.Pivot.PivotViewer
  {
    #region Private members
    /// <summary>
    /// Item id from a bookmark whose tab was the Bing map. It is not selected at once;
    /// CreatePushPinsWithBookmark selects it the first time pins are drawn, and only if that item
    /// then has an entry in inScopeLocList.
    /// </summary>
    private string initId = "";
    private Grid BarContent;
    // datagrid number in Griviews 
    private int dataNo;
    // tile and map grid numbers in GridViews
    private int mapNo;
    /// <summary>
    /// The stored child positions are one-based: each is GridViews.Children.Count read right after
    /// the Add, so every lookup subtracts one. noLocNo is the text block shown in place of the map
    /// when nothing can be placed on it.
    /// </summary>
    private int noLocNo;
    /// <summary>
    /// Two plain backdrops in grid columns 0 and 2, beside the middle column that holds every added
    /// view. Both the table and the bubble chart show them, so the order in which the tab handler
    /// hides and shows views decides whether they end up visible.
    /// </summary>
    private int dataBackgdNo1;
    private int dataBackgdNo2;
    // timeline grid numbers in GridViews
    private int timeNo;
    /// <summary>
    /// noTimeNo is the fixed "no date information" text; timeNotReadyNo is a "not ready" text. Both
    /// sit in the middle column over the timeline grid and are toggled by the timeline visibility
    /// setter and the filter refresh.
    /// </summary>
    private int noTimeNo;
    private int timeNotReadyNo;
    // bubble chart chart number in GridViews
    private int bubbleNo;
    /// <summary>
    /// Text block shown in place of the chart; its text comes from a NoPlottableDataException
    /// message.
    /// </summary>
    private int noBubbleNo;

    // data header number in BarContent
    private int dataHeaderNo;
    // map header number in BarContent
    private int mapHeaderNo;
    // timeline header number in BarContent
    private int timeHeaderNo;
    // bubble chart header number in BarContent
    private int bubbleHeaderNo;
    // tab control number in BarContent
    private int newTCNo;

    // bool that allows us to only refresh the map when we need
    private bool filtersChanged = true;
    /// <summary>
    /// Set by CurrentItemChanged; MapVisibility applies the selection to the Bing pins only while
    /// this is true, and MapSelectionChanged clears it. filtersChanged starts true so that the
    /// first display of the map builds its pins.
    /// </summary>
    private bool selectionChanged = true;
    // whether using bing maps or not
    private bool bingMaps;
    /// <summary>
    /// Becomes true on the first GetBingMap call. Until then, showing the map rebuilds its pins
    /// even when filtersChanged is false.
    /// </summary>
    private bool haveMap;
    // initial values for centering map
    private double initLat, initLong;
    /// <summary>
    /// A non-empty key makes OnApplyTemplate create a Bing map and also signs every geocode
    /// request, so it has to be set before the template is applied; later changes do not change
    /// which kind of map exists.
    /// </summary>
    public string mapKey = "";
    /// <summary>
    /// Every item already resolved, keyed by item id, including items whose geocode lookup ended at
    /// (0,0). GetBingMap skips the facet parsing for any id found here, so an item is parsed or
    /// queued at most once per session.
    /// </summary>
    private Dictionary<string, Microsoft.Maps.MapControl.Location> locList = new Dictionary<string, Microsoft.Maps.MapControl.Location>();
    /// <summary>
    /// Rebuilt on every GetBingMap call from locList and new lookups, then extended by geocode
    /// replies. It holds only in-scope items with a non-zero coordinate and is the source from
    /// which CreatePushPins draws every pin.
    /// </summary>
    private Dictionary<string, Microsoft.Maps.MapControl.Location> inScopeLocList = new Dictionary<string, Microsoft.Maps.MapControl.Location>();
    /// <summary>
    /// Geocode query string to result for this session, filled by the geocode handler and from the
    /// persistent cache. A hit lets all items naming the same place share one lookup.
    /// </summary>
    private Dictionary<string, Microsoft.Maps.MapControl.Location> locCache = new Dictionary<string, Microsoft.Maps.MapControl.Location>();
    /// <summary>
    /// Query strings sent to the geocoder and not yet all answered. The handler clears it once
    /// every entry has a locCache result; until then CreatePushPins avoids refitting a small set of
    /// pins and MapSelectionChanged keeps the map visible on deselection.
    /// </summary>
    private List<string> geocodeList = new List<string>();
    /// <summary>
    /// Item id to the query string it waits on; the geocode handler gives every item mapped to a
    /// string the result for that string.
    /// </summary>
    private Dictionary<string, string> itemsToGeocode = new Dictionary<string, string>();
    /// <summary>
    /// Location store kept between sessions. GetBingMap checks it before sending any query, and the
    /// geocode handler adds each reply that arrived without error.
    /// </summary>
    private PersistentCache persistentLocCache = new PersistentCache();
    /// <summary>
    /// Basis for partial redraws while replies arrive: set two seconds ahead when requests go out
    /// and to the current time after each redraw, so the first partial redraw comes more than four
    /// seconds after sending and later ones at least two seconds apart.
    /// </summary>
    private DateTime startGeocode;
    /// <summary>
    /// Time the requests went out; replies that arrive more than twenty seconds later redraw with
    /// the bookmark step rather than plain pins.
    /// </summary>
    private DateTime geocodeZero;
    /// <summary>
    /// While true, CreatePushPins leaves the map's centre and zoom alone. GetBingMap clears it at
    /// the start of each rebuild, and the first bookmark step sets it.
    /// </summary>
    private bool keepCurrentZoom = false;
    // bool to determine whether initial zoom has already been set
    private bool mapBookmarkSet = false;
    // initial zoom supplied in viewer state
    private double initZoom = -1;
    // bool indicating a click on a datagrid column header
    private bool headerClicked = false;
    // bool to determine whether next value sort is ascending or descending
    private bool reverseNextValueSort = false;
    // facet the data table is currently being filtered by
    private string tableFacetFilter = "";
    // dictionary containing a colour for each "type" of event
    private Dictionary<string, Color> typeColorsList = new Dictionary<string, Color>();
    /// <summary>
    /// Legend popup. CreatePushPins replaces its list on each redraw, and the "Legend" text in the
    /// map header opens it on hover and closes it when the pointer leaves.
    /// </summary>
    private Popup keyPopup = new Popup();
    // "type" of event being used for this colour key
    private string groupKey = "";

    // timeline tray number in the timeline grid
    private int timelineTrayNo;
    // timeline band number in the timeline tray  
    private int timelineBandNo;
    // bool indicating whether the timeline is ready for manipulation
    private bool timelineIsReady = false;
    // bool indicating whether the timeline is waiting for user interaction before updating
    private bool timelineWaiting = false;
    // the number of times the timeline is to be zoomed straight away
    private int timelineZoom = 0;
    /// <summary>
    /// Signed count of zoom steps read from the bookmark and replayed once by MakeTimeLine; a
    /// negative count means zoom out.
    /// </summary>
    private int initTimelineZoom;
    // whether bookmark to be set
    private bool timeBookmarkSet = false;

    // choice combo number in controls for changing timeline scale
    private int choiceComboNo = 0;
    // list of scales that is allowed
    private List<string> scaleList = new List<string> { "decades", "years", "months", "days", "hours", "minutes", "minutes10", "seconds", "milliseconds100", "milliseconds10", "milliseconds" };
    // list of timelineevents currently being displayed in the timeline
    private List<TimelineEvent> timeEvents = new List<TimelineEvent>();
    // dictionary that maps a list of timeline events to the name of the facet containing them
    private Dictionary<string, List<TimelineEvent>> facetTimeEventDict = new Dictionary<string, List<TimelineEvent>>();
    // bool to determine whether timeline is currently being set up, so don't update overview, etc
    private bool makingTimeline = false;
    // bool to determine whether timeline events are reset by timeline_CurrentDateChanged - so don't make new timeline
    private bool resetingEvents = false;
    // bool to determine if a clicked event is triggering an object to be selected -- so don't make new timeline
    private bool settingIdInTimeline = false;
    // band combo number in controls for changing timeline band source
    private int bandComboNo = 0;
    // value of current timeline scale
    private string timelineScale = "";
    /// <summary>
    /// Bookmark values for the timeline scale, position and facet. MakeTimeLine applies them on its
    /// first run only, guarded by timeBookmarkSet; an empty string or MinValue means no bookmarked
    /// value.
    /// </summary>
    private string initTimelineScale = "";
    // current datetime that the timeline is focused on
    private DateTime timelineTime = DateTime.MinValue;
    private DateTime initTimelineTime = DateTime.MinValue;
    // the facet that generates the timeline events
    private string timelineFacet = "";
    private string initTimelineFacet = "";

    private System.Windows.Style savedBubbleStyle;

    // list of data relevant to the chart
    private List<ChartData> chartDataList = new List<ChartData>();
    // list of facets that can be plotted on a bubble chart
    private List<string> plottableFacetsList = new List<string>();
    // bool indicating that controls have already been generated
    private bool haveChart = false;
    // current indep. dep. and size facets
    private string facetInd = "";
    private string facetDep = "";
    private string facetSize = "";
    // initial facets in initial viewer state
    private string initFacetInd = "";
    /// <summary>
    /// Bookmarked axis facets; MakeBubbleChart takes each one only if it is still among the
    /// plottable facets of the loaded collection.
    /// </summary>
    private string initFacetDep = "";
    private string initFacetSize = "";
    // bools indicating whether the filters or location of the item have changed
    private bool bcFiltersChanged = false;
    private bool bcSelectionChanged = false;
    /// <summary>
    /// Set by bs_SelectionChanged before it selects an item, so that the mouse-up of the same click
    /// does not clear the selection again; bs_MouseLeftButtonUp resets it.
    /// </summary>
    private bool bcSelectionChanging = false;
    // numbers of combo boxes on tab control
    private int facetXComboNo;
    private int facetYComboNo;
    private int facetSizeComboNo;
    /// <summary>
    /// True while MakeBubbleChart sets the three axis combo boxes, so that their SelectionChanged
    /// handlers do not start a rebuild in the middle of setup.
    /// </summary>
    private bool makingChart = false;

    // list of colours for different types of events
    public Color[] colorList = new Color[] {Colors.Black, Colors.Blue, Colors.Brown, Colors.Cyan, Colors.DarkGray, Colors.Gray, Colors.Green, Colors.LightGray, Colors.Magenta, Colors.Orange, Colors.Purple, Color.FromArgb(255, 85, 107, 47),
    Color.FromArgb(255, 205, 133, 63), Color.FromArgb(255, 221, 106, 221), Color.FromArgb(255, 255, 228, 196), Color.FromArgb(255, 255, 228, 196), Color.FromArgb(255, 0, 128, 128), Color.FromArgb(255, 152, 251, 152), 
    Color.FromArgb(255, 255, 192, 203), Color.FromArgb(255, 154, 205, 50), Color.FromArgb(255, 255, 160, 122), Color.FromArgb(255, 111, 149, 237), Color.FromArgb(255, 0, 0, 128), Color.FromArgb(255, 175, 238, 238), 
    Color.FromArgb(255, 255, 215, 0), Color.FromArgb(255, 143, 188, 143), Color.FromArgb(255, 184, 134, 11), Color.FromArgb(255, 127, 255, 212), Color.FromArgb(255, 160, 82, 45), Color.FromArgb(255, 189, 183, 107)};
    #endregion

    /// <summary>
    /// The template's view grid. Every added view and message goes into its middle column and is
    /// found later through the stored one-based positions.
    /// </summary>
    private Grid GridViews { get; set; }

    /// <summary>
    /// Text read by CheckBookmark as "$key$=value" pairs separated by "&amp;"; it must be non-null
    /// when CheckBookmark runs, since each section is found with Contains and IndexOf.
    /// </summary>
    public string InitialViewerState { get; set; }
    /// <summary>
    /// Collection address used when writing bookmarks and when reloading with an added table
    /// filter; while it is null, no call in this class reaches UpdateBookmark.
    /// </summary>
    public string nonProxyUri { get; set; }

    #region Properties
    /// <summary>
    /// Toggles the Visibility of the tile viewer
    /// </summary>
    public Visibility TileVisibility
    {
      // Tile state is read from the template's first view child; the setter also toggles the
      // second view child and the header DockPanel at BarContent position 2.
      get { return GridViews.Children[0].Visibility; }
      set
      {
        GridViews.Children[0].Visibility = value;
        GridViews.Children[1].Visibility = value;
        BarContent.Children[2].Visibility = value;
      }
    }

    /// <summary>
    /// Toggles the Visibility of the data table
    /// </summary>
    public Visibility DataVisibility
    {
      get { return GridViews.Children[dataNo - 1].Visibility; }
      set
      {
        if (value == Visibility.Visible)
        {
          // Showing the table first brings up both backdrops and the template's third and fourth
          // view children, and raises those two above the added views with z-indexes 99 and 98.
          GridViews.Children[dataBackgdNo1 - 1].Visibility = Visibility.Visible;
          GridViews.Children[dataBackgdNo2 - 1].Visibility = Visibility.Visible;
          GridViews.Children[2].Visibility = Visibility.Visible;
          GridViews.Children[3].Visibility = Visibility.Visible;

          Canvas.SetZIndex(GridViews.Children[2], 99);
          Canvas.SetZIndex(GridViews.Children[3], 98);

          DataGrid dataView = (DataGrid)GridViews.Children[dataNo - 1];
          // The rows are rebuilt on every show, so the table reflects the current selection and
          // tableFacetFilter without waiting for a change event.
          dataView.ItemsSource = GetItems();
        }

        // These lines run for both values: on Visible they repeat the backdrop steps above and
        // show the grid and its header; on Collapsed they hide backdrops, grid and header
        // together.
        GridViews.Children[dataBackgdNo1 - 1].Visibility = value;
        GridViews.Children[dataBackgdNo2 - 1].Visibility = value;
        GridViews.Children[dataNo - 1].Visibility = value;
        BarContent.Children[dataHeaderNo - 1].Visibility = value;
      }
    }

    /// <summary>
    /// Toggles the Visibility of the map viewer
    /// </summary>
    public Visibility MapVisibility
    {
      get { return GridViews.Children[mapNo - 1].Visibility; }
      set
      {
        if (value == Visibility.Visible)
        {
          BarContent.Children[mapHeaderNo - 1].Visibility = value;
          DockPanel headerBar = (DockPanel)BarContent.Children[2];
          Canvas.SetZIndex(headerBar.Children[0], 99);
          Canvas.SetZIndex(headerBar.Children[1], 98);
          Canvas.SetZIndex(headerBar.Children[2], 97);

          // Any exception while building the view, such as NoLocationException or the
          // TooManyPointsException of the Google path, hides the map and shows the exception's
          // message in the text block instead.
          try
          {
            GridViews.Children[mapNo - 1].Visibility = Visibility.Visible;
            GridViews.Children[noLocNo - 1].Visibility = Visibility.Collapsed;

            if (bingMaps)
            {
              // The Bing pins are rebuilt on the first show and after a filter change; otherwise
              // the existing pins stay and only a pending selection change is applied to them.
              if (!haveMap || filtersChanged)
                MapFiltersChanged();

              if (selectionChanged)
                MapSelectionChanged();
            }
            else
            {
              ((Image)GridViews.Children[mapNo - 1]).Source = GetGoogleMap();
            }
          }
          catch (Exception x)
          {
            GridViews.Children[mapNo - 1].Visibility = Visibility.Collapsed;

            TextBlock notify = (TextBlock)GridViews.Children[noLocNo - 1];
            notify.Text = x.Message;
            notify.Visibility = Visibility.Visible;
          }
        }
        else
        {
          BarContent.Children[mapHeaderNo - 1].Visibility = Visibility.Collapsed;

          GridViews.Children[mapNo - 1].Visibility = Visibility.Collapsed;
          GridViews.Children[noLocNo - 1].Visibility = Visibility.Collapsed;
        }
      }
    }

    /// <summary>
    /// Toggles the Visibility of the timeline viewer
    /// </summary>
    public Visibility TimeVisibility
    {
      get { return GridViews.Children[timeNo - 1].Visibility; }
      set
      {
        if (value == Visibility.Visible)
        {
          BarContent.Children[timeHeaderNo - 1].Visibility = value;


          try
          {
            // MakeTimeLine runs on every show and builds a fresh tray; it throws
            // NoTimeEventsException when no facet holds dates.
            GridViews.Children[timeNo - 1].Visibility = Visibility.Visible;
            GridViews.Children[noTimeNo - 1].Visibility = Visibility.Collapsed;
            GridViews.Children[timeNotReadyNo - 1].Visibility = Visibility.Collapsed;

            MakeTimeLine("", "");
          }
          catch (NoTimeEventsException)
          {
            // With no date facets the tray stays hidden and the fixed no-events text shows. Other
            // exception types are not caught here and leave the setter.
            GridViews.Children[timeNo - 1].Visibility = Visibility.Collapsed;
            GridViews.Children[timeNotReadyNo - 1].Visibility = Visibility.Collapsed;

            GridViews.Children[noTimeNo - 1].Visibility = Visibility.Visible;
          }
        }
        else
        {
          GridViews.Children[timeNo - 1].Visibility = Visibility.Collapsed;
          GridViews.Children[noTimeNo - 1].Visibility = Visibility.Collapsed;
          GridViews.Children[timeNotReadyNo - 1].Visibility = Visibility.Collapsed;

          BarContent.Children[timeHeaderNo - 1].Visibility = Visibility.Collapsed;
        }
      }
    }

    /// <summary>
    /// Toggles the Visibility of the bubble chart viewer
    /// </summary>
    public Visibility BubbleChartVisibility
    {
      get { return GridViews.Children[bubbleNo - 1].Visibility; }
      set
      {
        if (value == Visibility.Visible)
        {
          BarContent.Children[bubbleHeaderNo - 1].Visibility = value;

          // The bubble chart shares the table's two backdrops and raises the same two template
          // children above the added views.
          GridViews.Children[dataBackgdNo1 - 1].Visibility = Visibility.Visible;
          GridViews.Children[dataBackgdNo2 - 1].Visibility = Visibility.Visible;
          GridViews.Children[2].Visibility = Visibility.Visible;
          GridViews.Children[3].Visibility = Visibility.Visible;

          Canvas.SetZIndex(GridViews.Children[2], 99);
          Canvas.SetZIndex(GridViews.Children[3], 98);

          try
          {
            GridViews.Children[bubbleNo - 1].Visibility = Visibility.Visible;
            GridViews.Children[noBubbleNo - 1].Visibility = Visibility.Collapsed;

            // Order matters: on first use MakeBubbleChart sets up the axis choosers and plots
            // once, then a pending filter change clears and replots the series, then a pending
            // selection is applied to the new series.
            if (!haveChart)
              MakeBubbleChart();

            if (bcFiltersChanged)
              BubbleChartFiltersChanged();
            if (bcSelectionChanged)
              BubbleChartSelectionChanged();
          }
          catch (NoPlottableDataException x)
          {
            // Only NoPlottableDataException is caught; its message replaces the chart.
            GridViews.Children[bubbleNo - 1].Visibility = Visibility.Collapsed;
            ((TextBlock)GridViews.Children[noBubbleNo - 1]).Text = x.Message;
            GridViews.Children[noBubbleNo - 1].Visibility = Visibility.Visible;
          }
        }
        else
        {
          GridViews.Children[bubbleNo - 1].Visibility = Visibility.Collapsed;
          GridViews.Children[noBubbleNo - 1].Visibility = Visibility.Collapsed;

          BarContent.Children[bubbleHeaderNo - 1].Visibility = Visibility.Collapsed;

          // The backdrops are hidden on collapse. The tab handler shows the chosen view after
          // hiding the others, so switching to the table brings them back.
          GridViews.Children[dataBackgdNo2 - 1].Visibility = Visibility.Collapsed;
          GridViews.Children[dataBackgdNo1 - 1].Visibility = Visibility.Collapsed;
        }
      }
    }
    #endregion

    #region overrides
    public override void OnApplyTemplate()
    {
      // Apply the original template
      base.OnApplyTemplate();

      // Get the CollectionViewerView
      CollectionViewerView cvv = (CollectionViewerView)((Grid)GetTemplateChild("PART_Container")).Children[0];
      // The template path is fixed: the container grid's first child is the collection view, whose
      // content grid holds the view grid at position 1 and the control bar at position 2. A
      // different template layout makes these casts fail.
      Grid cvvContent = cvv.Content as Grid;
      ControlBarView controlBar = cvvContent.Children[2] as ControlBarView;

      // Add some extra content to the control bar 
      BarContent = (Grid)controlBar.Content;

      // Hide "Download Collection" button
      Grid secondary = BarContent.Children[1] as Grid;
      // Only the first child of the bar's secondary grid is hidden; the rest of that grid stays as
      // the template made it.
      secondary.Children[0].Visibility = Visibility.Collapsed;

      // Set up the tile view switcher control
      Grid viewer = cvvContent.Children[1] as Grid;
      GridViews = viewer;

      // Add the data view
      DataGrid rawDataView = new DataGrid();
      rawDataView.Visibility = Visibility.Collapsed;
      GridViews.Children.Add(rawDataView);
      // Each position is captured right after its Add and is therefore a one-based count. The
      // order of the Adds below fixes every stored number, so a new child inserted earlier would
      // shift them.
      dataNo = GridViews.Children.Count;
      // Column 1 of the view grid holds each added view and message; only the backdrops go to
      // columns 0 and 2.
      Grid.SetColumn(rawDataView, 1);
      rawDataView.IsReadOnly = true;
      // The grid handlers coordinate through headerClicked and reverseNextValueSort: a mouse-down
      // sorts and sets the guard, a cell change clears it, and a selection change reads it.
      rawDataView.SelectionChanged += rawDataView_SelectionChanged;
      rawDataView.CurrentCellChanged += rawDataView_CurrentCellChanged;
      rawDataView.MouseLeftButtonDown += rawDataView_MouseLeftButtonDown;
      rawDataView.LoadingRow += rawDataView_LoadingRow;
      rawDataView.UnloadingRow += rawDataView_UnloadingRow;
      rawDataView.IsTabStop = false;
      rawDataView.AutoGeneratingColumn += rawDataView_AutoGeneratingColumn;

      // Add the data view bar
      Grid dataHeader = new Grid();
      BarContent.Children.Add(dataHeader);
      // The table header is an empty grid; it later shares the header bar's column with the other
      // view headers.
      dataHeaderNo = BarContent.Children.Count;

      // add rectangles to background of collection viewer view (so we can fade it out)
      Canvas rect1 = new Canvas();
      // Backdrop colour (255, 245, 247, 249) is the same as the map, timeline and chart header
      // backgrounds.
      rect1.Background = new SolidColorBrush(Color.FromArgb(255, 245, 247, 249));
      rect1.Visibility = Visibility.Collapsed;
      GridViews.Children.Add(rect1);
      dataBackgdNo1 = GridViews.Children.Count;
      Grid.SetColumn(rect1, 0);

      Canvas rect2 = new Canvas();
      rect2.Background = new SolidColorBrush(Color.FromArgb(255, 245, 247, 249));
      rect2.Visibility = Visibility.Collapsed;
      GridViews.Children.Add(rect2);
      dataBackgdNo2 = GridViews.Children.Count;
      Grid.SetColumn(rect2, 2);


      // Add a map view
      if (mapKey != "")
      {
        // Bing map using the supplied key
        bingMaps = true;
        // Bing branch: ViewChangeEnd writes the bookmark after each pan or zoom, and the
        // credentials provider built from the key is later read by GetGeocodeFromLocation to sign
        // its requests.
        Map map = new Map();
        map.ViewChangeEnd += new EventHandler<Microsoft.Maps.MapControl.MapEventArgs>(map_ViewChangeEnd);
        ApplicationIdCredentialsProvider cred = new ApplicationIdCredentialsProvider(mapKey);
        map.CredentialsProvider = cred;
        map.Visibility = Visibility.Collapsed;
        GridViews.Children.Add(map);
        mapNo = GridViews.Children.Count;
        Grid.SetColumn(map, 1);
      }
      else
      {
        // Without a key the map is an Image whose source is a static map URL built by
        // GetGoogleMap.
        bingMaps = false;
        // static Google map image
        Image gMap = new Image();
        gMap.Visibility = Visibility.Collapsed;
        GridViews.Children.Add(gMap);
        mapNo = GridViews.Children.Count;
        Grid.SetColumn(gMap, 1);
      }

      // Add the map view bar
      Grid mapHeader = new Grid();
      mapHeader.Background = new SolidColorBrush(Color.FromArgb(255, 245, 247, 249));
      // Add text for the map key
      if (bingMaps)
      {
        // The Legend text exists only with the Bing map, which is also the only case where
        // InitPinGroupColourList assigns group colours; hovering over it opens keyPopup.
        TextBlock keyText = new TextBlock();
        keyText.Foreground = new SolidColorBrush(Color.FromArgb(255, 88, 118, 135));
        keyText.Text = "Legend";
        keyText.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
        keyText.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        keyText.MouseEnter += new MouseEventHandler(keyText_MouseEnter);
        keyText.MouseLeave += new MouseEventHandler(keyText_MouseLeave);

        mapHeader.Children.Add(keyText);
      }
      mapHeader.Visibility = Visibility.Collapsed;
      BarContent.Children.Add(mapHeader);
      mapHeaderNo = BarContent.Children.Count;

      // Add text to say there is no location information
      TextBlock noLoc = new TextBlock();
      noLoc.TextAlignment = TextAlignment.Center;
      noLoc.Visibility = Visibility.Collapsed;
      // The text is set from an exception message each time the map is shown without locations.
      GridViews.Children.Add(noLoc);
      noLocNo = GridViews.Children.Count;
      Grid.SetColumn(noLoc, 1);


      // Add a timeline
      // Grid to contain timeline and notification of no data
      Grid timelineGrid = new Grid();
      timelineGrid.Visibility = Visibility.Collapsed;
      GridViews.Children.Add(timelineGrid);
      timeNo = GridViews.Children.Count;
      Grid.SetColumn(timelineGrid, 1);

      // Add the timeline view bar
      StackPanel timelineHeader = new StackPanel();
      timelineHeader.Orientation = Orientation.Horizontal;
      timelineHeader.Background = new SolidColorBrush(Color.FromArgb(255, 245, 247, 249));

      // Add text for the scales
      TextBlock scaleText = new TextBlock();
      scaleText.Text = "Scale:";
      scaleText.Margin = new Thickness(3);
      scaleText.VerticalAlignment = System.Windows.VerticalAlignment.Center;
      scaleText.Foreground = new SolidColorBrush(Color.FromArgb(255, 88, 118, 8));
      timelineHeader.Children.Add(scaleText);

      // Add scale chooser dropdown combo box
      ComboBox scaleChoice = new ComboBox();
      // Scale names offered to the user; every scale that CalculateBandInfo returns is in this
      // list, so MakeTimeLine can show the computed scale as the selected item.
      scaleChoice.ItemsSource = scaleList;
      scaleChoice.Height = 20;
      scaleChoice.Width = 110;
      scaleChoice.BorderBrush = new SolidColorBrush(Color.FromArgb(255, 88, 118, 135));
      scaleChoice.Foreground = new SolidColorBrush(Color.FromArgb(255, 88, 118, 135));
      scaleChoice.SelectionChanged += scaleChoice_SelectionChanged;
      timelineHeader.Children.Add(scaleChoice);
      // Positions inside the timeline header are one-based as well and are read back in
      // MakeTimeLine and scaleChoice_SelectionChanged.
      choiceComboNo = timelineHeader.Children.Count;

      // Add text for the events
      TextBlock bandText = new TextBlock();
      bandText.Text = "Facet:";
      bandText.Margin = new Thickness(3);
      bandText.VerticalAlignment = System.Windows.VerticalAlignment.Center;
      bandText.Foreground = new SolidColorBrush(Color.FromArgb(255, 88, 118, 8));
      timelineHeader.Children.Add(bandText);

      // Add events chooser dropdown combo box
      ComboBox bandChoice = new ComboBox();
      // Starts as the dictionary's key collection; MakeTimeLine gives the box a list copy of the
      // keys when it still shows no items after events are read.
      bandChoice.ItemsSource = facetTimeEventDict.Keys;
      bandChoice.Height = 20;
      bandChoice.Width = 110;
      bandChoice.BorderBrush = new SolidColorBrush(Color.FromArgb(255, 88, 118, 135));
      bandChoice.Foreground = new SolidColorBrush(Color.FromArgb(255, 88, 118, 135));
      bandChoice.SelectionChanged += bandChoice_SelectionChanged;
      timelineHeader.Children.Add(bandChoice);
      bandComboNo = timelineHeader.Children.Count;

      timelineHeader.Visibility = Visibility.Collapsed;
      BarContent.Children.Add(timelineHeader);
      timeHeaderNo = BarContent.Children.Count;

      // Add text to say there are no timeline events
      TextBlock noTime = new TextBlock();
      // Fixed message for the timeline; NoTimeEventsException carries no text of its own for this
      // view.
      noTime.Text = "The current data selection does not contain any date or time information that can be shown on a timeline";
      noTime.TextAlignment = TextAlignment.Center;
      noTime.Visibility = Visibility.Collapsed;
      GridViews.Children.Add(noTime);
      noTimeNo = GridViews.Children.Count;
      Grid.SetColumn(noTime, 1);

      // Add text to say timeline is not ready
      TextBlock noTimeReady = new TextBlock();
      noTimeReady.Text = "The timeline is not ready...";
      noTimeReady.TextAlignment = TextAlignment.Center;
      noTimeReady.Visibility = Visibility.Collapsed;
      GridViews.Children.Add(noTimeReady);
      timeNotReadyNo = GridViews.Children.Count;
      Grid.SetColumn(noTimeReady, 1);


      // Add a bubble chart
      System.Windows.Controls.DataVisualization.Charting.Chart bubbleChart = new System.Windows.Controls.DataVisualization.Charting.Chart();
      bubbleChart.Visibility = Visibility.Collapsed;
      bubbleChart.Background = new SolidColorBrush(Color.FromArgb(255, 245, 247, 249));
      bubbleChart.BorderThickness = new Thickness(0);
      // The legend style, based on the "LegendStyle" resource, gets zero width and height, so the
      // chart shows no legend; the series title still names the size facet.
      Style bcLegendStyle = new Style()
      {
        TargetType = typeof(Control),
        BasedOn = base.Resources["LegendStyle"] as Style
      };
      bcLegendStyle.Setters.Add(new Setter(WidthProperty, 0));
      bcLegendStyle.Setters.Add(new Setter(HeightProperty, 0));
      bubbleChart.LegendStyle = bcLegendStyle;
      GridViews.Children.Add(bubbleChart);
      bubbleNo = GridViews.Children.Count;
      Grid.SetColumn(bubbleChart, 1);

      // Add the bubble chart bar
      StackPanel bubbleHeader = new StackPanel();
      bubbleHeader.Orientation = Orientation.Horizontal;
      bubbleHeader.Background = new SolidColorBrush(Color.FromArgb(255, 245, 247, 249));

      // Add text for the x-axis
      TextBlock indAxisText = new TextBlock();
      indAxisText.Text = "X axis:";
      indAxisText.Margin = new Thickness(3);
      indAxisText.VerticalAlignment = System.Windows.VerticalAlignment.Center;
      indAxisText.Foreground = new SolidColorBrush(Color.FromArgb(255, 88, 118, 8));
      bubbleHeader.Children.Add(indAxisText);

      // Add x-axis chooser dropdown combo box
      ComboBox facetXChoice = new ComboBox();
      // All three axis boxes share plottableFacetsList, which getPlottableFacets fills on the
      // first successful chart build.
      facetXChoice.ItemsSource = plottableFacetsList;
      facetXChoice.Height = 20;
      facetXChoice.Width = 110;
      facetXChoice.BorderBrush = new SolidColorBrush(Color.FromArgb(255, 88, 118, 135));
      facetXChoice.Foreground = new SolidColorBrush(Color.FromArgb(255, 88, 118, 135));
      facetXChoice.SelectionChanged += facetXChoice_SelectionChanged;
      bubbleHeader.Children.Add(facetXChoice);
      facetXComboNo = bubbleHeader.Children.Count;

      // Add text for the y-axis
      TextBlock depAxisText = new TextBlock();
      depAxisText.Text = "Y axis:";
      depAxisText.Margin = new Thickness(3);
      depAxisText.VerticalAlignment = System.Windows.VerticalAlignment.Center;
      depAxisText.Foreground = new SolidColorBrush(Color.FromArgb(255, 88, 118, 8));
      bubbleHeader.Children.Add(depAxisText);

      // Add y-axis chooser dropdown combo box
      ComboBox facetYChoice = new ComboBox();
      facetYChoice.ItemsSource = plottableFacetsList;
      facetYChoice.Height = 20;
      facetYChoice.Width = 110;
      facetYChoice.BorderBrush = new SolidColorBrush(Color.FromArgb(255, 88, 118, 135));
      facetYChoice.Foreground = new SolidColorBrush(Color.FromArgb(255, 88, 118, 135));
      facetYChoice.SelectionChanged += facetYChoice_SelectionChanged;
      bubbleHeader.Children.Add(facetYChoice);
      facetYComboNo = bubbleHeader.Children.Count;

      // Add text for the bubble size
      TextBlock sizeText = new TextBlock();
      sizeText.Text = "Size:";
      sizeText.Margin = new Thickness(3);
      sizeText.VerticalAlignment = System.Windows.VerticalAlignment.Center;
      sizeText.Foreground = new SolidColorBrush(Color.FromArgb(255, 88, 118, 8));
      bubbleHeader.Children.Add(sizeText);

      // Add chooser dropdown combo box
      ComboBox facetSizeChoice = new ComboBox();
      facetSizeChoice.ItemsSource = plottableFacetsList;
      facetSizeChoice.Height = 20;
      facetSizeChoice.Width = 110;
      facetSizeChoice.BorderBrush = new SolidColorBrush(Color.FromArgb(255, 88, 118, 135));
      facetSizeChoice.Foreground = new SolidColorBrush(Color.FromArgb(255, 88, 118, 135));
      facetSizeChoice.SelectionChanged += facetSizeChoice_SelectionChanged;
      bubbleHeader.Children.Add(facetSizeChoice);
      facetSizeComboNo = bubbleHeader.Children.Count;

      bubbleHeader.Visibility = Visibility.Collapsed;
      BarContent.Children.Add(bubbleHeader);
      bubbleHeaderNo = BarContent.Children.Count;

      // Add text to say there is no plottable data
      TextBlock noBubble = new TextBlock();
      noBubble.TextAlignment = TextAlignment.Center;
      noBubble.Visibility = Visibility.Collapsed;
      GridViews.Children.Add(noBubble);
      noBubbleNo = GridViews.Children.Count;
      Grid.SetColumn(noBubble, 1);


      // Create a tab control containing the components
      TabControl newViewerSwitch = new TabControl();
      TabItem tilesTI = new TabItem();
      tilesTI.Header = "Tiles";
      newViewerSwitch.Items.Add(tilesTI);

      TabItem dataTI = new TabItem();
      dataTI.Header = "Table";
      newViewerSwitch.Items.Add(dataTI);

      TabItem mapTI = new TabItem();
      mapTI.Header = "Map";
      newViewerSwitch.Items.Add(mapTI);

      TabItem timeTI = new TabItem();
      timeTI.Header = "Timeline";
      newViewerSwitch.Items.Add(timeTI);

      TabItem bubbleTI = new TabItem();
      bubbleTI.Header = "Bubble Chart";
      newViewerSwitch.Items.Add(bubbleTI);

      // set an event listener for a change in tab control
      newViewerSwitch.SelectionChanged += new SelectionChangedEventHandler(newTC_SelectionChanged);
      newViewerSwitch.Background = new SolidColorBrush(Colors.Transparent);


      // Add the tab control to the overview panel
      DockPanel headerBar = BarContent.Children[2] as DockPanel;
      // Each resize of the header bar is copied to every view header, so a shown header covers the
      // bar at its full width.
      headerBar.SizeChanged += new SizeChangedEventHandler(dp_SizeChanged);
      BarContent.Children.Add(newViewerSwitch);
      newTCNo = BarContent.Children.Count;

      // add a column to the end of bar, to hold combo box
      ColumnDefinition cd = new ColumnDefinition();
      // The new column copies the width of the bar's current last column.
      cd.Width = BarContent.ColumnDefinitions[BarContent.ColumnDefinitions.Count - 1].Width;
      BarContent.ColumnDefinitions.Add(cd);

      headerBar.Margin = new Thickness(4, headerBar.Margin.Top, headerBar.Margin.Right, headerBar.Margin.Bottom);
      // The header bar moves to the new last column and the tab control takes the column before
      // it; every view header then shares the header bar's column, so a shown header lies over it.
      Grid.SetColumn(headerBar, BarContent.ColumnDefinitions.Count - 1);

      Grid.SetColumn(newViewerSwitch, BarContent.ColumnDefinitions.Count - 2);
      Grid.SetColumn(mapHeader, BarContent.ColumnDefinitions.Count - 1);
      Grid.SetColumn(dataHeader, BarContent.ColumnDefinitions.Count - 1);
      Grid.SetColumn(timelineHeader, BarContent.ColumnDefinitions.Count - 1);
      Grid.SetColumn(bubbleHeader, BarContent.ColumnDefinitions.Count - 1);


      // Only the map and timeline headers get an initial width here; all four follow later size
      // changes through dp_SizeChanged.
      mapHeader.Width = headerBar.ActualWidth;
      timelineHeader.Width = headerBar.ActualWidth;
    }
    #endregion

    #region Check Bookmark - Instantiating viewer from URL
    /// <summary>
    /// Restore the tab, selection and view settings from the initial viewer state
    /// </summary>
    internal void CheckBookmark()
    {
      // Needs OnApplyTemplate to have run, since it reads the tab control from BarContent. Each
      // key is found by its first occurrence, and its value runs from just after "=" to the next
      // "&" or the end of the text. Example: in "a&$zoom$=5.5&b" the start is the index of
      // "$zoom$" plus 7 (six key characters and "="), and the value is "5.5".
      TabControl newViewerSwitch = (TabControl)BarContent.Children[newTCNo - 1];
      string bookmarkId = "";
      string tempZoom = "";
      string tempLat = "";
      string tempLong = "";
      string tempTimelineZoom = "";
      string tempTimelineTime = "";

      if (InitialViewerState.Contains("$selection$"))
      {
        // 12 is the 11 characters of "$selection$" plus "="; every offset below follows the same
        // rule for its key.
        int sectionStartPos = InitialViewerState.IndexOf("$selection$") + 12;
        int sectionEndPos = InitialViewerState.IndexOf("&", sectionStartPos);
        if (sectionEndPos < 0)
          sectionEndPos = InitialViewerState.Length;
        bookmarkId = InitialViewerState.Substring(sectionStartPos, sectionEndPos - sectionStartPos);
      }

      if (InitialViewerState.Contains("$tableFacet$"))
      {
        int sectionStartPos = InitialViewerState.IndexOf("$tableFacet$") + 13;
        int sectionEndPos = InitialViewerState.IndexOf("&", sectionStartPos);
        if (sectionEndPos < 0)
          sectionEndPos = InitialViewerState.Length;
        tableFacetFilter = InitialViewerState.Substring(sectionStartPos, sectionEndPos - sectionStartPos);
      }

      if (InitialViewerState.Contains("$zoom$"))
      {
        int sectionStartPos = InitialViewerState.IndexOf("$zoom$") + 7;
        int sectionEndPos = InitialViewerState.IndexOf("&", sectionStartPos);
        if (sectionEndPos < 0)
          sectionEndPos = InitialViewerState.Length;
        tempZoom = InitialViewerState.Substring(sectionStartPos, sectionEndPos - sectionStartPos);
        // An unparsable zoom falls back to -1, which CreatePushPinsWithBookmark ignores because it
        // applies a zoom only above 0.
        if (!double.TryParse(tempZoom, out initZoom))
          initZoom = -1;
      }

      if (InitialViewerState.Contains("$latitude$"))
      {
        int sectionStartPos = InitialViewerState.IndexOf("$latitude$") + 11;
        int sectionEndPos = InitialViewerState.IndexOf("&", sectionStartPos);
        if (sectionEndPos < 0)
          sectionEndPos = InitialViewerState.Length;
        tempLat = InitialViewerState.Substring(sectionStartPos, sectionEndPos - sectionStartPos);
        // Unparsable coordinates fall back to 0, and CreatePushPinsWithBookmark restores the
        // centre only when both latitude and longitude are non-zero.
        if (!double.TryParse(tempLat, out initLat))
          initLat = 0;
      }

      if (InitialViewerState.Contains("$longitude$"))
      {
        int sectionStartPos = InitialViewerState.IndexOf("$longitude$") + 12;
        int sectionEndPos = InitialViewerState.IndexOf("&", sectionStartPos);
        if (sectionEndPos < 0)
          sectionEndPos = InitialViewerState.Length;
        tempLong = InitialViewerState.Substring(sectionStartPos, sectionEndPos - sectionStartPos);
        if (!double.TryParse(tempLong, out initLong))
          initLong = 0;
      }

      if (InitialViewerState.Contains("$timelineZoom$"))
      {
        int sectionStartPos = InitialViewerState.IndexOf("$timelineZoom$") + 15;
        int sectionEndPos = InitialViewerState.IndexOf("&", sectionStartPos);
        if (sectionEndPos < 0)
          sectionEndPos = InitialViewerState.Length;
        tempTimelineZoom = InitialViewerState.Substring(sectionStartPos, sectionEndPos - sectionStartPos);
        // Parsed as an integer; a failed parse leaves 0, which means no zoom steps are replayed.
        if (!int.TryParse(tempTimelineZoom, out initTimelineZoom))
          initTimelineZoom = 0;
      }

      if (InitialViewerState.Contains("$timelineScale$"))
      {
        int sectionStartPos = InitialViewerState.IndexOf("$timelineScale$") + 16;
        int sectionEndPos = InitialViewerState.IndexOf("&", sectionStartPos);
        if (sectionEndPos < 0)
          sectionEndPos = InitialViewerState.Length;

        // Taken as text without checking; MakeTimeLine puts it on the band as its ItemSourceType
        // on the first run.
        initTimelineScale = InitialViewerState.Substring(sectionStartPos, sectionEndPos - sectionStartPos);
      }

      if (InitialViewerState.Contains("$timelineTime$"))
      {
        int sectionStartPos = InitialViewerState.IndexOf("$timelineTime$") + 15;
        int sectionEndPos = InitialViewerState.IndexOf("&", sectionStartPos);
        if (sectionEndPos < 0)
          sectionEndPos = InitialViewerState.Length;
        tempTimelineTime = InitialViewerState.Substring(sectionStartPos, sectionEndPos - sectionStartPos);
        // Parsed with the current culture; a failure gives MinValue, which MakeTimeLine treats as
        // no bookmarked time.
        if (!DateTime.TryParse(tempTimelineTime, out initTimelineTime))
          initTimelineTime = DateTime.MinValue;
      }

      if (InitialViewerState.Contains("$timelineFacet$"))
      {
        int sectionStartPos = InitialViewerState.IndexOf("$timelineFacet$") + 16;
        int sectionEndPos = InitialViewerState.IndexOf("&", sectionStartPos);
        if (sectionEndPos < 0)
          sectionEndPos = InitialViewerState.Length;

        initTimelineFacet = InitialViewerState.Substring(sectionStartPos, sectionEndPos - sectionStartPos);
      }

      if (InitialViewerState.Contains("$chartInd$"))
      {
        int sectionStartPos = InitialViewerState.IndexOf("$chartInd$") + 11;
        int sectionEndPos = InitialViewerState.IndexOf("&", sectionStartPos);
        if (sectionEndPos < 0)
          sectionEndPos = InitialViewerState.Length;

        initFacetInd = InitialViewerState.Substring(sectionStartPos, sectionEndPos - sectionStartPos);
      }

      if (InitialViewerState.Contains("$chartDep$"))
      {
        int sectionStartPos = InitialViewerState.IndexOf("$chartDep$") + 11;
        int sectionEndPos = InitialViewerState.IndexOf("&", sectionStartPos);
        if (sectionEndPos < 0)
          sectionEndPos = InitialViewerState.Length;

        initFacetDep = InitialViewerState.Substring(sectionStartPos, sectionEndPos - sectionStartPos);
      }

      if (InitialViewerState.Contains("$chartSize$"))
      {
        int sectionStartPos = InitialViewerState.IndexOf("$chartSize$") + 12;
        int sectionEndPos = InitialViewerState.IndexOf("&", sectionStartPos);
        if (sectionEndPos < 0)
          sectionEndPos = InitialViewerState.Length;

        initFacetSize = InitialViewerState.Substring(sectionStartPos, sectionEndPos - sectionStartPos);
      }

      // Each tab check looks for "$tab$=N" anywhere in the state. Setting SelectedItem raises
      // newTC_SelectionChanged, which shows that view and writes the bookmark again.
      if (InitialViewerState.Contains("$tab$=1"))
      {
        newViewerSwitch.SelectedItem = newViewerSwitch.Items[1];
      }

      if (InitialViewerState.Contains("$tab$=2"))
      {
        // For the Bing map the bookmarked item is held in initId until pins exist, and
        // filtersChanged makes the map build its pins when it is shown.
        if (bingMaps)
        {
          if (bookmarkId != "")
            initId = bookmarkId;
          filtersChanged = true;
        }
        newViewerSwitch.SelectedItem = newViewerSwitch.Items[2];
      }

      if (InitialViewerState.Contains("$tab$=3"))
      {
        if (bookmarkId != "")
          base.CurrentItemId = bookmarkId;
        newViewerSwitch.SelectedItem = newViewerSwitch.Items[3];
      }

      // Every state without "$tab$=4", tabs 0 to 3 included, reaches the else below and selects
      // the bookmarked item directly.
      if (InitialViewerState.Contains("$tab$=4"))
      {
        if (bookmarkId != "")
          base.CurrentItemId = bookmarkId;
        newViewerSwitch.SelectedItem = newViewerSwitch.Items[4];
      }
      else
        if (bookmarkId != "")
          base.CurrentItemId = bookmarkId;
    }
    #endregion

    #region Bookmarking: selected item and tab changed/map view changed
    /// <summary>
    /// Write all the information needed to recreate the current tab, selection, etc
    /// to a bookmark.
    /// </summary>
    public void UpdateBookmark(string url, string ViewerState, string tab)
    {    
      // Every part, separators included, goes through Uri.EscapeDataString, so the host receives
      // one escaped string: for example "#" becomes "%23", "&" becomes "%26" and "=" becomes
      // "%3D". The keys match those CheckBookmark looks for.
      StringBuilder urlBuilder = new StringBuilder();

      urlBuilder.Append(Uri.EscapeDataString(url));
      urlBuilder.Append(Uri.EscapeDataString("#"));
      if (ViewerState != null)
      {
        urlBuilder.Append(Uri.EscapeDataString(ViewerState));
      }

      urlBuilder.Append(Uri.EscapeDataString("&"));
      urlBuilder.Append(Uri.EscapeDataString(tab));    

      // The selection is written only while an item is current.
      if (base.CurrentItemId != null)
      {
        urlBuilder.Append(Uri.EscapeDataString("&"));
        urlBuilder.Append(Uri.EscapeDataString("$selection$=" + base.CurrentItemId));
      }

      // write map view co-ords and zoom to bookmark
      if (bingMaps) 
      {    
        Map map = (Map)GridViews.Children[mapNo - 1];
        // Zoom and centre are written whenever the Bing map exists, whichever tab is open;
        // CheckBookmark reads them back into initZoom, initLat and initLong. The doubles are
        // turned into text with the current culture.
        double zoom = map.ZoomLevel;
        double lat = map.Center.Latitude;
        double lng = map.Center.Longitude;

        urlBuilder.Append(Uri.EscapeDataString("&"));
        urlBuilder.Append(Uri.EscapeDataString("$zoom$=" + zoom));
        urlBuilder.Append(Uri.EscapeDataString("&"));
        urlBuilder.Append(Uri.EscapeDataString("$latitude$=" + lat));
        urlBuilder.Append(Uri.EscapeDataString("&"));
        urlBuilder.Append(Uri.EscapeDataString("$longitude$=" + lng));
      }
      // write filter for raw data table selection
      if (tableFacetFilter != "")
      {
        urlBuilder.Append(Uri.EscapeDataString("&"));
        urlBuilder.Append(Uri.EscapeDataString("$tableFacet$=" + tableFacetFilter));
      }

      // write current timeline details to bookmark
      if (timelineZoom != 0)
      {        
        // A zero zoom count, empty strings and a MinValue time are left out, so CheckBookmark
        // keeps its defaults for those keys.
        urlBuilder.Append(Uri.EscapeDataString("&"));
        urlBuilder.Append(Uri.EscapeDataString("$timelineZoom$=" + timelineZoom));        
      }
      if (timelineScale != "")
      {
        urlBuilder.Append(Uri.EscapeDataString("&"));
        urlBuilder.Append(Uri.EscapeDataString("$timelineScale$=" + timelineScale));
      }
      if (timelineTime != DateTime.MinValue)
      {
        urlBuilder.Append(Uri.EscapeDataString("&"));
        urlBuilder.Append(Uri.EscapeDataString("$timelineTime$=" + timelineTime));
      }

      if (timelineFacet != "")
      {
        urlBuilder.Append(Uri.EscapeDataString("&"));
        urlBuilder.Append(Uri.EscapeDataString("$timelineFacet$=" + timelineFacet));
      }

      // write ind, dep and size of bubble chart
      if (facetInd != "")
      {
        urlBuilder.Append(Uri.EscapeDataString("&"));
        urlBuilder.Append(Uri.EscapeDataString("$chartInd$=" + facetInd));
      }
      if (facetDep != "")
      {
        urlBuilder.Append(Uri.EscapeDataString("&"));
        urlBuilder.Append(Uri.EscapeDataString("$chartDep$=" + facetDep));
      }
      if (facetSize != "")
      {
        urlBuilder.Append(Uri.EscapeDataString("&"));
        urlBuilder.Append(Uri.EscapeDataString("$chartSize$=" + facetSize));
      }

      
      // The description is the collection name, then " | " and each filtered facet as "name:
      // values", with facets joined by " > " and values by ", ".
      StringBuilder description = new StringBuilder();
      description.Append(base.CollectionName);
      if (AppliedFilters.Count() > 0) description.Append(" | ");
      IList<string> filterValues;
      foreach (string facetName in AppliedFilters.Keys)
      {
        description.Append(facetName + ": ");
        if (AppliedFilters.TryGetValue(facetName, out filterValues))
        {
          foreach (string s in filterValues)
          {
            // EQ. values drop their prefix; a value longer than 64 characters is cut to the 61
            // characters after the prefix plus "...", so a 70-character value shows as 64
            // characters.
            if (s.StartsWith("EQ."))
            {
              if (s.Length > 64)
              {
                description.Append(s.Substring(3, 61) + "...");
              }
              else
              {
                description.Append(s.Substring(3));
              }
            }
            else if (s.Equals("NT.HV"))
            {
              description.Append("No Value");
            }
            else if (s.StartsWith("GE.") || s.StartsWith("GT"))
            {
              // A range reads "GE.low_..high": the low end sits between the prefix and "_", and
              // the high end starts four characters after "_", skipping an operator such as "LT.".
              // Example: "GE.10_LT.20.6" gives "Between 10 and 21" once getNumber rounds.
              if (s.Contains("_"))
              {
                String start = getNumber(facetName, s.Substring(3, s.IndexOf("_") - 3));
                String end = getNumber(facetName, s.Substring(s.IndexOf("_") + 4));
                description.Append("Between " + start);
                description.Append(" and " + end);
              }
              else
              {
                description.Append("Over " + getNumber(facetName, s.Substring(3)));
              }
            }
            else if (s.StartsWith("LE.") || s.StartsWith("LT"))
            {
              // Same layout as the block above for values starting with "LE." or "LT"; a single
              // bound reads "Under".
              if (s.Contains("_"))
              {
                String start = getNumber(facetName, s.Substring(3, s.IndexOf("_") - 3));
                String end = getNumber(facetName, s.Substring(s.IndexOf("_") + 4));
                description.Append("Between " + start);
                description.Append(" and " + end);
              }
              else
              {
                description.Append("Under " + getNumber(facetName, s.Substring(3)));
              }
            }
            else
            {
              description.Append(s);
            }
            // The comma is left out after any value equal to the list's last value.
            if (s != filterValues.Last()) description.Append(", ");
          }
          if (facetName != AppliedFilters.Keys.Last()) description.Append(" > ");
        }
      }
      // Calls the host page's script function SetBookmark with the escaped URL and the readable
      // description.
      HtmlPage.Window.Invoke("SetBookmark", urlBuilder.ToString(), description.ToString());
    }

    /// <summary>
    /// Rounds a numeric bound to a whole number with Math.Round's default to-even rule, so "12.5"
    /// gives "12" and "13.5" gives "14"; text that does not parse, such as a date, comes back
    /// unchanged.
    /// </summary>
    private String getNumber(String facetName, String value)
    {
        double result;
        if(double.TryParse(value, out result))
        {
            return Math.Round(result).ToString();
        }
        return value;
    }
    #endregion

    #region GetData, GetEvents, GetBing - Gathering data into appropriate format
    /// <summary>
    /// Gets a list of values in the selected facets and list of "inscope" objects to display.
    /// </summary>
    /// <returns>A list of Triples containing the item name, facet and facet value for
    /// each "inscope" object/s.</returns>
    private List<Triple> GetItems()
    {
      // Walks the template to the filter pane's accordion by fixed child positions, the same path
      // as GetFacetsCollection; a different template layout makes these casts fail.
      CollectionViewerView collectionView = (CollectionViewerView)((Grid)GetTemplateChild("PART_Container")).Children[0];
      Grid container = collectionView.Content as Grid;
      Grid contents = container.Children[1] as Grid;
      Grid sideBar = contents.Children[2] as Grid;
      FilterPaneView filterView = (FilterPaneView)sideBar.Children[0];
      Grid sideBarGrid = filterView.Content as Grid;
      ScrollViewer sideBarScroll = (ScrollViewer)sideBarGrid.Children[4];
      StackPanel filterStack = sideBarScroll.Content as StackPanel;
      Accordion filters = (Accordion)filterStack.Children[0];

      // get the "filter" facet(s) i.e. category(s) that item(s) can be grouped by
      List<string> filterSet = new List<string>();
      foreach (object fc in filters.Items)
      {
        string facetName = ((FacetCategory)fc).Field.DisplayName;
        FieldDisplayInfo fInfo = ((FacetCategory)fc).Field.DisplayInfo;
        // Facets whose display info has the FilterCategory flag are marked, so a click on their
        // value cell adds a filter instead of following a link.
        if ((fInfo & FieldDisplayInfo.FilterCategory) == FieldDisplayInfo.FilterCategory)
        {
          filterSet.Add(facetName);
        }
      }

      // create a list of the "inscope" objects/items
      List<string> itemsList = new List<string>();
      // With a current item the table lists only that item's rows; otherwise every in-scope item
      // contributes rows.
      if (base.CurrentItemId != null)
      {
        itemsList.Add(base.CurrentItemId);
      }
      else
      {
        foreach (string itemId in base.InScopeItemIds)
        {
          itemsList.Add(itemId);
        }
      }

      // create the data set "from" the "inscope objects"
      List<Triple> dataSet = new List<Triple>();
      foreach (string itemId in itemsList)
      {
        // indivitual pivot item, i.e. a line of the table
        PivotItem item = base.GetItem(itemId);

        // iterate through the facets that the item has
        foreach (string facet in item.Facets.Keys)
        {
          // for the individual facet, get set values
          IList<string> facets = item.Facets[facet];
          // iterate through set of values indivitually
          foreach (string value in facets)
          {
            // Each facet value becomes one row, and a value containing "||" is flagged as a link
            // for Triple to split. With tableFacetFilter set, only rows of that facet are kept, so
            // the table shows one facet across all listed items.
            if (tableFacetFilter == "")
            {
              Triple dataTriple = new Triple(item.Name, facet, value, value.Contains("||"), filterSet.Contains(facet));
              dataSet.Add(dataTriple);
            }
            else
            {
              if (facet == tableFacetFilter)
              {
                Triple dataTriple = new Triple(item.Name, facet, value, value.Contains("||"), filterSet.Contains(facet));
                dataSet.Add(dataTriple);
              }
            }
          }
        }
      }
      return dataSet;
    }

    /// <summary>
    /// Gets all facets that can be used to plot bubble chart
    /// </summary>
    private void getPlottableFacets()
    {
      // Appends every Number-typed facet without clearing the list first, so MakeBubbleChart calls
      // it only while haveChart is false.
      ItemCollection currFacets = GetFacetsCollection();

      foreach (object fc in currFacets)
      {
        FacetCategory facet = (FacetCategory)fc;
        FieldSchemaType facType = facet.FacetCategoryType;

        if (facType == FieldSchemaType.Number)
        {
          plottableFacetsList.Add(facet.Name);
        }
      }
    }
    
    /// <summary>
    /// Gets each facet that can displayed as a time event in the timeline, and the associated events.
    /// </summary>
    private void GetEvents()
    {
      // A facet counts as dated when its name contains "TIMELINE" in any case or its type is
      // DateTime. With none, NoTimeEventsException leaves before any event list is touched.
      List<string> timeFacets = new List<string>();
      ItemCollection currFacets = GetFacetsCollection();

      foreach (object fc in currFacets)
      {
        FacetCategory facet = (FacetCategory)fc;
        string facName = facet.Name;
        FieldSchemaType facType = facet.FacetCategoryType;

        if (facName.ToUpper().Contains("TIMELINE"))
        {
          timeFacets.Add(facName);
        }
        else if (facType == FieldSchemaType.DateTime)
        {
          timeFacets.Add(facName);
        }
      }

      if (timeFacets.Count == 0)
      {
        // throw exception to say there aren't any timeline events
        throw new NoTimeEventsException();
      }

      // Clears the list that timeEvents currently points to, then builds one event list per dated
      // facet. facetTimeEventDict.Add needs the dictionary to be empty, which MakeTimeLine ensures
      // by calling this only when its Count is 0.
      timeEvents.Clear();
      foreach (string timeFacet in timeFacets)
      {
        List<TimelineEvent> events = new List<TimelineEvent>();
        foreach (string itemId in base.InScopeItemIds)
        {
          PivotItem item = base.GetItem(itemId);
          foreach (string facName in item.Facets.Keys)
          {
            if (facName == timeFacet)
            {
              IList<string> values = item.Facets[facName];
              DateTime validDate;
              try
              {
                // Only the first value is read, with en-US rules. A value that fails to parse ends
                // the facet scan for that item, so the item gets no event; a day-first value whose
                // day is above 12 fails because en-US reads the month first.
                validDate = DateTime.Parse(values[0], new CultureInfo("en-US"));
              }
              catch
              {
                break;
              }

              TimelineEvent newEvent = new TimelineEvent();
              // Each event carries the item id, so a click on it in the timeline maps back to
              // CurrentItemId.
              newEvent.EventColor = "Blue";
              newEvent.StartDate = validDate;
              newEvent.Title = item.Name;
              newEvent.Description = "";
              newEvent.TeaserEventImage = "";
              newEvent.Id = item.Id;
              newEvent.Link = "";
              events.Add(newEvent);
            }
          }
        }
        // Stored as a copy of the built list.
        facetTimeEventDict.Add(timeFacet, new List<TimelineEvent>(events));
      }
    }

    /// <summary>
    /// Gets Bing map location information for each "inscope" object
    /// </summary>
    private void GetBingMap()
    {
      // n counts query strings newly added to geocodeList during this call and caps them at 1000.
      int n = 0;
      Map map = (Map)GridViews.Children[mapNo - 1];
      haveMap = true;
      keepCurrentZoom = false;
      // remove any existing pushpins
      List<UIElement> children = new List<UIElement>();
      // The pins are collected first and removed afterwards, since a collection cannot change
      // while it is being enumerated.
      foreach (UIElement ui in map.Children)
      {
        if (ui.GetType() == typeof(AlratixPushPin))
          children.Add(ui);
      }
      foreach (UIElement ui in children)
      {
        map.Children.Remove(ui);
      }

      inScopeLocList.Clear();
      foreach (string itemId in base.InScopeItemIds)
      {
        Microsoft.Maps.MapControl.Location itemLoc;
        // Known items are reused without parsing; a (0,0) entry stands for a lookup that found
        // nothing and gets no pin.
        if (locList.TryGetValue(itemId, out itemLoc))
        {
          if (itemLoc.Latitude != 0 || itemLoc.Longitude != 0)
            inScopeLocList.Add(itemId, itemLoc);
        }
        else
        {
          PivotItem item = base.GetItem(itemId);
          string itemLat = "";
          string itemLong = "";
          bool latFound = false;
          bool longFound = false;
          bool found = false;

          // check for Latitude and Longitude
          foreach (string facName in item.Facets.Keys)
          {
            // Facet names are matched on uppercase substrings, so "Latitude" and "Longitude"
            // count. A location is made only after both halves are seen, and Double.Parse throws
            // when either value is not a number.
            if (facName.ToUpper().Contains("LATITUDE"))
            {
              IList<string> vals = item.Facets[facName];
              itemLat = vals[0];
              latFound = true;
              if (longFound)
              {
                itemLoc = new Microsoft.Maps.MapControl.Location(Double.Parse(itemLat), Double.Parse(itemLong));
                locList.Add(itemId, itemLoc);
                inScopeLocList.Add(itemId, itemLoc);
                found = true;
                break;
              }
            }
            else if (facName.ToUpper().Contains("LONGITUDE"))
            {
              IList<string> vals = item.Facets[facName];
              itemLong = vals[0];
              longFound = true;
              if (latFound)
              {
                itemLoc = new Microsoft.Maps.MapControl.Location(Double.Parse(itemLat), Double.Parse(itemLong));
                locList.Add(itemId, itemLoc);
                inScopeLocList.Add(itemId, itemLoc);
                found = true;
                break;
              }
            }            
          }

          // no Lat and Long, so look for single location
          if (!found)
          {
            foreach (string facName in item.Facets.Keys)
            {
              if (facName.ToUpper().Contains("LOCATION"))
              {
                IList<string> vals = item.Facets[facName];
                foreach (string val in vals)
                {
                  bool pointErr = false;
                  // "POINT(long lat)" puts longitude first. Example "POINT(-0.12 51.5)": the space
                  // after index 6 is at 11, so longitude is "-0.12", and latitude runs from 12 to
                  // the ")" at 16, giving "51.5". "NaN" in either part sets pointErr, which also
                  // skips the place-name lookup below.
                  if (val.StartsWith("POINT("))
                  {
                    itemLong = val.Substring(6, val.IndexOf(' ', 6) - 6);
                    itemLat = val.Substring(val.IndexOf(' ', 6) + 1, val.IndexOf(')') - (val.IndexOf(' ') + 1));
                    if (itemLat == "NaN" || itemLong == "NaN")
                      pointErr = true;
                    else
                    {
                      double dLat, dLong;
                      if (Double.TryParse(itemLat, out dLat) && Double.TryParse(itemLong, out dLong))
                      {
                        itemLoc = new Microsoft.Maps.MapControl.Location(dLat, dLong);
                        locList.Add(itemId, itemLoc);
                        inScopeLocList.Add(itemId, itemLoc);
                        found = true;
                        break;
                      }
                    }
                  }
                  else if (val.StartsWith("ÜT: "))
                  {
                    // After the 4-character prefix "ÜT: " the value reads "lat,long"; Double.Parse
                    // throws if either part is not a number.
                    itemLat = val.Substring(4, val.IndexOf(',') - 4);
                    itemLong = val.Substring(val.IndexOf(',') + 1);
                    itemLoc = new Microsoft.Maps.MapControl.Location(Double.Parse(itemLat), Double.Parse(itemLong));
                    locList.Add(itemId, itemLoc);
                    inScopeLocList.Add(itemId, itemLoc);
                    found = true;
                    break;
                  }
                  else if (val.StartsWith("iPhone: "))
                  {
                    // The same "lat,long" form after the 8-character prefix "iPhone: ".
                    itemLat = val.Substring(8, val.IndexOf(',') - 8);
                    itemLong = val.Substring(val.IndexOf(',') + 1);
                    itemLoc = new Microsoft.Maps.MapControl.Location(Double.Parse(itemLat), Double.Parse(itemLong));
                    locList.Add(itemId, itemLoc);
                    inScopeLocList.Add(itemId, itemLoc);
                    found = true;
                    break;
                  }
                  else if (val.Contains(","))
                  {
                    double latTest;
                    // A bare pair such as "51.5,-0.12". When the text before the comma is not a
                    // number, the degree form "51.5°,-0.12°" is tried: latitude up to the first
                    // "°", longitude from after the comma to the last character, which must be
                    // "°".
                    if (Double.TryParse(val.Substring(0, val.IndexOf(',')), out latTest))
                    {
                      double longTest;
                      if (Double.TryParse(val.Substring(val.IndexOf(',') + 1), out longTest))
                      {
                        itemLoc = new Microsoft.Maps.MapControl.Location(latTest, longTest);
                        locList.Add(itemId, itemLoc);
                        inScopeLocList.Add(itemId, itemLoc);
                        found = true;
                        break;
                      }
                    }
                    else if (val.Contains("°,") || val.Contains("° ,"))
                    {
                      double dLat, dLong;
                      if (val.EndsWith("°") && double.TryParse(val.Substring(0, val.IndexOf('°')), out dLat) &&
                        double.TryParse(val.Substring(val.IndexOf(',') + 1, val.Length-1 - (val.IndexOf(',') + 1)), out dLong))
                      {
                        itemLoc = new Microsoft.Maps.MapControl.Location(dLat, dLong);
                        locList.Add(itemId, itemLoc);
                        inScopeLocList.Add(itemId, itemLoc);
                        found = true;
                        break;
                      }
                    }
                  }

                  // no lat and long so try Location and (if exists) Country
                  if (!pointErr && val.Length > 1) // ignore "0" locations
                  {
                    // Nothing parsed as coordinates, so the value becomes a geocoding query:
                    // underscores become spaces, all upper case, then the first REGION and COUNTRY
                    // facet values longer than one character are appended. Example: "new_york"
                    // with region "ny" and country "usa" gives "NEW YORK, NY, USA".
                    StringBuilder loc = new StringBuilder(val.Replace('_', ' ').ToUpper());
                    foreach (string facName2 in item.Facets.Keys)
                    {
                      if (facName2.ToUpper().Contains("REGION"))
                      {
                        string val2 = item.Facets[facName2][0];
                        if (val2.Length <= 1)
                          break;
                        loc.Append(", " + val2.Replace('_', ' ').ToUpper());
                        break;
                      }
                    }

                    foreach (string facName2 in item.Facets.Keys)
                    {
                      if (facName2.ToUpper().Contains("COUNTRY"))
                      {
                        string val2 = item.Facets[facName2][0];
                        if (val2.Length <= 1)
                          break;
                        loc.Append(", " + val2.Replace('_', ' ').ToUpper());
                        break;
                      }
                    }

                    // Lookup order: the session cache, then the persistent cache (whose hit is
                    // copied into the session cache), then a new query.
                    if (locCache.TryGetValue(loc.ToString(), out itemLoc))
                    {
                      locList.Add(itemId, itemLoc);
                      inScopeLocList.Add(itemId, itemLoc);
                      found = true;
                      break;
                    }
                    else
                    {
                      // check if in persistent cache
                      if (persistentLocCache.GetLocation(loc.ToString(), out itemLoc))
                      {
                        locCache.Add(loc.ToString(), itemLoc);
                        locList.Add(itemId, itemLoc);
                        inScopeLocList.Add(itemId, itemLoc);
                        found = true;
                        break;
                      }
                      else if (n < 1000)
                      {
                        // Items naming the same place add the query once, so ten items in one city
                        // cost one request. After 1000 new queries in a call, further items with
                        // uncached places are not queued this time.
                        if (!geocodeList.Contains(loc.ToString()))
                        {
                          geocodeList.Add(loc.ToString());
                          n++;
                        }
                        // The item is mapped to its query string and gets its location when
                        // `geocodeService_GeocodeCompleted` handles that string. An item still
                        // waiting from an earlier rebuild keeps its one entry.
                        itemsToGeocode[itemId] = loc.ToString();
                        // A queued item counts as found, so no further value of its location facet
                        // is tried.
                        found = true;
                        break;
                      }
                    }
                  }
                }
                if (found)
                  break;
              }
            }
          }
        }
      }

      // NoLocationException is thrown only when no in-scope item is located and no new query was
      // queued.
      if (inScopeLocList.Count == 0 && n == 0)
      {
        throw new NoLocationException();
      }

      // With new queries, drawing waits for the replies. When every needed query was already
      // pending from an earlier call, n is 0 and the pins located so far are drawn now.
      if (n > 0)
      {
        // only geocode if geocodeList isnt empty
        try
        {
          GetGeocodeFromLocation(geocodeList);
        }
        catch (NoLocationException)
        {
          // An exception of this type from the request step propagates only when no in-scope item
          // has a location.
          if (inScopeLocList.Count == 0)
          {
            throw new NoLocationException();
          }        
        }
      }
      else
      {
        CreatePushPinsWithBookmark();
      }
    }

    /// <summary>
    /// Calls geocode service for every location in the list provided if a valid location
    /// </summary>
    /// <param name="geocodeList"></param>
    private void GetGeocodeFromLocation(List<string> geocodeList)
    {
      // Every string in the list is sent, including any still pending from an earlier call; the
      // handler ignores a second reply for a string already in locCache. Each request has its own
      // client and carries its query as user state so the reply can be matched to its items.
      foreach (string gLoc in geocodeList)
      {       
          // geocode service client for this location
          GeocodeServiceClient geocoder = new GeocodeServiceClient("BasicHttpBinding_IGeocodeService");      
          geocoder.GeocodeCompleted +=new EventHandler<GeocodeCompletedEventArgs>(geocodeService_GeocodeCompleted);

          //Create the GeocodeRequest object and pass in credentials to the Credentials object
          GeocodeRequest request = new GeocodeRequest();
          request.Credentials = new Microsoft.Maps.MapControl.Credentials();
          // The application id comes from the Bing map's ApplicationIdCredentialsProvider, so this
          // method works only on the Bing path.
          request.Credentials.ApplicationId = ((ApplicationIdCredentialsProvider)((Map)GridViews.Children[mapNo - 1]).CredentialsProvider).ApplicationId;

          //Build the query and create a GeocodeOptions object to set the limit to return only one match
          request.Query = gLoc;
          // Results below Medium confidence are filtered out, and at most one result is returned
          // per query.
          ConfidenceFilter[] filters = new ConfidenceFilter[1];
          filters[0]=new ConfidenceFilter();
          filters[0].MinimumConfidence = Confidence.Medium;
          GeocodeOptions gOptions = new GeocodeOptions();
          gOptions.Filters=filters;
          gOptions.Count = 1;
          request.Options = gOptions;

          //Make the geocode request using the GeocodeRequest object and pass in user data as well
          geocoder.GeocodeAsync(request, gLoc);
      }
      // Sending does not wait for replies; the wait cursor stays until the handler sees every
      // query answered or the list empty.
      startGeocode = DateTime.Now + new TimeSpan(0, 0, 2);
      geocodeZero = DateTime.Now;
      this.Cursor = System.Windows.Input.Cursors.Wait;
    }

    /// <summary>
    /// Runs once per reply. It caches the result, hands it to every waiting item, redraws the pins
    /// on the time rules below, and finishes the lookup when every query in geocodeList has a
    /// result.
    /// </summary>
    private void geocodeService_GeocodeCompleted(object sender, GeocodeCompletedEventArgs e)
    {      
      //get string value of Location passed in user data and convert to Location
      string geoLoc = Convert.ToString(e.UserState);
      // A query that a rebuild sent again while its first reply was pending is handled once.
      if (locCache.ContainsKey(geoLoc))
        return;
      // (0,0) stands for "no usable result". It is still cached, so the same query is not sent
      // again. Map code elsewhere skips any location whose latitude and longitude are both zero.
      // A failed request counts as no result, but only for this session: it is not stored in the
      // persistent cache, so a later start asks again.
      Microsoft.Maps.MapControl.Location noResultLoc = new Microsoft.Maps.MapControl.Location(0, 0);
      Microsoft.Maps.MapControl.Location resultLoc = noResultLoc;

      //If the geocode request returned results, take the location of the first result.
      GeocodeResponse geocodeResponse = e.Error == null ? e.Result : null;      
      if (geocodeResponse != null && geocodeResponse.Results.Length > 0)
      {
        GeocodeResult result = geocodeResponse.Results[0];
        // Only the last match code decides the outcome. For example, codes {Good, Ambiguous} end
        // with no location, because each pass through the loop overwrites `resultLoc`.
        foreach (string code in result.MatchCodes)
        {
          if (code == "Good" || code == "UpHierarchy" || code == "Modified")
          {
            resultLoc = result.Locations[0];             
          }
          else
          {
            resultLoc = noResultLoc;
          }
        }        
      }
      // The early return above handles repeated replies, so this Add meets no duplicate key.
      locCache.Add(geoLoc, resultLoc);
      // Only replies without an error are persisted. When Add reports false, the persistent store
      // is cleared and rewritten from the whole session cache.
      if (e.Error == null && !persistentLocCache.Add(geoLoc, resultLoc))
      {
        persistentLocCache.Clear();
        persistentLocCache.Write(locCache);
      }

      string item;
      string value;
      // Several items can share one query string, so every item waiting on this string gets the
      // result. An item whose result is (0,0) is still added to `locList`, so it is not geocoded
      // again, but it gets no pin. Nor does an item that a filter change has since put out of scope.
      foreach (KeyValuePair<string, string> itemLoc in itemsToGeocode)
      {
        item = itemLoc.Key;
        value = itemLoc.Value;
        if (value == geoLoc)
        {
          locList.Add(item, resultLoc);
          if ((resultLoc.Latitude != 0 || resultLoc.Longitude != 0) && base.InScopeItemIds.Contains(item))
            inScopeLocList.Add(item, resultLoc);
        }
      }

      // finishedLoading stays true only when every string in geocodeList already has a locCache
      // result.
      bool finishedLoading = true;
      Microsoft.Maps.MapControl.Location cached;
      foreach (string loading in geocodeList)
      {
        if (!locCache.TryGetValue(loading, out cached))
        {
          finishedLoading = false;
          break;
        }
      }
      
      // More than twenty seconds after sending, every reply redraws with the bookmark step; before
      // that, replies redraw plain pins at most every two seconds, the first time more than four
      // seconds after sending because startGeocode began two seconds ahead.
      if (DateTime.Now - geocodeZero > new TimeSpan(0, 0, 20))
      {
        CreatePushPinsWithBookmark();
        startGeocode = DateTime.Now;
      }
      else if (DateTime.Now - startGeocode > new TimeSpan(0, 0, 2))
      {
        CreatePushPins();
        startGeocode = DateTime.Now;
      }

      if (finishedLoading || geocodeList.Count == 0) // all locations have returned
      {
        // Clearing geocodeList marks the lookup as done for CreatePushPins, which may then fit the
        // view, and for MapSelectionChanged.
        this.Cursor = System.Windows.Input.Cursors.Arrow;
        geocodeList.Clear();
        // With nothing located, an open map gives way to the "no location" message.
        if (inScopeLocList.Count == 0)
        {
          if (MapVisibility == Visibility.Visible)
          {
            GridViews.Children[mapNo - 1].Visibility = Visibility.Collapsed;
            TextBlock noLoc = (TextBlock)GridViews.Children[noLocNo - 1];
            noLoc.Text = new NoLocationException().Message;
            noLoc.Visibility = Visibility.Visible;
          }
        }        
        else
        {
          CreatePushPinsWithBookmark();
        }
      }
    }

    /// <summary>
    /// Works out the scale and window size of the band from the spread of event dates
    /// </summary>
    public string CalculateBandInfo(List<TimelineEvent> timeEvents, TimelineTray tray, TimelineBand band)
    {
      // Works from each event's StartDate. With no events both dates stay at DateTime's default,
      // the span is zero and the result is "milliseconds" with window 10.
      DateTime minDate = new DateTime();
      DateTime maxDate = new DateTime();
      bool first = true;

      foreach (TimelineEvent te in timeEvents)
      {
        DateTime currentDate = te.StartDate;
        if (first)
        {
          minDate = currentDate;
          maxDate = currentDate;
          first = false;
        }
        else
        {
          if (currentDate.CompareTo(minDate) < 0)
            minDate = currentDate;
          else if (currentDate.CompareTo(maxDate) > 0)
            maxDate = currentDate;
        }
      }

      // Thresholds are checked from the longest span down and the first one strictly exceeded
      // wins. Example: events spanning 3652 days pass 3000 days but not 7300, so the scale is
      // "months" with window 20; exactly 3000 days would give "months" with window 10.
      TimeSpan diff = (maxDate - minDate).Duration();
      string scale;
      if (diff.CompareTo(new TimeSpan(365000, 0, 0, 0)) > 0)
      {
        scale = "decades";
        band.TimelineWindowSize = 20;
      }
      else if (diff.CompareTo(new TimeSpan(73000, 0, 0, 0)) > 0)
      {
        scale = "decades";
        band.TimelineWindowSize = 10;
      }
      else if (diff.CompareTo(new TimeSpan(36500, 0, 0, 0)) > 0)
      {
        scale = "years";
        band.TimelineWindowSize = 20;
      }
      else if (diff.CompareTo(new TimeSpan(7300, 0, 0, 0)) > 0)
      {
        scale = "years";
        band.TimelineWindowSize = 10;
      }
      else if (diff.CompareTo(new TimeSpan(3000, 0, 0, 0)) > 0)
      {
        scale = "months";
        band.TimelineWindowSize = 20;
      }
      else if (diff.CompareTo(new TimeSpan(600, 0, 0, 0)) > 0)
      {
        scale = "months";
        band.TimelineWindowSize = 10;
      }
      else if (diff.CompareTo(new TimeSpan(400, 0, 0, 0)) > 0)
      {
        scale = "days";
        band.TimelineWindowSize = 40;
      }
      else if (diff.CompareTo(new TimeSpan(200, 0, 0, 0)) > 0)
      {
        scale = "days";
        band.TimelineWindowSize = 20;
      }
      else if (diff.CompareTo(new TimeSpan(20, 0, 0, 0)) > 0)
      {
        scale = "days";
        band.TimelineWindowSize = 10;
      }
      else if (diff.CompareTo(new TimeSpan(100, 0, 0)) > 0)
      {
        scale = "hours";
        band.TimelineWindowSize = 20;
      }
      else if (diff.CompareTo(new TimeSpan(20, 0, 0)) > 0)
      {
        scale = "hours";
        band.TimelineWindowSize = 10;
      }
      else if (diff.CompareTo(new TimeSpan(0, 200, 0)) > 0)
      {
        scale = "minutes10";
        band.TimelineWindowSize = 10;
      }
      else if (diff.CompareTo(new TimeSpan(0, 100, 0)) > 0)
      {
        scale = "minutes";
        band.TimelineWindowSize = 20;
      }
      else if (diff.CompareTo(new TimeSpan(0, 20, 0)) > 0)
      {
        scale = "minutes";
        band.TimelineWindowSize = 10;
      }
      else if (diff.CompareTo(new TimeSpan(0, 0, 0, 100)) > 0)
      {
        scale = "seconds";
        band.TimelineWindowSize = 20;
      }
      else if (diff.CompareTo(new TimeSpan(0, 0, 0, 20)) > 0)
      {
        scale = "seconds";
        band.TimelineWindowSize = 10;
      }
      else if (diff.CompareTo(new TimeSpan(0, 0, 0, 10)) > 0)
      {
        scale = "milliseconds100";
        band.TimelineWindowSize = 20;
      }
      else if (diff.CompareTo(new TimeSpan(0, 0, 0, 2)) > 0)
      {
        scale = "milliseconds100";
        band.TimelineWindowSize = 10;
      }
      else if (diff.CompareTo(new TimeSpan(0, 0, 0, 1)) > 0)
      {
        scale = "milliseconds10";
        band.TimelineWindowSize = 20;
      }
      else if (diff.CompareTo(new TimeSpan(0, 0, 0, 0, 200)) > 0)
      {
        scale = "milliseconds10";
        band.TimelineWindowSize = 10;
      }
      else if (diff.CompareTo(new TimeSpan(0, 0, 0, 0, 100)) > 0)
      {
        scale = "milliseconds";
        band.TimelineWindowSize = 20;
      }
      else
      {
        scale = "milliseconds";
        band.TimelineWindowSize = 10;
      }

      // The tray's range and starting position come from the extreme dates; callers may move
      // CurrentDateTime afterwards.
      tray.MinDateTime = minDate;      
      tray.MaxDateTime = maxDate;      
      tray.CurrentDateTime = minDate;      

      return scale;
    }
    #endregion

    #region Making Bubble Chart and Timeline
    /// <summary>
    /// Sets up the axis choosers on first use and plots the "inscope" items on the bubble chart
    /// </summary>
    private void MakeBubbleChart()
    {
      System.Windows.Controls.DataVisualization.Charting.Chart bubbleChart = (System.Windows.Controls.DataVisualization.Charting.Chart)GridViews.Children[bubbleNo - 1];

      if (!haveChart)
      {
        StackPanel bubbleHeader = (StackPanel)BarContent.Children[bubbleHeaderNo - 1];
        ComboBox facetXChoice = (ComboBox)bubbleHeader.Children[facetXComboNo - 1];
        ComboBox facetYChoice = (ComboBox)bubbleHeader.Children[facetYComboNo - 1];
        ComboBox facetSizeChoice = (ComboBox)bubbleHeader.Children[facetSizeComboNo - 1];

        // This block runs only until a build succeeds: it fills the facet list, throws
        // NoPlottableDataException when no Number facet exists (haveChart then stays false, so the
        // next show tries again), and picks the three axes.
        getPlottableFacets();
        if (plottableFacetsList.Count == 0)
          throw new NoPlottableDataException();

        makingChart = true;

        // independent facet
        if (initFacetInd != "" && plottableFacetsList.Contains(initFacetInd))
          facetInd = initFacetInd;
        else
          facetInd = plottableFacetsList[0];
        // Defaults fall back along the list: with facets "Price" and "Weight" and no bookmark, X
        // is Price, Y is Weight, and size falls back to Price because there is no third facet.
        facetXChoice.SelectedItem = facetInd;

        // dependent facet
        if (initFacetDep != "" && plottableFacetsList.Contains(initFacetDep))
          facetDep = initFacetDep;
        else if (plottableFacetsList.Count > 1)
          facetDep = plottableFacetsList[1];
        else
          facetDep = plottableFacetsList[0];
        facetYChoice.SelectedItem = facetDep;

        // size facet
        if (initFacetSize != "" && plottableFacetsList.Contains(initFacetSize))
          facetSize = initFacetSize;
        else if (plottableFacetsList.Count > 2)
          facetSize = plottableFacetsList[2];
        else
          facetSize = plottableFacetsList[0];
        facetSizeChoice.SelectedItem = facetSize;

        makingChart = false;
        haveChart = true;
      }

      // The series is built from all in-scope items on every call; the filter and axis handlers
      // clear bubbleChart.Series before calling, so the new series replaces the old one.
      List<string> itemsList = new List<string>();
      foreach (string itemId in base.InScopeItemIds)
      {
        itemsList.Add(itemId);
      }

      // Selection events map a clicked bubble back to CurrentItemId; Loaded reapplies the current
      // item because each new series starts with nothing selected.
      BubbleSeries series = new BubbleSeries();
      series.IsSelectionEnabled = true;
      series.Name = facetSize;
      chartDataList.Clear();
      series.SelectionChanged += bs_SelectionChanged;
      series.MouseLeftButtonUp += bs_MouseLeftButtonUp;
      series.Loaded += bs_Loaded;

      foreach (string itemId in itemsList)
      {
        // ChartData reads the first value of each axis facet with double.Parse, so a non-numeric
        // value throws FormatException out of this method.
        chartDataList.Add(new ChartData(base.GetItem(itemId), facetInd, facetDep, facetSize));
      }

      series.ItemsSource = chartDataList;
      series.IndependentValueBinding = new Binding("ValueX");
      series.DependentValueBinding = new Binding("ValueY");
      series.SizeValueBinding = new Binding("Size");
      bubbleChart.Series.Add(series);
      series.Title = facetSize;

      // Each build records tab 4 in the bookmark.
      if (nonProxyUri != null)
        UpdateBookmark(nonProxyUri, base.ViewerState, "$tab$=4");
    }

    /// <summary>
    /// Creates a timeline tray with a band holding the events of the chosen facet
    /// </summary>
    private void MakeTimeLine(string sourceType, string bandFacet)
    {
      // Builds a new tray on every call: a 30-pixel toolbox row above a band that fills the rest.
      // A non-empty sourceType forces the scale and a non-empty bandFacet the facet; empty strings
      // mean keep the remembered value or compute one.
      StackPanel timelineHeader = (StackPanel)BarContent.Children[timeHeaderNo - 1];
      TimelineTray timeline = new TimelineTray()
      {
        CalendarType = "gregorian",
        HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch
      };
      string scale;

      // toolbox for zooming the timeline
      TimelineToolbox toolBox = new TimelineToolbox();
      toolBox.Style = Application.Current.Resources["TimelineToolboxStyle"] as Style;
      toolBox.ZoomingIn += toolBox_ZoomingIn;
      toolBox.ZoomingOut += toolBox_ZoomingOut;
      Grid.SetRow(toolBox, 0);
      timeline.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(30) });
      timeline.Children.Add(toolBox);
      timeline.SelectionChanged += timeline_SelectionChanged;
      timeline.CurrentDateChanged += timeline_CurrentDateChanged;

      // main band of the timeline
      TimelineBand band = new TimelineBand();
      band.IsMainBand = true;
      band.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
      band.MaxEventHeight = 100;
      band.Style = Application.Current.Resources["TimelineTemplateMainBand"] as Style;
      band.DefaultItemTemplate = Application.Current.Resources["ColumnTemplateStyle"] as DataTemplate;
      band.DefaultEventTemplate = Application.Current.Resources["TimelineEventStyle"] as DataTemplate;

      ComboBox bandChoice = (ComboBox)timelineHeader.Children[bandComboNo - 1];
      // Events are read only while the facet dictionary is empty, which is at first use and after
      // DataGridSourceUpdate clears it; GetEvents may throw NoTimeEventsException out of this
      // method.
      if (facetTimeEventDict.Count == 0)
      {
        GetEvents();
        if (bandChoice.Items.Count == 0)
          bandChoice.ItemsSource = new List<string>(facetTimeEventDict.Keys);
      }

      // pick the facet whose events are shown
      timeEvents = facetTimeEventDict.Values.ElementAt(0);
      // A bookmarked or remembered facet that this collection lacks falls back to the first facet.
      if (!timeBookmarkSet && initTimelineFacet != "" && facetTimeEventDict.ContainsKey(initTimelineFacet))
      {
        // Priority: the bookmarked facet on the first run, then the facet passed in, then the
        // remembered facet, else the first key. TryGetValue on a name that is not a key sets
        // timeEvents to null.
        facetTimeEventDict.TryGetValue(initTimelineFacet, out timeEvents);
        timelineFacet = initTimelineFacet;
      }
      else if (bandFacet != "")
      {
        facetTimeEventDict.TryGetValue(bandFacet, out timeEvents);
        timelineFacet = bandFacet;
      }
      else if (timelineFacet != "" && facetTimeEventDict.ContainsKey(timelineFacet))
      {
        facetTimeEventDict.TryGetValue(timelineFacet, out timeEvents);
      }
      else
      {
        timelineFacet = facetTimeEventDict.Keys.ElementAt(0);
      }
      bandChoice.SelectedItem = timelineFacet;

      // The computed scale is used only when no scale is forced and none is remembered; in the
      // other two cases the remembered time replaces the start that CalculateBandInfo set.
      scale = CalculateBandInfo(timeEvents, timeline, band);
      if (sourceType == "" && timelineScale == "")
      {
        band.ItemSourceType = scale;
      }
      else if (sourceType == "")
      {
        band.ItemSourceType = timelineScale;
        timeline.CurrentDateTime = timelineTime;
      }
      else
      {
        band.ItemSourceType = sourceType;
        timeline.CurrentDateTime = timelineTime;
      }

      Grid.SetRow(band, 1);
      timeline.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Star) });
      timeline.Children.Add(band);
      timelineBandNo = timeline.Children.Count;

      // The first SelectionChanged after this point is skipped by timeline_SelectionChanged, which
      // clears the flag, so loading the events does not change the current item.
      resetingEvents = true;
      timeline.Loaded += (s, args) => { timeline.ResetEvents(timeEvents); };
      timeline.TimelineReady += timeline_TimelineReady;

      Grid timelineGrid = (Grid)GridViews.Children[timeNo - 1];
      // Each call replaces the tray, so `timelineTrayNo` points at the only one.
      timelineGrid.Children.Clear();
      timelineGrid.Children.Add(timeline);
      timelineTrayNo = timelineGrid.Children.Count;

      // apply the bookmarked settings the first time round
      if (!timeBookmarkSet)
      {
        if (initTimelineScale != "")
          band.ItemSourceType = initTimelineScale;

        // Zoom steps are replayed one at a time: a bookmark of -2 zooms out twice and 3 zooms in
        // three times. timelineZoom takes the same count, so later bookmarks and
        // timeline_TimelineReady keep it.
        if (initTimelineZoom < 0)
        {
          for (int i = 0; i > initTimelineZoom; i--)
            timeline.Zoom(false);
        }
        else if (initTimelineZoom > 0)
        {
          for (int i = 0; i < initTimelineZoom; i++)
            timeline.Zoom(true);
        }
        timelineZoom = initTimelineZoom;

        if (initTimelineTime != DateTime.MinValue)
          timeline.CurrentDateTime = initTimelineTime;

        timeBookmarkSet = true;
      }

      // mark the currently selected item
      if (base.CurrentItemId != null)
      {
        // makingTimeline blocks timeline_SelectionChanged while the Selected flags change, and the
        // tray moves to the current item's date.
        makingTimeline = true;
        foreach (TimelineEvent timeEvent in timeEvents)
        {
          if (timeEvent.Id == base.CurrentItemId)
          {
            timeEvent.Selected = true;
            timeline.CurrentDateTime = timeEvent.StartDate;
          }
          else
          {
            timeEvent.Selected = false;
          }
        }
        makingTimeline = false;
      }

      ComboBox scaleChoice = (ComboBox)timelineHeader.Children[choiceComboNo - 1];
      // Skipped when the rebuild came from the scale box itself, which already shows the chosen
      // scale.
      if (sourceType == "")
        scaleChoice.SelectedItem = band.ItemSourceType;

      // The tray's time and the band's scale become the remembered values used by the next rebuild
      // and by bookmarks.
      timelineTime = timeline.CurrentDateTime;
      timelineScale = band.ItemSourceType;

      if (nonProxyUri != null)
        UpdateBookmark(nonProxyUri, base.ViewerState, "$tab$=3");
    }
    #endregion

    #region Creating Map and Pushpins
    /// <summary>
    /// Gets the pin colour for the item from its group, or red by default
    /// </summary>
    private Color GetPinColor(PivotItem item)
    {
      // Returns the colour of the first group value that has one; an item without the groupKey
      // facet, or with only uncoloured values, is red.
      IList<string> groups;
      if (item.Facets.TryGetValue(groupKey, out groups))
      {
        foreach (string group in groups)
        {
          Color groupColor;
          if (typeColorsList.TryGetValue(group, out groupColor))
            return groupColor;
        }
      }
      return Colors.Red;
    }

    /// <summary>
    /// Creates a line of the map key: a coloured dot and its text
    /// </summary>
    private StackPanel KeyItem(Color c, string text)
    {
      // A 10-pixel dot in the given colour followed by the text after one space, used as one
      // legend line.
      StackPanel keyItem = new StackPanel();
      keyItem.Orientation = Orientation.Horizontal;

      Ellipse dot = new Ellipse();
      dot.Fill = new SolidColorBrush(c);
      dot.Width = 10;
      dot.Height = 10;
      keyItem.Children.Add(dot);

      TextBlock keyText = new TextBlock();
      keyText.Text = " " + text;
      keyItem.Children.Add(keyText);

      return keyItem;
    }

    /// <summary>
    /// Creates pushpins for each "inscope" object valid location
    /// </summary>
    private void CreatePushPins()
    {
      // Draws one pin per distinct location in inScopeLocList and rebuilds the legend; it is
      // called both by partial geocode redraws and by CreatePushPinsWithBookmark.
      Map map = (Map)GridViews.Children[mapNo - 1];

      // create a dictionary to map locations to objects at that location
      Dictionary<Microsoft.Maps.MapControl.Location, AlratixPushPin> locToPushpinDict = new Dictionary<Microsoft.Maps.MapControl.Location, AlratixPushPin>();

      // group items into pushpins by location
      foreach (KeyValuePair<string, Microsoft.Maps.MapControl.Location> itemLoc in inScopeLocList)
      {
        if (itemLoc.Value.Latitude != 0 || itemLoc.Value.Longitude != 0)
        {
          PivotItem item = base.GetItem(itemLoc.Key);

          // get colour for item based on metric
          Color pinCol = GetPinColor(item);

          AlratixPushPin push;
          // Items whose Location values compare equal as dictionary keys share a pin; the first
          // item fixes the pin's background colour, and later ones are added with their own
          // colour.
          if (!locToPushpinDict.TryGetValue(itemLoc.Value, out push))
          {
            push = new AlratixPushPin(itemLoc.Key, pinCol);
            push.Background = new SolidColorBrush(pinCol);
            push.Location = itemLoc.Value;
            locToPushpinDict.Add(itemLoc.Value, push);
          }
          else
          {
            push.AddItem(itemLoc.Key, pinCol);
          }
        }
      }

      // The pins of an earlier redraw are replaced, not added to.
      foreach (AlratixPushPin old in map.Children.OfType<AlratixPushPin>().ToList())
        map.Children.Remove(old);
      foreach (AlratixPushPin p in locToPushpinDict.Values)
      {
        p.MouseLeftButtonUp += new MouseButtonEventHandler(pin_MouseLeftButtonUp);

        // A single-item pin shows the item's name as its tooltip; a shared pin shows the count,
        // for example "3 items at this location.", and "3" as its content.
        if (p.pinItems.Count == 1)
        {
          PivotItem item = base.GetItem(p.pinItems[0]);
          ToolTipService.SetToolTip(p, item.Name);
        }
        else
        {
          ToolTipService.SetToolTip(p, p.pinItems.Count.ToString() + " items at this location.");
          p.Content = p.pinItems.Count.ToString();
        }
        map.Children.Add(p);
      }

      ListBox keyItems = new ListBox();
      keyItems.Background = new SolidColorBrush(Color.FromArgb(255, 245, 247, 249));
      keyItems.BorderBrush = new SolidColorBrush(Colors.DarkGray);
      keyItems.BorderThickness = new Thickness(1);

      // Legend lines: yellow for the selected item, one line per group colour, then red for
      // ungrouped items.
      keyItems.Items.Add(KeyItem(Colors.Yellow, "Selected"));
      foreach (KeyValuePair<string, Color> typeCol in typeColorsList)
      {
        keyItems.Items.Add(KeyItem(typeCol.Value, typeCol.Key));
      }
      keyItems.Items.Add(KeyItem(Colors.Red, "Default"));

      keyPopup.Child = keyItems;
      // The `LayoutUpdated` handler is attached once, however often the pins are redrawn.
      keyPopup.LayoutUpdated -= new EventHandler(keyPopup_LayoutUpdated);
      keyPopup.LayoutUpdated += new EventHandler(keyPopup_LayoutUpdated);

      // Set map center and zoom
      if (!keepCurrentZoom)
      {
        // The view is fitted to every pin only when no query is pending or there are more than
        // five pins; with queries pending and five or fewer pins the view stays as it is. A single
        // pin caps the target zoom at level 13.
        if (geocodeList.Count < 1 || locToPushpinDict.Count > 5)
        {
          // zoom out to cover all pushpins
          List<Microsoft.Maps.MapControl.Location> locs = new List<Microsoft.Maps.MapControl.Location>();
          foreach (UIElement ui in map.Children)
          {
            if (ui is Microsoft.Maps.MapControl.Pushpin)
            {
              locs.Add(((Microsoft.Maps.MapControl.Pushpin)ui).Location);
            }
          }
          LocationRect lRect = new LocationRect(locs);
          map.SetView(lRect);
          if (locToPushpinDict.Count == 1 && map.TargetZoomLevel > 13)
            map.ZoomLevel = 13;
        }
      }
    }

    /// <summary>
    /// Draw pushpins onto map, and center and set zoom if not set in last action
    /// </summary>
    private void CreatePushPinsWithBookmark()
    {
      Map map = (Map)GridViews.Children[mapNo - 1];

      CreatePushPins();

      // The bookmark step runs once: a zoom above 0, a centre with both coordinates non-zero, and
      // the bookmarked item if it now has a location. keepCurrentZoom then stops later redraws
      // from refitting until GetBingMap clears it.
      if (!mapBookmarkSet)
      {
        if (initZoom > 0)
        {
          // set zoom level in place
          map.ZoomLevel = initZoom;
        }
        if (initLat != 0 && initLong != 0)
        {
          Microsoft.Maps.MapControl.Location initLoc = new Microsoft.Maps.MapControl.Location(initLat, initLong);
          map.Center = initLoc;
        }
        if (initId != "" && inScopeLocList.Keys.Contains(initId))
        {
          base.CurrentItemId = initId;
        }
        keepCurrentZoom = true;
        mapBookmarkSet = true;
      }
    }
    #endregion    

    #region Get Google Map
    /// <summary>
    /// Get a static image from google maps with markers.
    /// </summary>
    private BitmapImage GetGoogleMap()
    {            
      // get locations off all "inscope" objects
      List<string> itemsList = new List<string>();

      // Uses only the current item when one is selected, else every in-scope item; duplicate
      // marker strings are dropped, so items at one place give one marker.
      if (base.CurrentItemId != null)
      {
        itemsList.Add(base.CurrentItemId);
      }
      else
      {
        foreach (string itemId in base.InScopeItemIds)
        {
          itemsList.Add(itemId);
        }
      }

      List<string> locations = new List<string>();

      // indivitual pivot item, i.e. a line of the table
      foreach (string itemId in itemsList)
      {
        PivotItem item = base.GetItem(itemId);
        string itemLat = "";
        string itemLong = "";
        bool latFound = false;
        bool longFound = false;

        // check for Latitude and Longitude
        foreach (string facName in item.Facets.Keys)
        {
          // For each item, whichever comes first in facet order, a complete latitude/longitude
          // pair or a LOCATION facet, decides its markers, and the facet loop then stops.
          if (facName.ToUpper().Contains("LATITUDE"))
          {
            IList<string> vals = item.Facets[facName];
            itemLat = vals[0];
            latFound = true;
            if (longFound)
            {
              string loc = itemLat + "," + itemLong;
              if (locations.Contains(loc))
                break;
              locations.Add(loc);
              break;
            }
          }
          else if (facName.ToUpper().Contains("LONGITUDE"))
          {
            IList<string> vals = item.Facets[facName];
            itemLong = vals[0];
            longFound = true;
            if (latFound)
            {
              string loc = itemLat + "," + itemLong;
              if (locations.Contains(loc))
                break;
              locations.Add(loc);
              break;
            }
          }
          else if (facName.ToUpper().Contains("LOCATION"))
          {
            IList<string> vals = item.Facets[facName];
            foreach (string val in vals)
            {
              if (val != "0")
              {
                // Prefixed values drop the prefix and are sent as "lat,long"; POINT values are
                // swapped into "lat,long"; anything else is sent as a place name with "&" replaced
                // by "and" so it does not split the URL query. The value "0" is skipped.
                if (val.StartsWith("ÜT: "))
                {
                  if (!locations.Contains(val.Substring(4)))
                    locations.Add(val.Substring(4));                 
                }
                else if (val.StartsWith("iPhone: "))
                {
                  if (!locations.Contains(val.Substring(8)))
                    locations.Add(val.Substring(8));
                }
                else if (val.StartsWith("POINT("))
                {
                  itemLat = val.Substring(val.IndexOf(' ', 6) + 1, val.IndexOf(')') - (val.IndexOf(' ') + 1));
                  itemLong = val.Substring(6, val.IndexOf(' ') - 6);                  
                  if (itemLat != "NaN" && itemLong != "NaN")
                  {
                    string loc = itemLat + "," + itemLong;
                    if (!locations.Contains(loc))
                      locations.Add(loc);
                  }
                }
                else
                {
                  string location;
                  if (val.Contains("&"))
                  {
                    location = val.Replace("&","and");
                  }
                  else
                  {
                    location = val;
                  }
                  if (!locations.Contains(location))
                    locations.Add(location);
                }
              }
            }
            break;
          }
        }
      }

      // The image size is the middle column's width by the grid's height; all markers share the
      // red, mid-size style and each is appended after a "|".
      StringBuilder googleString = new StringBuilder("http://maps.google.com/maps/api/staticmap?size=" + GridViews.ColumnDefinitions[1].ActualWidth + "x" + GridViews.ActualHeight + "&maptype=roadmap&markers=color:red|size:mid");      

      // No markers raises NoLocationException before the URL is finished.
      if (locations.Count == 0)
        throw new NoLocationException();

      foreach (string i in locations)
      {
        googleString.Append("|" + i);
      }

      googleString.Append("&sensor=false");

      // An encoded URL longer than 2048 characters raises TooManyPointsException; the callers show
      // either exception's message in place of the map.
      if (HttpUtility.UrlEncode(googleString.ToString()).Length > 2048)
        throw new TooManyPointsException();

      return new BitmapImage(new Uri(googleString.ToString(), UriKind.RelativeOrAbsolute))
      {
        // IgnoreImageCache makes each call fetch a fresh image for the current markers.
        CreateOptions = BitmapCreateOptions.IgnoreImageCache
      };
    }
    #endregion

    #region PivotViewer/Chart events
    //<summary>
    //Sets whether item/filters have changed - so shouldn't refresh map
    //</summary>
    internal void CurrentItemChanged()
    {
      // Called on every selection change. The flags mark the map and chart as stale for their next
      // show; views that are open, or showing their "no data" text, are refreshed now.
      selectionChanged = true;
      bcSelectionChanged = true;
      if (GridViews.Children[dataNo - 1].Visibility == Visibility.Visible)
      {
        // refresh raw data        
        DataGrid rawDataView = (DataGrid)GridViews.Children[dataNo - 1];
        // Setting null first makes the grid drop its rows before the new list is bound.
        rawDataView.ItemsSource = null;
        rawDataView.ItemsSource = GetItems();
      }
      if (GridViews.Children[mapNo - 1].Visibility == Visibility.Visible || GridViews.Children[noLocNo - 1].Visibility == Visibility.Visible)
      {
        if (bingMaps)
        {
          // Bing Maps refresh
          MapSelectionChanged();
        }
        else
        {
          // google maps refresh
          Image gMap = (Image)GridViews.Children[mapNo - 1];
          gMap.Source = null;
          try
          {
            // The image is fetched again only while an item is selected; with none, Source stays
            // null.
            if (base.CurrentItemId != null)
              gMap.Source = GetGoogleMap();
            GridViews.Children[mapNo - 1].Visibility = Visibility.Visible;
            GridViews.Children[noLocNo - 1].Visibility = Visibility.Collapsed;
          }
          catch (Exception x)
          {
            GridViews.Children[mapNo - 1].Visibility = Visibility.Collapsed;
            TextBlock notify = (TextBlock)GridViews.Children[noLocNo - 1];
            notify.Text = x.Message;
            notify.Visibility = Visibility.Visible;
          }
        }
      }
      if (GridViews.Children[timeNo - 1].Visibility == Visibility.Visible || GridViews.Children[noTimeNo - 1].Visibility == Visibility.Visible)
      {
        TimelineSelectionChanged();
      }
      if (GridViews.Children[bubbleNo - 1].Visibility == Visibility.Visible || GridViews.Children[noBubbleNo - 1].Visibility == Visibility.Visible)
      {
        BubbleChartSelectionChanged();
      }
    }
    #endregion

    #region Refresh Bubble Chart
    /// <summary>
    /// Refresh the bubble chart because the current selection has changed. 
    /// </summary>
    internal void BubbleChartSelectionChanged()
    {
      // grab the chart from the viewer
      System.Windows.Controls.DataVisualization.Charting.Chart bubbleChart = (System.Windows.Controls.DataVisualization.Charting.Chart)GridViews.Children[bubbleNo - 1];
      // While the no-plottable-data message shows, the chart has no series to select in.
      BubbleSeries series = (BubbleSeries)bubbleChart.Series.ElementAtOrDefault(0);
      if (series == null)
        return;
      // Selecting an item that is already selected clears the selection instead, so the call
      // toggles; an item with no data point leaves the selection as it was.
      if (base.CurrentItemId == null)
      {
        series.SelectedItem = null;
      }
      else if (base.CurrentItemId != null)
      {
        foreach (ChartData data in chartDataList)
        {
          if (base.CurrentItemId == data.ItemId)
          {
            if (series.SelectedItem == data)
            {
              series.SelectedItem = null;
              break;
            }
            series.SelectedItem = data;
            break;
          }
        }
      }
      bcSelectionChanged = false;
    }
    #endregion

    #region Refresh Timeline
    /// <summary>
    /// Refresh the timeline because the current selection has changed. 
    /// </summary>
    internal void TimelineSelectionChanged()
    {
      Grid timelineGrid = (Grid)GridViews.Children[timeNo - 1];

      // grab the event tray from the timeline viewer; while the "no events" message shows there
      // may be none
      TimelineTray timeline = (TimelineTray)timelineGrid.Children.ElementAtOrDefault(timelineTrayNo - 1);
      if (timeline == null)
        return;

      // settingIdInTimeline marks a selection that came from the timeline itself; that pass leaves
      // the events alone and clears the flag.
      if (base.CurrentItemId == null && !settingIdInTimeline)
      {
        foreach (TimelineEvent timeEvent in timeEvents)
        {
          timeEvent.Selected = false;
        }
      }
      else if (base.CurrentItemId != null && !settingIdInTimeline)
      {
        // alreadySelected ends as the Selected state of the current item's event; with no such
        // event it stays true, so every event is deselected and none is selected.
        bool alreadySelected = true;
        foreach (TimelineEvent timeEvent in timeEvents)
        {
          if (timeEvent.Id == base.CurrentItemId)
          {
            if (timeEvent.Selected == true)
            {
              alreadySelected = true;
            }
            else
            {
              alreadySelected = false;
            }
          }
        }


        foreach (TimelineEvent timeEvent in timeEvents)
        {
          timeEvent.Selected = false;
        }

        if (!alreadySelected)
        {
          foreach (TimelineEvent timeEvent in timeEvents)
          {
            if (timeEvent.Id == base.CurrentItemId)
            {
              timeEvent.Selected = true;
              timeline.CurrentDateTime = timeEvent.StartDate;
            }
          }
        }
      }
      else if (base.CurrentItemId != null && settingIdInTimeline)
      {
        // do nothing
        settingIdInTimeline = false;
      }
      // The tray redraws its events so the new Selected flags show.
      timeline.RefreshEvents(false);
    }
    #endregion

    #region Refresh Map

    #region Map Selection Changed
    /// <summary>
    /// Refresh the map because the current selection has changed.
    /// </summary>
    internal void MapSelectionChanged()
    {
      // The foreach casts every map child to AlratixPushPin, so it expects only pins on the map. A
      // match colours its pin yellow and centres the map on it; every other pin gets its group
      // colour back.
      Map map = (Map)GridViews.Children[mapNo - 1];

      if (base.CurrentItemId != null)
      {
        bool itemLocationMatch = false;
        foreach (AlratixPushPin p in map.Children)
        {
          if (p.pinItems.Count == 1)
          {
            if (p.pinItems[0] == base.CurrentItemId)
            {
              p.Background = new SolidColorBrush(Colors.Yellow);
              map.Center = p.Location;
              itemLocationMatch = true;
            }
            else
            {
              p.Background = new SolidColorBrush(p.pinCol);
            }
          }
          else
          {
            // On a shared pin the loop stops at the match; ids checked before it reset the colour,
            // which the match then overrides.
            foreach (string id in p.pinItems)
            {
              if (id == base.CurrentItemId)
              {
                p.Background = new SolidColorBrush(Colors.Yellow);
                map.Center = p.Location;
                itemLocationMatch = true;
                break;
              }
              else
              {
                p.Background = new SolidColorBrush(p.pinCol);
              }
            }
          }
        }

        // display map if found location
        if (itemLocationMatch)
        {
          // Without a pin that holds the item, the map gives way to the no-location text.
          GridViews.Children[mapNo - 1].Visibility = Visibility.Visible;
          GridViews.Children[noLocNo - 1].Visibility = Visibility.Collapsed;
        }
        else // if hid map before because the item found didn't have a location
        {
          GridViews.Children[mapNo - 1].Visibility = Visibility.Collapsed;
          TextBlock noLoc = (TextBlock)GridViews.Children[noLocNo - 1];
          NoLocationException e = new NoLocationException();
          noLoc.Text = e.Message;
          noLoc.Visibility = Visibility.Visible;
        }
      }
      else // if deselected an item
      {
        // While nothing has been located and no geocode query is still waiting, deselecting keeps
        // the "no location" message.
        if (locList.Count > 0 || geocodeList.Count > 0) // so no restored map from deselection of an invalid location item
        {
          foreach (AlratixPushPin p in map.Children)
          {
            p.Background = new SolidColorBrush(p.pinCol);
          }
          GridViews.Children[mapNo - 1].Visibility = Visibility.Visible;
          GridViews.Children[noLocNo - 1].Visibility = Visibility.Collapsed;
        }
        else
        {
          GridViews.Children[mapNo - 1].Visibility = Visibility.Collapsed;
          TextBlock noLoc = (TextBlock)GridViews.Children[noLocNo - 1];
          NoLocationException e = new NoLocationException();
          noLoc.Text = e.Message;
          noLoc.Visibility = Visibility.Visible;
        }
      }
      selectionChanged = false;
    }
    #endregion

    #region Map Filters Changed
    /// <summary>
    /// Refresh the views because the facets/filters have changed. 
    /// </summary>
    internal void DataGridSourceUpdate()
    {
      // Called on every filter change. The flags mark map and chart as stale, group colours are
      // recounted, and timeline events are dropped so the next MakeTimeLine reads them again;
      // views that are open are rebuilt now.
      filtersChanged = true;
      bcFiltersChanged = true;

      RefreshPinGroupColourList();

      facetTimeEventDict.Clear();
      TabControl newViewerSwitch = (TabControl)BarContent.Children[newTCNo - 1];
      if (GridViews.Children[dataNo - 1].Visibility == Visibility.Visible)
      {
        // refresh raw data
        DataGrid rawDataView = (DataGrid)GridViews.Children[dataNo - 1];
        rawDataView.ItemsSource = null;
        rawDataView.ItemsSource = GetItems();
        // The Table tab is set as the selected item again after its rows are refreshed.
        newViewerSwitch.SelectedItem = newViewerSwitch.Items[1];
      }

      if (GridViews.Children[mapNo - 1].Visibility == Visibility.Visible || GridViews.Children[noLocNo - 1].Visibility == Visibility.Visible)
      {
        if (bingMaps)
        {
          // Bing Maps refresh
          MapFiltersChanged();
        }
        else
        {
          // refresh google maps
          try
          {
            Image gMap = (Image)GridViews.Children[mapNo - 1];
            gMap.Source = GetGoogleMap();
            GridViews.Children[mapNo - 1].Visibility = Visibility.Visible;
            GridViews.Children[noLocNo - 1].Visibility = Visibility.Collapsed;
          }
          catch (Exception x)
          {
            GridViews.Children[mapNo - 1].Visibility = Visibility.Collapsed;
            TextBlock notify = (TextBlock)GridViews.Children[noLocNo - 1];
            notify.Text = x.Message;
            notify.Visibility = Visibility.Visible;
          }
          // The Google image is rebuilt right away, so the flag is cleared here; on the Bing path
          // MapFiltersChanged clears it.
          filtersChanged = false;
        }
      }

      if (GridViews.Children[timeNo - 1].Visibility == Visibility.Visible || GridViews.Children[noTimeNo - 1].Visibility == Visibility.Visible)
      {
        // refresh timeline
        TimeFiltersChanged();
      }

      if (GridViews.Children[bubbleNo - 1].Visibility == Visibility.Visible || GridViews.Children[noBubbleNo - 1].Visibility == Visibility.Visible)
      {
        BubbleChartFiltersChanged();
      }
    }

    internal void MapFiltersChanged()
    {
      // The flag is cleared in finally, so exceptions other than NoLocationException still mark
      // the map as current while they pass to the caller.
      try
      {
        GetBingMap();
        GridViews.Children[mapNo - 1].Visibility = Visibility.Visible;
        GridViews.Children[noLocNo - 1].Visibility = Visibility.Collapsed;
      }
      catch (NoLocationException)
      {
        GridViews.Children[mapNo - 1].Visibility = Visibility.Collapsed;
        GridViews.Children[noLocNo - 1].Visibility = Visibility.Visible;
      }
      finally
      {
        filtersChanged = false;
      }
    }
    #endregion
    #endregion

    #region Refresh Timeline
    internal void TimeFiltersChanged()
    {
      // get the grid that contains the timeline and remove the existing one
      Grid timelineGrid = (Grid)GridViews.Children[timeNo - 1];

      // sometimes we want to make a new timeline after a user has
      // "left" this tab - so do check if element exists before trying to remove it
      if (timelineGrid.Children.ElementAtOrDefault(timelineTrayNo - 1) != null)
        timelineGrid.Children.RemoveAt(timelineTrayNo - 1);

      try
      {
        // After the rebuild the tray at timelineTrayNo is the new one; the remembered time is
        // restored, else the start of the range.
        MakeTimeLine("", "");

        // retrieve year of current selection from timeline
        // if one previously existed
        TimelineTray timeline = (TimelineTray)timelineGrid.Children[timelineTrayNo - 1];
        if (timelineTime != DateTime.MinValue)
        {
          timeline.CurrentDateTime = timelineTime;
        }
        else
        {
          timeline.CurrentDateTime = timeline.MinDateTime;
        }
      }
      catch (NoTimeEventsException)
      {
        // make sure we don't make the timeline viewer visible if there
        // isn't any time events
        GridViews.Children[timeNo - 1].Visibility = Visibility.Collapsed;
        GridViews.Children[timeNotReadyNo - 1].Visibility = Visibility.Collapsed;

        GridViews.Children[noTimeNo - 1].Visibility = Visibility.Visible;
      }
    }
    #endregion

    #region Refresh Bubble Chart
    /// <summary>
    /// Refresh the chart because the current filters have changed. 
    /// </summary>
    internal void BubbleChartFiltersChanged()
    {
      // grab the chart from the viewer
      System.Windows.Controls.DataVisualization.Charting.Chart bubbleChart = (System.Windows.Controls.DataVisualization.Charting.Chart)GridViews.Children[bubbleNo - 1];
      // The old series is removed before MakeBubbleChart adds the new one; haveChart stays true,
      // so the chosen axes survive filter changes.
      bubbleChart.Series.Clear();
      try
      {
        MakeBubbleChart();
      }
      catch (NoPlottableDataException x)
      {
        GridViews.Children[bubbleNo - 1].Visibility = Visibility.Collapsed;
        ((TextBlock)GridViews.Children[noBubbleNo - 1]).Text = x.Message;
        GridViews.Children[noBubbleNo - 1].Visibility = Visibility.Visible;
      }
      bcFiltersChanged = false;
    }
    #endregion

    #region Tab selection changed
    /// <summary>
    /// Get the new tab selected and label correctly
    /// </summary>
    private void newTC_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      // update bar
      TabControl tc = (TabControl)sender;
      // Each branch hides the other views before showing the chosen one. Order matters because the
      // table and the chart share the backdrops: switching from chart to table hides them in the
      // chart setter, and the table setter then shows them again.
      string vState = "$tab$=0";

      // set visibility 
      if (tc.SelectedItem == tc.Items[0])
      {
        DataVisibility = Visibility.Collapsed;
        MapVisibility = Visibility.Collapsed;
        TimeVisibility = Visibility.Collapsed;
        BubbleChartVisibility = Visibility.Collapsed;
        TileVisibility = Visibility.Visible;
        this.Cursor = System.Windows.Input.Cursors.Arrow;
        vState = "$tab$=0";
      }
      else if (tc.SelectedItem == tc.Items[1])
      {
        TileVisibility = Visibility.Collapsed;
        MapVisibility = Visibility.Collapsed;
        TimeVisibility = Visibility.Collapsed;
        BubbleChartVisibility = Visibility.Collapsed;
        DataVisibility = Visibility.Visible;
        this.Cursor = System.Windows.Input.Cursors.Arrow;
        vState = "$tab$=1";
      }
      else if (tc.SelectedItem == tc.Items[2])
      {
        TileVisibility = Visibility.Collapsed;
        DataVisibility = Visibility.Collapsed;
        TimeVisibility = Visibility.Collapsed;
        BubbleChartVisibility = Visibility.Collapsed;
        // The map branch leaves the cursor as it is, so a wait cursor set by geocoding stays until
        // the replies finish.
        MapVisibility = Visibility.Visible;
        vState = "$tab$=2";
      }
      else if (tc.SelectedItem == tc.Items[3])
      {
        TileVisibility = Visibility.Collapsed;
        MapVisibility = Visibility.Collapsed;
        DataVisibility = Visibility.Collapsed;
        BubbleChartVisibility = Visibility.Collapsed;
        TimeVisibility = Visibility.Visible;
        this.Cursor = System.Windows.Input.Cursors.Arrow;
        vState = "$tab$=3";
      }
      else
      {
        TileVisibility = Visibility.Collapsed;
        MapVisibility = Visibility.Collapsed;
        DataVisibility = Visibility.Collapsed;
        TimeVisibility = Visibility.Collapsed;
        BubbleChartVisibility = Visibility.Visible;
        this.Cursor = System.Windows.Input.Cursors.Arrow;
        vState = "$tab$=4";
      }
      // The chosen tab is written to the bookmark together with the rest of the view state.
      if (nonProxyUri != null)
        UpdateBookmark(nonProxyUri, base.ViewerState, vState);
    }
    #endregion

    #region Raw Data Events
    private void rawDataView_AutoGeneratingColumn(object sender, DataGridAutoGeneratingColumnEventArgs e)
    {
      // Only the Value column is user-sortable; the header text comes from the Triple property
      // names.
      string colHeader = e.Column.Header.ToString();
      if (colHeader == "Value")
      {
        e.Column.CanUserSort = true;
      }
      else
      {
        e.Column.CanUserSort = false;
      }
    }

    private void rawDataView_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
      // Sorts the bound list in place by Value and alternates direction between clicks: ascending
      // first, reversed the next time. headerClicked tells rawDataView_SelectionChanged to ignore
      // the change that follows, until a cell change clears it.
      DataGrid rawDataSet = (DataGrid)sender;
      List<Triple> tableRows = (List<Triple>)rawDataSet.ItemsSource;
      tableRows.Sort(Triple.CompareValue);
      if (reverseNextValueSort)
      {
        tableRows.Reverse();
        reverseNextValueSort = false;
      }
      else
      {
        reverseNextValueSort = true;
      }
      headerClicked = true;
    }

    private void rawDataView_CurrentCellChanged(object sender, EventArgs e)
    {
      // A cell change ends the header-click guard.
      headerClicked = false;
    }

    /// <summary>
    /// Deal with user selecting a cell in the raw data view (surprisingly not as easy as it sounds).
    /// </summary>
    private void rawDataView_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      // validate selection depending on column
      DataGrid rawDataView = (DataGrid)sender;

      // A pending header click swallows this selection change and clears the guard.
      if (headerClicked)
      {
        headerClicked = false;
        return;
      }

      if (rawDataView.SelectedItem != null)
      {
        Triple tripleClicked = (Triple)rawDataView.SelectedItem;
        // Column 0 toggles the selection: with no current item, the first in-scope item with
        // exactly that name becomes current; with one, the selection is cleared whichever row was
        // clicked.
        if (rawDataView.CurrentColumn == rawDataView.Columns[0])
        {
          if (base.CurrentItemId == null)
          {
            // set a current item
            string itemName = tripleClicked.Key;
            foreach (string itemId in base.InScopeItemIds)
            {
              PivotItem item = base.GetItem(itemId);
              if (item.Name.CompareTo(itemName) == 0)
              {
                base.CurrentItemId = itemId;
                break;
              }
            }
          }
          else if (base.CurrentItemId != null)
          {
            // de-select an item
            base.CurrentItemId = null;
          }
          rawDataView.ItemsSource = GetItems();
        }
        else if (rawDataView.CurrentColumn == rawDataView.Columns[1])
        {
          // Column 1 toggles tableFacetFilter between the clicked facet and none.
          if (tableFacetFilter == "")
          {
            tableFacetFilter = tripleClicked.Facet;
          }
          else
          {
            tableFacetFilter = "";
          }
          rawDataView.ItemsSource = GetItems();

        }
        else if (rawDataView.CurrentColumn == rawDataView.Columns[2])
        {
          if (tripleClicked.facetIsFilter)
          {
            // Add this new facet to the existing collection
            StringBuilder urlBuilder = new StringBuilder();
            // Removes any "&$tab$=N" segment and then appends the new filter with tab 1. Example:
            // "a=1&$tab$=2&b=3" keeps "a=1" and, since 3 + 9 is under 15, the tail "&b=3" from
            // position 11; the result then gains "&Facet=EQ.Value&$tab$=1". Tab numbers here have
            // one digit.
            if (base.ViewerState.Contains("&$tab$="))
            {
              int startPos = base.ViewerState.IndexOf("&$tab$=");
              urlBuilder.Append(base.ViewerState.Substring(0, startPos));
              if (startPos + 9 < base.ViewerState.Length)
              {
                urlBuilder.Append(base.ViewerState.Substring(startPos + 8));
              }
            }
            else
            {
              urlBuilder.Append(base.ViewerState);
            }
            string newFilter = "&" + Uri.EscapeDataString(tripleClicked.Facet) + "=EQ." + Uri.EscapeDataString(tripleClicked.Value) + "&$tab$=1";
            urlBuilder.Append(newFilter);

            // keep this url handy
            InitialViewerState = urlBuilder.ToString();
            // Force the Pivot Viewer to reload the collection with new facet
            base.LoadCollection(nonProxyUri, urlBuilder.ToString());

            // hide tiles view
            TileVisibility = Visibility.Collapsed;
          }
          // Only http and https links are followed, so script and other schemes never reach Navigate.
          else if (tripleClicked.objectIsUri && (tripleClicked.objNavigateUri.Scheme == Uri.UriSchemeHttp || tripleClicked.objNavigateUri.Scheme == Uri.UriSchemeHttps))
          { 
            HtmlPage.Window.Navigate(tripleClicked.objNavigateUri, "TargetFrame");
          }
        }
      }
      // Any selection change that gets this far restarts the value sort at ascending.
      reverseNextValueSort = false;
    }

    private void rawDataView_LoadingRow(object sender, DataGridRowEventArgs e)
    {
      DataGrid rawDataView = (DataGrid)sender;
      DataGridRow row = e.Row;
      // Rows are matched to the bound list by index; filter values are coloured blue, and link
      // values are underlined in blue.
      Triple rowInfo = ((List<Triple>)rawDataView.ItemsSource)[row.GetIndex()];
      if (rowInfo.facetIsFilter)
      {
        TextBlock cell = (TextBlock)rawDataView.Columns[2].GetCellContent(row);
        cell.Foreground = new SolidColorBrush(Color.FromArgb(255, 54, 163, 216));
      }
      else if (rowInfo.objectIsUri)
      {
        TextBlock cell = (TextBlock)rawDataView.Columns[2].GetCellContent(row);
        cell.TextDecorations = TextDecorations.Underline;
        cell.Foreground = new SolidColorBrush(Colors.Blue);
      }
    }

    private void rawDataView_UnloadingRow(object sender, DataGridRowEventArgs e)
    {
      // Rows are reused by the grid, so the styling set on load is reset here.
      DataGrid rawDataView = (DataGrid)sender;
      DataGridRow row = e.Row;
      TextBlock cell = (TextBlock)rawDataView.Columns[2].GetCellContent(row);
      cell.Foreground = new SolidColorBrush(Colors.Black);
      cell.TextDecorations = null;
    }
    #endregion

    #region Header resizing and pin clicks
    /// <summary>
    /// Adjust map header width when parent control laid out 
    /// </summary>
    private void dp_SizeChanged(object sender, EventArgs e)
    {
      // Keeps all four view headers as wide as the header bar they lie over.
      DockPanel dp = (DockPanel)sender;
      Grid mapHeader = (Grid)BarContent.Children[mapHeaderNo - 1];
      mapHeader.Width = dp.ActualWidth;

      // adjust raw data header width as well
      Grid dataHeader = (Grid)BarContent.Children[dataHeaderNo - 1];
      dataHeader.Width = dp.ActualWidth;

      // adjust timeline header width as well
      StackPanel timelineHeader = (StackPanel)BarContent.Children[timeHeaderNo - 1];
      timelineHeader.Width = dp.ActualWidth;

      // adjust bubble chart header width as well
      StackPanel bubbleHeader = (StackPanel)BarContent.Children[bubbleHeaderNo - 1];
      bubbleHeader.Width = dp.ActualWidth;
    }

    // pin event clicked on
    private void pin_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
      Map map = (Map)GridViews.Children[mapNo - 1];

      // With no selection, the pin's first item is selected and the map zooms in one level.
      // Clicking a pin that holds the selection clears it and zooms out one level. Any other pin
      // selects its first item at the current zoom.
      AlratixPushPin item = (AlratixPushPin)sender;
      if (base.CurrentItemId == null)
      {
        base.CurrentItemId = item.pinItems[0];
        map.ZoomLevel = map.TargetZoomLevel + 1;
        return;
      }
      else
      {
        if (item.pinItems.Contains(base.CurrentItemId))
        {
          base.CurrentItemId = null;
          map.ZoomLevel = map.TargetZoomLevel - 1;
          return;
        }
        else
        {
          base.CurrentItemId = item.pinItems[0];
          return;
        }
      }        
    }
    #endregion

    #region Map view and key events
    /// <summary>
    /// Write the new map view to the bookmark
    /// </summary>
    public void map_ViewChangeEnd(object sender, Microsoft.Maps.MapControl.MapEventArgs e)
    {
      string vState;
      TabControl newViewerSwitch = (TabControl)BarContent.Children[newTCNo - 1];
      // Index 2 or 1 is written as such; any other open tab is written as tab 0.
      if (newViewerSwitch.SelectedIndex == 2)
        vState = "$tab$=2";
      else if (newViewerSwitch.SelectedIndex == 1)
        vState = "$tab$=1";
      else
        vState = "$tab$=0";

      if (nonProxyUri != null)
        UpdateBookmark(nonProxyUri, base.ViewerState, vState);
    }

    public void keyText_MouseEnter(object sender, MouseEventArgs e)
    {
      keyPopup.IsOpen = true;
      // Opens the legend at the pointer position, measured relative to the popup.
      System.Windows.Point pos = e.GetPosition(keyPopup);
      keyPopup.VerticalOffset = pos.Y;
      keyPopup.HorizontalOffset = pos.X;
    }

    public void keyText_MouseLeave(object sender, MouseEventArgs e)
    {
      keyPopup.IsOpen = false;
    }

    /// <summary>
    /// Keep the map key inside the viewer
    /// </summary>
    public void keyPopup_LayoutUpdated(object sender, EventArgs e)
    {
      ListBox keyItems = keyPopup.Child as ListBox;
      // Pulls the legend left when its right edge would pass the viewer's width. Example: viewer
      // 800, legend 150, offset 700: 150 is more than 100, so the offset becomes 650.
      if (keyItems.ActualWidth > 0 && keyItems.ActualWidth > base.ActualWidth - keyPopup.HorizontalOffset)
        keyPopup.HorizontalOffset = base.ActualWidth - keyItems.ActualWidth;
    }
    #endregion

    #region Pin group colours
    internal void RefreshPinGroupColourList()
    {
      // Colours are recounted for the new in-scope items under the existing groupKey; the group
      // facet itself is found only by InitPinGroupColourList.
      typeColorsList.Clear();
      MakePinGroupColourList();
    }

    /// <summary>
    /// Find the facet used to group pins and make the colour list for its values
    /// </summary>
    internal void InitPinGroupColourList()
    {
      if (bingMaps)
      {
        // Only with the Bing map. The first facet whose uppercase name contains MAPPINGROUP or
        // USEMARKER, on the first in-scope item that has one, becomes groupKey; if none is found,
        // groupKey keeps its previous value.
        bool found = false;
        foreach (string itemId in base.InScopeItemIds)
        {
          PivotItem item = base.GetItem(itemId);
          foreach (string facName in item.Facets.Keys)
          {
            if (facName.ToUpper().Contains("MAPPINGROUP") || facName.ToUpper().Contains("USEMARKER"))
            {
              found = true;
              groupKey = facName;
              break;
            }
          }
          if (found)
            break;
        }
        MakePinGroupColourList();
      }
    }

    /// <summary>
    /// Give each group a colour, most common groups first
    /// </summary>
    internal void MakePinGroupColourList()
    {
      // Counts each group value over the in-scope items; an item with two values counts once for
      // each.
      Dictionary<string, int> groupCounts = new Dictionary<string, int>();
      foreach (string itemId in base.InScopeItemIds)
      {
        PivotItem item = base.GetItem(itemId);
        IList<string> groups;
        if (item.Facets.TryGetValue(groupKey, out groups))
        {
          foreach (string group in groups)
          {
            if (groupCounts.ContainsKey(group))
              groupCounts[group]++;
            else
              groupCounts.Add(group, 1);
          }
        }
      }

      int colourNo = 0;
      // Most common first, so the commonest group gets colorList[0] (black) and the next blue;
      // OrderByDescending keeps tied groups in the dictionary's enumeration order. Groups beyond
      // the palette's length get no colour and are drawn red.
      foreach (KeyValuePair<string, int> group in groupCounts.OrderByDescending(key => key.Value))
      {
        typeColorsList.Add(group.Key, colorList[colourNo]);
        colourNo++;
        if (colourNo >= colorList.Count())
          break;
      }
    }
    #endregion

    #region Timeline events
    public void timelineView_TimelineReady(object sender, EventArgs e)
    {
      // Marks the timeline ready; when a show was waiting, the control's events are cleared and
      // reloaded from timeEvents and the timeline view is made visible.
      timelineIsReady = true;
      if (timelineWaiting)
      {
        TimelineUserControl timelineControl = (TimelineUserControl)sender;
        GridViews.Children[timeNo - 1].Visibility = Visibility.Visible;
        GridViews.Children[noTimeNo - 1].Visibility = Visibility.Collapsed;
        GridViews.Children[timeNotReadyNo - 1].Visibility = Visibility.Collapsed;
        timelineControl.timelineView.ClearEvents();
        timelineControl.timelineView.ResetEvents(timeEvents);
        timelineWaiting = false;
      }
    }

    /// <summary>
    /// Select or deselect the item of the event clicked in the timeline
    /// </summary>
    public void timeline_SelectionChanged(object sender, EventArgs e)
    {
      TimelineTray timeline = (TimelineTray)sender;
      // The first call after MakeTimeLine sets resetingEvents only clears that flag; calls while
      // makingTimeline is set do nothing.
      if (!resetingEvents)
      {
        if (!makingTimeline)
        {
          if (base.CurrentItemId == null)
          {
            // With no current item, the first selected event's item becomes current and the tray
            // moves to its date; settingIdInTimeline stops the resulting TimelineSelectionChanged
            // from changing the events again.
            string selectedId = timeline.SelectedTimelineEvents.First().Id;
            foreach (TimelineEvent timeEvent in timeEvents)
            {
              if (timeEvent.Id == selectedId)
              {
                settingIdInTimeline = true;
                base.CurrentItemId = timeEvent.Id;
                timeline.CurrentDateTime = timeEvent.StartDate;
              }
            }
          }
          else
          {
            // With a current item, the first selected event of a different item becomes the new
            // selection; if every selected event belongs to the current item, the click deselects
            // it. currentIndex records the current item's event when it is met before any other,
            // and that entry is removed from the selection when its index is above 0.
            bool deselect = true;
            string newId = "";
            int currentIndex = -1;
            foreach (TimelineEvent timeEvent in timeline.SelectedTimelineEvents)
            {
              if (timeEvent.Id != base.CurrentItemId)
              {
                newId = timeEvent.Id;
                deselect = false;
                break;
              }
              currentIndex = timeline.SelectedTimelineEvents.IndexOf(timeEvent);
            }

            if (currentIndex > 0)
              timeline.SelectedTimelineEvents.RemoveAt(currentIndex);

            foreach (TimelineEvent timeEvent in timeEvents)
            {
              timeEvent.Selected = false;
            }

            if (deselect)
            {
              base.CurrentItemId = null;
            }
            else
            {
              foreach (TimelineEvent timeEvent in timeEvents)
              {
                if (timeEvent.Id == newId)
                {
                  timeEvent.Selected = true;
                  base.CurrentItemId = timeEvent.Id;
                  settingIdInTimeline = true;
                  timeline.CurrentDateTime = timeEvent.StartDate;
                  break;
                }
              }
            }
          }

          if (nonProxyUri != null)
            UpdateBookmark(nonProxyUri, base.ViewerState, "$tab$=3");
        }
      }
      else
      {
        resetingEvents = false;
      }
    }

    public void timeline_CurrentDateChanged(object sender, EventArgs e)
    {
      TimelineTray timeline = (TimelineTray)sender;
      // Keeps the tray's position for bookmarks and for the next rebuild.
      timelineTime = timeline.CurrentDateTime;
      if (nonProxyUri != null)
        UpdateBookmark(nonProxyUri, base.ViewerState, "$tab$=3");
    }

    public void toolBox_ZoomingIn(object sender, RoutedEventArgs e)
    {
      // The count holds net steps: two zooms in and one out give 1, which bookmarks and rebuilds
      // replay.
      timelineZoom++;
      if (nonProxyUri != null)
        UpdateBookmark(nonProxyUri, base.ViewerState, "$tab$=3");
    }

    public void toolBox_ZoomingOut(object sender, RoutedEventArgs e)
    {
      timelineZoom--;
      if (nonProxyUri != null)
        UpdateBookmark(nonProxyUri, base.ViewerState, "$tab$=3");
    }

    public void bandChoice_SelectionChanged(object sender, EventArgs e)
    {
      ComboBox bandChoice = (ComboBox)sender;
      // Rebuilds only when the box names a facet other than the one shown; when MakeTimeLine sets
      // the box itself, the value equals timelineFacet and no rebuild follows.
      if ((string)bandChoice.SelectedValue != timelineFacet)
        MakeTimeLine("", (string)bandChoice.SelectedValue);

      if (nonProxyUri != null)
        UpdateBookmark(nonProxyUri, base.ViewerState, "$tab$=3");
    }

    public void scaleChoice_SelectionChanged(object sender, EventArgs e)
    {
      ComboBox scaleChoice = (ComboBox)sender;
      Grid timelineGrid = (Grid)GridViews.Children[timeNo - 1];
      // While the "no events" message shows there is no tray to rescale.
      TimelineTray timeline = (TimelineTray)timelineGrid.Children.ElementAtOrDefault(timelineTrayNo - 1);
      if (timeline == null)
        return;
      TimelineBand band = (TimelineBand)timeline.Children[timelineBandNo - 1];

      // timelineScale is stored first, and a scale different from the band's rebuilds the tray
      // with it. When MakeTimeLine sets this box, the new band already has that scale, so no
      // second rebuild follows.
      timelineScale = (string)scaleChoice.SelectedValue;
      if ((string)scaleChoice.SelectedValue != band.ItemSourceType)
        MakeTimeLine((string)scaleChoice.SelectedValue, "");

      if (nonProxyUri != null)
        UpdateBookmark(nonProxyUri, base.ViewerState, "$tab$=3");
    }

    /// <summary>
    /// Reapply the current zoom once the timeline is ready
    /// </summary>
    public void timeline_TimelineReady(object sender, EventArgs e)
    {
      TimelineTray timeline = (TimelineTray)sender;
      // Replays the net zoom count on the tray that became ready; for example -2 zooms out twice.
      if (timelineZoom < 0)
      {
        for (int i = 0; i > timelineZoom; i--)
          timeline.Zoom(false);
      }
      else if (timelineZoom > 0)
      {
        for (int i = 0; i < timelineZoom; i++)
          timeline.Zoom(true);
      }
    }
    #endregion

    #region Bubble chart events
    public void bs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      BubbleSeries series = (BubbleSeries)sender;
      ChartData data = (ChartData)series.SelectedItem;
      // A null selection, as when BubbleChartSelectionChanged clears it, changes nothing.
      if (data == null)
        return;
      bcSelectionChanging = true;
      base.CurrentItemId = data.ItemId;
      if (nonProxyUri != null)
        UpdateBookmark(nonProxyUri, base.ViewerState, "$tab$=4");
    }

    public void bs_MouseLeftButtonUp(object sender, MouseEventArgs e)
    {
      // A mouse-up with no selection change just before it clears the current item; after a
      // selection it only resets the guard.
      if (!bcSelectionChanging)
        base.CurrentItemId = null;
      else
        bcSelectionChanging = false;

      if (nonProxyUri != null)
        UpdateBookmark(nonProxyUri, base.ViewerState, "$tab$=4");
    }

    public void facetXChoice_SelectionChanged(object sender, EventArgs e)
    {
      ComboBox facetXChoice = (ComboBox)sender;
      System.Windows.Controls.DataVisualization.Charting.Chart bubbleChart = (System.Windows.Controls.DataVisualization.Charting.Chart)GridViews.Children[bubbleNo - 1];
      // Ignored while MakeBubbleChart sets the boxes or when the value is unchanged; otherwise the
      // series is cleared and rebuilt with the new X facet.
      if ((string)facetXChoice.SelectedItem != facetInd && !makingChart)
      {
        bubbleChart.Series.Clear();
        facetInd = (string)facetXChoice.SelectedItem;
        MakeBubbleChart();
        if (nonProxyUri != null)
          UpdateBookmark(nonProxyUri, base.ViewerState, "$tab$=4");
      }
    }

    public void facetYChoice_SelectionChanged(object sender, EventArgs e)
    {
      ComboBox facetYChoice = (ComboBox)sender;
      System.Windows.Controls.DataVisualization.Charting.Chart bubbleChart = (System.Windows.Controls.DataVisualization.Charting.Chart)GridViews.Children[bubbleNo - 1];
      // Same rule as the X axis: a new Y facet clears and rebuilds the series, except during
      // setup.
      if ((string)facetYChoice.SelectedItem != facetDep && !makingChart)
      {
        bubbleChart.Series.Clear();
        facetDep = (string)facetYChoice.SelectedItem;
        MakeBubbleChart();
        if (nonProxyUri != null)
          UpdateBookmark(nonProxyUri, base.ViewerState, "$tab$=4");
      }
    }

    public void facetSizeChoice_SelectionChanged(object sender, EventArgs e)
    {
      ComboBox facetSizeChoice = (ComboBox)sender;
      System.Windows.Controls.DataVisualization.Charting.Chart bubbleChart = (System.Windows.Controls.DataVisualization.Charting.Chart)GridViews.Children[bubbleNo - 1];
      // Same rule for the size facet; the rebuilt series also takes the new facet as its name and
      // title.
      if ((string)facetSizeChoice.SelectedItem != facetSize && !makingChart)
      {
        bubbleChart.Series.Clear();
        facetSize = (string)facetSizeChoice.SelectedItem;
        MakeBubbleChart();
        if (nonProxyUri != null)
          UpdateBookmark(nonProxyUri, base.ViewerState, "$tab$=4");
      }
    }

    /// <summary>
    /// Select the current item once the series is loaded
    /// </summary>
    public void bs_Loaded(object sender, EventArgs e)
    {
      BubbleSeries series = (BubbleSeries)sender;
      // Selects the current item's point once the new series has loaded; items without a point
      // leave it unselected.
      if (base.CurrentItemId != null)
      {
        foreach (ChartData data in chartDataList)
        {
          if (data.ItemId == base.CurrentItemId)
          {
            series.SelectedItem = data;
            break;
          }
        }
      }
    }
    #endregion

    #region Sub class - ToString format for raw data table
    /// <summary>
    /// One table row: item name, facet and a single value. The constructor decides whether the
    /// value is a link, and the row handlers read facetIsFilter, objectIsUri and objNavigateUri.
    /// </summary>
    public class Triple
    {
      public System.Uri objNavigateUri;
      public bool facetIsFilter;
      public bool objectIsUri;

      public string Key { get; set; }
      public string Facet { get; set; }
      public string Value { get; set; }

      public Triple(string subject, string predicate, string obj, bool isLink, bool isFilter)
      {
        Key = subject;
        Facet = predicate;
        facetIsFilter = isFilter;
        // Filter facet values stay plain text, so a click on them adds a filter rather than
        // following a link.
        if (!isFilter)
        {
          if (isLink)
          {
            objectIsUri = true;
            // "U||T" values show T and link to U; when U is not a valid absolute URI the Uri
            // constructor throws, and the whole raw text is shown without a link.
            Value = obj.Substring(obj.IndexOf("||") + 2);

            try
            {
              objNavigateUri = new System.Uri(obj.Substring(0, obj.IndexOf("||")));
            }
            catch
            {
              objectIsUri = false;
              this.Value = obj;
            }
          }
          else
          {
            if (obj.StartsWith("http://", StringComparison.Ordinal) || obj.StartsWith("https://", StringComparison.Ordinal))
            {
              Value = obj;
              objectIsUri = true;
              try
              {
                objNavigateUri = new Uri(obj);
              }
              catch
              {
                objectIsUri = false;
              }
            }
            else
            {
              objectIsUri = false;
              Value = obj;
            }
          }
        }
        else
        {
          objectIsUri = false;
          Value = obj;
        }
      }

      // comparer that allows for sorting on item values
      public static int CompareItem(Triple x, Triple y)
      {
        return String.Compare(x.Key, y.Key);
      }

      // comparer that allows for sorting on facet values
      public static int CompareFacet(Triple x, Triple y)
      {
        return String.Compare(x.Facet, y.Facet);
      }

      // comparer that allows for sorting on facet values
      public static int CompareValue(Triple x, Triple y)
      {
        // Used by the table's value sort; String.Compare is culture-sensitive and orders null
        // before any string.
        return String.Compare(x.Value, y.Value);
      }
    }
    #endregion

    #region Utilities
    public CollectionViewerView GetCVV()
    {
      // Same template path as the first step of OnApplyTemplate.
      return (CollectionViewerView)((Grid)GetTemplateChild("PART_Container")).Children[0];
    }

    /// <summary>
    /// Gets the current configuration of facets in the Pivotviewer import scheme
    /// </summary>
    /// <returns></returns>
    private ItemCollection GetFacetsCollection()
    {
      // Get the Pivotviewer's filter pane
      CollectionViewerView collectionView = (CollectionViewerView)((Grid)GetTemplateChild("PART_Container")).Children[0];
      // Returns the accordion's items; each caller casts them to FacetCategory.
      Grid container = collectionView.Content as Grid;
      Grid contents = container.Children[1] as Grid;
      Grid sideBar = contents.Children[2] as Grid;
      FilterPaneView filterView = (FilterPaneView)sideBar.Children[0];
      Grid sideBarGrid = filterView.Content as Grid;
      ScrollViewer sideBarScroll = (ScrollViewer)sideBarGrid.Children[4];
      StackPanel filterStack = sideBarScroll.Content as StackPanel;
      Accordion filters = (Accordion)filterStack.Children[0];

      return filters.Items;
    }
    #endregion

    #region Sub class - data for bubble chart
    /// <summary>
    /// One bubble: X, Y and size from the first value of each chosen facet, with ItemId linking the
    /// point back to the PivotViewer selection.
    /// </summary>
    public class ChartData
    {
      // name of the item (so can set as selected if other entries selected)
      private string name;
      private string sizeFacet;

      public double ValueY { get; set; }
      public double ValueX { get; set; }
      public double Size { get; set; }
      public string ItemId { get; set; }

      // binds item so can click on point and switch to detail view
      public ChartData(PivotItem item, string facetX, string facetY, string facetSize)
      {
        this.name = item.Name;
        this.sizeFacet = facetSize;
        ItemId = item.Id;

        IList<string> valX;
        IList<string> valY;
        IList<string> valS;

        // A missing facet gives 0; a present value is parsed with double.Parse in the current
        // culture and throws when it is not numeric.
        if (item.Facets.TryGetValue(facetX, out valX))
        {
          ValueX = double.Parse(valX[0]);
        }
        else
        {
          ValueX = 0;
        }

        if (item.Facets.TryGetValue(facetY, out valY))
        {
          ValueY = double.Parse(valY[0]);
        }
        else
        {
          ValueY = 0;
        }

        if (item.Facets.TryGetValue(facetSize, out valS))
        {
          Size = double.Parse(valS[0]);
        }
        else
        {
          Size = 0;
        }
      }

      /// <summary>
      /// Formats as "name: sizeFacet = size", for example "A: Price = 3".
      /// </summary>
      public string ToString()
      {
        return this.name + ": " + this.sizeFacet + " = " + this.Size;
      }
    }
    #endregion

    #region Exceptions
    /// <summary>
    /// Its default message is the text the map views show when nothing can be located.
    /// </summary>
    public class NoLocationException : System.Exception
    {
      public NoLocationException()
        : base("The current data selection does not contain any location information that can be shown on a map")
      {
      }
      public NoLocationException(string message)
        : base(message)
      {
      }
      public NoLocationException(string message, Exception inner)
        : base(message, inner)
      {
      }
    }

    /// <summary>
    /// Thrown by GetGoogleMap when the encoded URL is longer than 2048 characters.
    /// </summary>
    public class TooManyPointsException : System.Exception
    {
      public TooManyPointsException()
        : base("The current data selection has too many points to display on a static map")
      {
      }
      public TooManyPointsException(string message)
        : base(message)
      {
      }
      public TooManyPointsException(string message, Exception inner)
        : base(message, inner)
      {
      }
    }

    /// <summary>
    /// Signals that no facet holds dates; the visibility setters show their own fixed text rather
    /// than this message.
    /// </summary>
    public class NoTimeEventsException : System.Exception
    {
      public NoTimeEventsException()
      {
      }
      public NoTimeEventsException(string message)
        : base(message)
      {
      }
      public NoTimeEventsException(string message, Exception inner)
        : base(message, inner)
      {
      }
    }

    /// <summary>
    /// Its message is shown in place of the bubble chart.
    /// </summary>
    public class NoPlottableDataException : System.Exception
    {
      public NoPlottableDataException()
        : base("The current data selection does not contain any data that can be plotted on a graph")
      {
      }
      public NoPlottableDataException(string message)
        : base(message)
      {
      }
      public NoPlottableDataException(string message, Exception inner)
        : base(message, inner)
      {
      }
    }
    #endregion
  }
}
