// The page that hosts the Silverlight application: its arguments are the plug-in's initParams
// (key=value), and the stand-in plug-in starts App with them and prints what the page shows.
using System.Collections.Generic;
using System.Windows;

namespace Host
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            Dictionary<string, string> initParams = new Dictionary<string, string>();
            foreach (string arg in args)
                initParams[arg.Substring(0, arg.IndexOf('='))] = arg.Substring(arg.IndexOf('=') + 1);
            Plugin.Start(() => new PivotViewer.App(), initParams);
        }
    }
}
