/*
 * Keeps name-to-Location pairs in the application's isolated storage settings so they survive
 * between sessions. Write merges a whole dictionary and, if saving runs out of space, opens
 * IncreaseQuotaWindow, which retries Write once the quota is raised. Add stores and saves one pair
 * and reports failure through its return value. GetLocation reads a pair back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO.IsolatedStorage;
using Microsoft.Maps.MapControl;
using System.Windows.Browser;
using System.Windows;
using System.Windows.Controls;


namespace PivotViewer
{
    public class PersistentCache
    {
        IsolatedStorageSettings storeSettings;

        public PersistentCache()
        {
            // The application-wide settings store is used, so Clear also removes any setting
            // stored there by other code.
            storeSettings = IsolatedStorageSettings.ApplicationSettings;
        }

        public void Clear()
        {
            storeSettings.Clear();
        }

        public void Write(Dictionary<String, Location> localCache)
        {
            foreach (KeyValuePair<String, Location> entry in localCache)
            {
                // The indexer overwrites an existing key, so duplicate names take the new
                // location.
                storeSettings[entry.Key] = entry.Value;
            }

            try
            {
                storeSettings.Save();
            }
            catch (IsolatedStorageException e)
            {
                // Adds to the current quota the space per stored entry times the entries to write,
                // plus half again. Example: quota 1,000,000 with 200 stored and 100 to write gives
                // 1,000,000 + 1.5 * (5000 * 100) = 1,750,000. The division is integer division and
                // fails when the settings are empty.
                long quota;
                using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
                    quota = store.Quota;
                // The increase is estimated from the average space per stored entry, as described
                // in the comment above.
                long newSize = quota + (long)( 1.5 * (quota / storeSettings.Count * localCache.Count) );
                IncreaseQuotaWindow window = new IncreaseQuotaWindow(localCache,this,newSize);
                window.Show();
            }
        }

        public bool GetLocation(String name, out Location loc)
        {
            object obj;
            if (storeSettings.TryGetValue(name, out obj))
            {
                // The cast throws if a setting with this name holds something other than a
                // Location.
                loc = (Location)obj;
                return true;
            }
            loc = null;
            return false;
        }

        public bool Add(String name, Location loc)
        {
            // Add throws if the name is already stored, unlike the indexer used in Write.
            storeSettings.Add(name, loc);
            try
            {
                storeSettings.Save();
            }
            catch (IsolatedStorageException e)
            {
                // The entry stays in the in-memory settings even though saving failed, so a later
                // successful Save will include it.
                return false;
            }
            return true;
        }
    }
  
}
