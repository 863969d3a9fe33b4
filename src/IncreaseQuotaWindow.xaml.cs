/*
 * Confirms a quota increase for isolated storage. When the user presses OK, it asks for the new
 * size and, if that is granted, writes the whole in-memory location cache to the persistent cache
 * again.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

using Microsoft.Maps.MapControl;
using System.IO.IsolatedStorage;
using System.Windows.Controls.Primitives;

namespace PivotViewer
{
    public partial class IncreaseQuotaWindow : ChildWindow
    {
        private long newQuotaSize;
        Dictionary<String, Location> lCache;
        PersistentCache pCache;

        public IncreaseQuotaWindow(Dictionary<String, Location> localCache, PersistentCache persistCache, long newSize)
        {   
            newQuotaSize = newSize;
            lCache = localCache;
            pCache = persistCache;
            InitializeComponent();
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                // Silverlight only allows IncreaseQuotaTo from a user-initiated event, which is
                // why it runs in the click handler. It returns false when the user declines, and
                // then nothing is written, but the dialog still closes with true.
                if (store.IncreaseQuotaTo(newQuotaSize))
                {
                    pCache.Write(lCache);
                }
            }
            DialogResult = true;
        }
    }
}
