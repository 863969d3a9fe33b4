// Stand-in for Silverlight's IsolatedStorageSettings: a dictionary that Save() writes into .NET's
// real isolated storage for the application, read back on first use (map Location values included).
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Microsoft.Maps.MapControl;

namespace System.IO.IsolatedStorage
{
    public sealed class IsolatedStorageSettings : Dictionary<string, object>
    {
        private const string FileName = "__LocalSettings";
        private static IsolatedStorageSettings applicationSettings;

        private IsolatedStorageSettings() { }

        public static IsolatedStorageSettings ApplicationSettings
        {
            get { return applicationSettings ?? (applicationSettings = Read()); }
        }

        /// <summary>A new start of the plug-in reads the settings from the store again.</summary>
        internal static void Reset() { applicationSettings = null; }

        private static IsolatedStorageSettings Read()
        {
            IsolatedStorageSettings settings = new IsolatedStorageSettings();
            IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication();
            if (!store.FileExists(FileName))
                return settings;
            using (StreamReader reader = new StreamReader(store.OpenFile(FileName, FileMode.Open)))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    string[] parts = line.Split('\t');
                    settings[parts[0]] = new Location(double.Parse(parts[1], CultureInfo.InvariantCulture), double.Parse(parts[2], CultureInfo.InvariantCulture));
                }
            }
            return settings;
        }

        /// <summary>Writes every entry (key, latitude, longitude) to the store; a store that refuses throws IsolatedStorageException.</summary>
        public void Save()
        {
            IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication();
            using (StreamWriter writer = new StreamWriter(store.OpenFile(FileName, FileMode.Create)))
            {
                foreach (KeyValuePair<string, object> entry in this)
                {
                    Location location = (Location)entry.Value;
                    writer.WriteLine(entry.Key + "\t" + location.Latitude.ToString(CultureInfo.InvariantCulture) + "\t" + location.Longitude.ToString(CultureInfo.InvariantCulture));
                }
            }
        }
    }
}
