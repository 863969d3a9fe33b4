/*
 * Runs the application inside tests and reads back what its page printed. Start turns key=value
 * strings into an initParams dictionary and starts App through Plugin.Start, while Act runs a user
 * action and then Plugin.Run. Both go through Capture, which redirects Console.Out for the call,
 * so printed text is the only result a test sees. Because that redirect is process-wide, the
 * assembly attribute turns off parallel test runs. The other helpers find controls under
 * Application.Current.RootVisual, raise events through their delegates, pull the last bookmark out
 * of the output, and serve fixed HTTP answers from a local listener.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using PivotViewer;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PivotViewer.Tests
{
    /// <summary>
    /// Starts App through the stand-in plug-in as host/ does, and reads what the page shows.
    /// </summary>
    internal static class Page
    {
        public static string Data(string file)
        {
            // AbsoluteUri gives the escaped file URI text, which is the form the page later puts
            // into bookmarks, so tests can compare the two directly.
            return new Uri(Path.Combine(AppContext.BaseDirectory, "data", file)).AbsoluteUri;
        }

        /// <summary>Starts the program with these initParams (key=value) and returns what the page printed.</summary>
        public static string Start(params string[] initParams)
        {
            // Each entry is split at its first '=' only, so a value may contain '='. For example,
            // "bookmark=Colour=EQ.Red" gives key "bookmark" and value "Colour=EQ.Red". An entry
            // with no '=' makes IndexOf return -1 and Substring throw, and a repeated key makes
            // ToDictionary throw.
            Dictionary<string, string> parameters = initParams.ToDictionary(p => p.Substring(0, p.IndexOf('=')), p => p.Substring(p.IndexOf('=') + 1));
            return Capture(() => Plugin.Start(() => new App(), parameters));
        }

        /// <summary>Does what a user does, lets the dispatcher run, and returns what the page printed.</summary>
        public static string Act(Action user)
        {
            // Plugin.Run runs after the user's action so that work queued on the dispatcher also
            // prints into this capture.
            return Capture(() => { user(); Plugin.Run(); });
        }

        private static string Capture(Action action)
        {
            // The previous writer is restored in finally, so an exception from the action does not
            // leave later output going into this writer. The exception still propagates, and the
            // captured text is then lost.
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }

        public static AlratixPivotViewer Viewer
        {
            // Both casts throw if the root visual is not a MainPage or the named element is not an
            // AlratixPivotViewer.
            get { return (AlratixPivotViewer)((MainPage)Application.Current.RootVisual).FindName("myPivotViewer"); }
        }

        public static IEnumerable<UIElement> Tree(UIElement root)
        {
            yield return root;
            // Walks the tree depth-first, root before children. ToList copies each child list
            // before recursing, so the walk uses the children present at that moment.
            foreach (UIElement child in root.VisualChildren().ToList())
                foreach (UIElement element in Tree(child))
                    yield return element;
        }

        public static T Find<T>() where T : UIElement
        {
            // Returns the first match in that depth-first order, and First throws when no element
            // of that type exists.
            return Tree(Application.Current.RootVisual).OfType<T>().First();
        }

        public static void SelectTab(string header)
        {
            TabControl tabs = Find<TabControl>();
            // Selecting by item is how a user's tab click reaches the TabControl. First throws
            // when no tab has exactly this header text.
            tabs.SelectedItem = tabs.Items.Cast<TabItem>().First(t => (string)t.Header == header);
        }

        /// <summary>Raises an event as the user's input would, through the event's delegate.</summary>
        public static void Raise(object target, string eventName, EventArgs args)
        {
            // A field-like event keeps its delegate in a private field named after the event on
            // the declaring type. DeclaredOnly limits each lookup to a single type, so the loop
            // climbs through base types until it finds that field.
            for (Type type = target.GetType(); type != null; type = type.BaseType)
            {
                FieldInfo field = type.GetField(eventName, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                if (field != null)
                {
                    ((Delegate)field.GetValue(target))?.DynamicInvoke(target, args);
                    return;
                }
            }
            // Reached when no type in the chain has such a field, for example an event with its
            // own add and remove accessors.
            throw new MissingMemberException(target.GetType().Name, eventName);
        }

        /// <summary>The last bookmark the page was given, unescaped.</summary>
        public static string LastBookmark(string output)
        {
            // Last throws if the output holds no SetBookmark call.
            string line = output.Split('\n').Last(l => l.StartsWith("Invoke: SetBookmark("));
            // Skips the 20-character "Invoke: SetBookmark(" plus the opening quote and stops at
            // the quote before the second argument. For example, Invoke: SetBookmark("a%23b", "T")
            // gives a%23b, which unescapes to a#b.
            return Uri.UnescapeDataString(line.Substring(21, line.IndexOf("\", \"") - 21));
        }
    }

    /// <summary>A small HTTP server on 127.0.0.1 answering each path with a status and a body.</summary>
    internal sealed class Server : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        /// <summary>
        /// Keys are request paths such as "/proxy". The serving thread only reads this dictionary.
        /// </summary>
        private readonly Dictionary<string, (int Status, string Body)> routes;
        public readonly string Root;

        public Server(Dictionary<string, (int, string)> routes)
        {
            this.routes = routes;
            // The port falls in 18000–18999 and depends only on the process, so every Server in
            // one test run has the same Root. Each one must be disposed before the next is
            // created.
            int port = 18000 + Environment.ProcessId % 1000;
            Root = "http://127.0.0.1:" + port + "/";
            listener.Prefixes.Add(Root);
            listener.Start();
            // As a background thread, it does not keep the test process alive.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                // GetContext blocks until a request arrives. Dispose closes the listener, which
                // makes GetContext throw one of these two exceptions and ends the loop.
                try { context = listener.GetContext(); }
                catch (HttpListenerException) { return; }
                catch (ObjectDisposedException) { return; }
                (int status, string body) = routes.TryGetValue(context.Request.Url.AbsolutePath, out var route) ? route : (404, "");
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                context.Response.StatusCode = status;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        public void Dispose() { listener.Close(); }
    }
}
