/*
 * Hosts the PivotViewer control. The constructor reads the collection, proxy, bookmark and map key
 * values from the host's init parameters and opens the collection, going through the proxy when
 * one is given. Viewer events drive the rest: link clicks open another collection or navigate the
 * browser, and load failures either retry once with a plain download or show an
 * ErrorMessageWindow. Property changes keep the bookmark and the data grid current. collectionURL
 * and bookmarkFragment are shared state that the retry and the bookmark updates read, and opening
 * a linked collection replaces both.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using Microsoft.Pivot.Controls;
using Microsoft.Pivot.Collections;
using System.Collections;
using System.ComponentModel;
using Microsoft.Pivot.Core.ViewModel.Filtering;
using Microsoft.Pivot.Collections.Metadata;
using Microsoft.Pivot.Controls.Metadata;
using Microsoft.Pivot.Charting;
using Microsoft.Pivot.VisualElements;
using Microsoft.Pivot.VisualProperties;
using Microsoft.Pivot;
using System.Diagnostics;
using System.Windows.Browser;
using System.Windows.Controls.DataVisualization.Charting;
using System.Windows.Pivot;
using Microsoft.Internal;
using Microsoft.Pivot.Internal.ViewModel;
using Microsoft.Maps.MapControl;
using Microsoft.Internal.Controls;
using Microsoft.Internal.VisualElement;

using Microsoft.Internal.Converters;
using Microsoft.Pivot.Internal.Converters;
using TimelineLibrary;
using Microsoft.Internal.Views;
using Microsoft.Pivot.Internal.Media;
using Microsoft.Pivot.Internal.Views;
using Microsoft.Pivot.Internal.Controls;
using Microsoft.Pivot.Internal.VisualElement;
using System.Net.Browser;
using System.Security;

namespace PivotViewer
{
    public partial class MainPage : UserControl
    {
        private string collectionURL = string.Empty;
        private string bookmarkFragment = string.Empty;
        private string mapKey = string.Empty;
        private string proxyURL = string.Empty;

        public MainPage(IDictionary<string,string> initParams)
        {
            InitializeComponent();

            // Routing http and https through the client HTTP stack lets a failed request report
            // its real status code, which the 500 check in the load-failure handler depends on.
            WebRequest.RegisterPrefix("http://", System.Net.Browser.WebRequestCreator.ClientHttp);
            WebRequest.RegisterPrefix("https://", System.Net.Browser.WebRequestCreator.ClientHttp);
           
            #region read collection url, proxy url, bookmark and map key from the init params

            // Keys are matched exactly and case-sensitively. Unknown keys are ignored, and a
            // missing key leaves its field empty.
            foreach (string key in initParams.Keys)
            {
                if (key == "collectionUrl")
                    collectionURL = initParams[key].ToString();

                if (key == "proxyUrl")
                    proxyURL = initParams[key].ToString();

                if (key == "bookmark")
                    bookmarkFragment = initParams[key].ToString();

                if (key == "bingmapkey")
                    mapKey = initParams[key].ToString();
            }
            // The viewer receives the collection URL from the parameters even when loading goes
            // through the proxy.
            myPivotViewer.mapKey = mapKey;
            myPivotViewer.nonProxyUri = collectionURL;

            #endregion
            
            try
            {
                // The proxy takes precedence when it is given. collectionURL still holds the
                // direct address, which bookmarks and the retry download use.
                if (proxyURL != string.Empty)
                   OpenTheViewer(proxyURL,bookmarkFragment); 
                else
                    OpenTheViewer(collectionURL, bookmarkFragment); 
               
            }
            catch (Exception exc)
            {
                MessageBox.Show("Could not open collection.  " + exc.Message);
            }
        }

        /// <summary>
        /// Splits a full link into its request URL and fragment. For example, a link ending in
        /// a.cxml#abc gives a URL ending in a.cxml and the fragment "abc", without the '#'. The Uri
        /// constructor needs an absolute link.
        /// </summary>
        private void OpenTheViewer(string _collectionBookmark)
        {
            Uri uri = new Uri(_collectionBookmark);        
            string fragment = uri.GetComponents(UriComponents.Fragment, UriFormat.UriEscaped);
            string url = uri.GetComponents(UriComponents.HttpRequestUrl, UriFormat.UriEscaped);
            // The opened collection becomes the one that bookmarks and the retry download use.
            collectionURL = myPivotViewer.nonProxyUri = url;
            bookmarkFragment = fragment;
            OpenTheViewer(url, fragment);
        }

        private void OpenTheViewer(string _collectionURL, string _bookmarkFragment)
        {
            
            try
            {
                myPivotViewer.InitialViewerState = _bookmarkFragment; //set the bookmark first before opening the control
                myPivotViewer.LoadCollection(_collectionURL, _bookmarkFragment);    
                myPivotViewer.Visibility = Visibility.Visible;
            }
            catch (Exception exc)
            {
                MessageBox.Show("Error opening PivotViewer...  " + exc.Message);
            }

        }

        private void myPivotViewer_LinkClicked(object sender, LinkEventArgs e)
        {   
            String url = e.Link.ToString();

            // The checks use case-sensitive substring matching, in order. A link containing
            // ".cxml" anywhere opens in the viewer even if it also contains "pivot.vsp".
            if (url.Contains(".cxml")) //link to another collection
            {
                OpenTheViewer(url);
            }
            else if (url.Contains("pivot.vsp"))
            {
                // pivot.vsp links replace the current page, while the external links below go to
                // the frame named TargetFrame.
                Uri target = new Uri(url, UriKind.RelativeOrAbsolute);
                if (IsNavigableUri(target))
                    HtmlPage.Window.Navigate(target, "_self");
            }
            else //external link
            {
                Uri target = new Uri(url, UriKind.RelativeOrAbsolute);
                if (IsNavigableUri(target))
                    HtmlPage.Window.Navigate(target, "TargetFrame");
            }
        }

        /// <summary>
        /// Relative URIs pass. Absolute ones pass only with an http or https scheme, compared
        /// case-insensitively, so a link with any other scheme, such as file, is not navigated to.
        /// </summary>
        private static bool IsNavigableUri(Uri uri)
        {
            if (!uri.IsAbsoluteUri)
                return true;
            return string.Equals(uri.Scheme, "http", StringComparison.OrdinalIgnoreCase)
                || string.Equals(uri.Scheme, "https", StringComparison.OrdinalIgnoreCase);
        }

        private void myPivotViewer_ItemDoubleClicked(object sender, ItemEventArgs e)
        {
            PivotItem currentPivotItem = myPivotViewer.GetItem(e.ItemId);
            // A null, empty or whitespace Href shows a message instead of navigating.
            if (!string.IsNullOrWhiteSpace(currentPivotItem.Href))
            {
                // The item becomes current before the browser navigates, which through
                // PropertyChanged also updates the bookmark.
                myPivotViewer.CurrentItemId = e.ItemId;
                Uri target = new Uri(currentPivotItem.Href, UriKind.RelativeOrAbsolute);
                if (IsNavigableUri(target))
                    HtmlPage.Window.Navigate(target, "TargetFrame");
            }
            else
            {
                MessageBox.Show("No Web Page...");
            }
        }

        private void myPivotViewer_ItemActionExecuted(object sender, ItemActionEventArgs e)
        {
            PivotItem currentPivotItem = myPivotViewer.GetItem(e.ItemId);
        }
    
        /// <summary>
        /// For example, "x.cxml#abc" gives "x.cxml". A string without '#' is returned unchanged.
        /// </summary>
        private string getCollectionUrlOnly(string _collectionBookmark)
        {
            if (_collectionBookmark.Contains("#"))
                return _collectionBookmark.Substring(0, _collectionBookmark.IndexOf('#')); //grab everything to the left of the bookmark (bookmark means everything after the '#')
            else
                return _collectionBookmark;
        }

        /// <summary>
        /// Allows the plain download retry only once, so a repeated 500 error falls through to the
        /// error dialog.
        /// </summary>
        private bool triedSettingCredentials = false;

        /// <summary>
        /// if you specify a non-existent collection or one that you don't have access to,
        /// then the viewer will let you know.
        /// </summary>       
        private void myPivotViewer_CollectionLoadingFailed(object sender, CollectionErrorEventArgs args)
        {
            // Only XmlParseFailure is labelled as a parse error; every other error code is
            // reported as a download error.
            string errorType = args.ErrorCode == CollectionError.XmlParseFailure ? "Error parsing the collection:" : "Error downloading the collection:";
            string collUrl = myPivotViewer.CollectionUri.ToString();
            string message = args.Exception.Message;
            string exception = args.Exception.StackTrace;

            // An empty exception message is replaced, with a specific explanation when the
            // exception is a SecurityException.
            if (message == string.Empty)
            {
                if (args.Exception is SecurityException)
                {
                    message = "There was a SecurityException.  This typically occurs when the the server hosting the collection has not allowed access using the clientaccesspolicy.xml or when the permissions on the collection or deepzoom collection do not allow read access.";
                }
                else
                {
                    message = "There are no message for this error";
                }
            }
            
            if (args.Exception is WebException) //the webexception has a response we can get more details from (when permissions are denied we want to know why on the UI)
            {
                // Response can be null when no response arrived, which is why both branches below
                // check myResp first.
                HttpWebResponse myResp = (HttpWebResponse)((WebException)args.Exception).Response;

                // On the first 500 error, the direct collectionURL (not the proxy) is downloaded
                // with WebClient. Returning here skips the dialog, and
                // client_DownloadStringCompleted either reopens the viewer or reports the error.
                if (myResp != null && myResp.StatusCode == HttpStatusCode.InternalServerError && !triedSettingCredentials)
                {
                    triedSettingCredentials = true;                    
                    WebClient webClient = new WebClient();
                    webClient.DownloadStringCompleted += new DownloadStringCompletedEventHandler(client_DownloadStringCompleted);
                    webClient.DownloadStringAsync(new Uri(collectionURL));
                    return;
                }
                else if (myResp != null && ((WebException)args.Exception).Response.SupportsHeaders)
                {
                    // For example, a denied request gives "HTTP Response Status Code: 403"
                    // followed by the description and the original message.
                    message = "HTTP Response Status Code: " + (int)myResp.StatusCode //200, 404, etc..
                        + "\r\nHTTP Response Status Description: " + myResp.StatusDescription
                        + " \r\nMessage: " + message;
                }
            }
            ErrorMessageWindow win = new ErrorMessageWindow(errorType, message, collUrl, exception);
            win.SetHeight(300);
            win.Show(); 
        }

        private void client_DownloadStringCompleted(object sender, DownloadStringCompletedEventArgs e)
        {
            // A successful download's text is not used; it only shows the URL is reachable, and
            // then the viewer reopens from collectionURL with the stored bookmark.
            if (e.Error == null)
            {                
                OpenTheViewer(collectionURL, bookmarkFragment);
                return;
            }
            MessageBox.Show(e.Error.Message);
            ErrorMessageWindow win = new ErrorMessageWindow("Error", e.Error.Message, collectionURL, e.ToString());
            win.SetHeight(300);
            win.Show();
            return;
        }

        private void myPivotViewer_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // A change of CurrentItemId triggers both CurrentItemChanged and the bookmark update
            // below.
            if (e.PropertyName == "CurrentItemId")
                myPivotViewer.CurrentItemChanged();
            if (e.PropertyName == "InScopeItemIds")
                myPivotViewer.DataGridSourceUpdate();
            if (e.PropertyName == "CurrentItemId" || e.PropertyName == "AppliedFilters" || e.PropertyName == "ViewerState")
            {
                string tabLoc;

                // The data view is checked first, so it gives tab 1 even if the map is also
                // visible. The map gives 2, and any other view gives 0.
                if (myPivotViewer.DataVisibility == Visibility.Visible)
                    tabLoc = "$tab$=1";
                else if (myPivotViewer.MapVisibility == Visibility.Visible)
                    tabLoc = "$tab$=2";
                else
                    tabLoc = "$tab$=0";

                // The bookmark is built from collectionURL, never the proxy URL.
                myPivotViewer.UpdateBookmark(collectionURL, myPivotViewer.ViewerState, tabLoc);                   
            }
        }

        private void myPivotViewer_CollectionLoadingCompleted(object sender, EventArgs e)
        {
            // The control bar is found by fixed child positions: the third child of the content
            // grid, then the second child of its grid, then that grid's first child. If a cast
            // does not match, it yields null and the next line throws.
            Grid cvvContent = myPivotViewer.GetCVV().Content as Grid;
            ControlBarView controlBar = cvvContent.Children[2] as ControlBarView;
            Grid barContent = controlBar.Content as Grid;
            Grid secondary = barContent.Children[1] as Grid;

            secondary.Children[0].Visibility = Visibility.Visible;

            myPivotViewer.InitPinGroupColourList();

            // The bookmark is checked only once the collection has finished loading, after the pin
            // group colours are set up.
            myPivotViewer.CheckBookmark();
        }      

    }

}
