/*
 * A map pushpin that can stand for several items at once, keeping their strings in pinItems along
 * with one colour. The constructor starts the list with a single item, and AddItem appends more.
 * Both set pinCol, so the pin shows the colour passed with the most recent item.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Microsoft.Pivot.Controls;
using Microsoft.Pivot.Collections;
using Microsoft.Pivot.Core.ViewModel.Filtering;
using Microsoft.Pivot.Collections.Metadata;
using Microsoft.Pivot.Controls.Metadata;
using Microsoft.Pivot.Charting;
using Microsoft.Pivot.VisualElements;
using Microsoft.Pivot.VisualProperties;
using Microsoft.Pivot;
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
using Microsoft.Internal.KeyValuePairStore;
using Microsoft.Pivot.Core.Contracts;
using System.IO.IsolatedStorage;
using System.Net.Browser;

namespace PivotViewer
{
    public class AlratixPushPin : Pushpin
    {
        /// <summary>
        /// Items are kept in the order they are added. Nothing checks for duplicates, so the same
        /// string added twice appears twice.
        /// </summary>
        public List<String> pinItems = new List<String>();
        public Color pinCol { get; set; }

        public AlratixPushPin(string item, Color col)
        {
            pinItems.Add(item);
            pinCol = col;            
        }

        /// <summary>
        /// Each call overwrites pinCol, so the last colour passed wins for the whole pin.
        /// </summary>
        public void AddItem(string item, Color col)
        {
            pinItems.Add(item);
            pinCol = col;            
        }
    }
}
