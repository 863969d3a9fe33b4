// Stand-in for the Silverlight 4 plug-in and application model: Application, Deployment, the UI
// thread's Dispatcher with its SynchronizationContext, and Plugin, the part of the browser plug-in
// that starts an application, runs its dispatcher and prints what the page shows.
using System.Collections.Generic;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;

namespace System.Windows
{
    public class StartupEventArgs : EventArgs
    {
        public IDictionary<string, string> InitParams { get; }

        internal StartupEventArgs(IDictionary<string, string> initParams) { InitParams = initParams; }
    }

    public delegate void StartupEventHandler(object sender, StartupEventArgs e);

    public class ApplicationUnhandledExceptionEventArgs : EventArgs
    {
        public Exception ExceptionObject { get; }
        public bool Handled { get; set; }

        internal ApplicationUnhandledExceptionEventArgs(Exception exception) { ExceptionObject = exception; }
    }

    public class Application
    {
        private UIElement rootVisual;

        public static Application Current { get; private set; }
        public ResourceDictionary Resources { get; } = new ResourceDictionary();

        public event StartupEventHandler Startup;
        public event EventHandler Exit;
        public event EventHandler<ApplicationUnhandledExceptionEventArgs> UnhandledException;

        public Application() { Current = this; }

        /// <summary>Setting the root gives it the plug-in's size, applies templates down the tree and raises Loaded.</summary>
        public UIElement RootVisual
        {
            get { return rootVisual; }
            set
            {
                rootVisual = value;
                FrameworkElement root = (FrameworkElement)value;
                // The root gets a fixed 1024 by 768 here. In Silverlight it is sized to the
                // plug-in's content area and follows its resizes.
                root.Width = Plugin.PageWidth;
                root.Height = Plugin.PageHeight;
                Plugin.Load(root);
            }
        }

        /// <summary>Reads the embedded XAML named by "/Assembly;component/Path" into the component.</summary>
        public static void LoadComponent(object component, Uri resourceLocator)
        {
            string location = resourceLocator.OriginalString.TrimStart('/');
            string assemblyName = location.Substring(0, location.IndexOf(';'));
            string path = location.Substring(location.IndexOf('/') + 1);
            Reflection.Assembly assembly = AppDomain.CurrentDomain.GetAssemblies().First(a => a.GetName().Name == assemblyName);
            using (IO.Stream stream = assembly.GetManifestResourceStream(path))
                Markup.XamlReader.Load(component, Xml.Linq.XElement.Load(stream));
        }

        internal void OnStartup(IDictionary<string, string> initParams)
        {
            Startup?.Invoke(this, new StartupEventArgs(initParams));
        }

        internal void OnUnhandledException(Exception exception)
        {
            ApplicationUnhandledExceptionEventArgs args = new ApplicationUnhandledExceptionEventArgs(exception);
            UnhandledException?.Invoke(this, args);
            if (!args.Handled)
                ExceptionDispatchInfo.Capture(exception).Throw();
        }
    }

    public class Deployment
    {
        public static Deployment Current { get; internal set; } = new Deployment();
        public Dispatcher Dispatcher { get; } = new Dispatcher();
    }

    /// <summary>
    /// The browser plug-in: starts the application with the page's initParams, runs the UI thread's
    /// queue and prints the page (its visible tree, then open popups) when the queue is idle.
    /// </summary>
    public static class Plugin
    {
        internal const double PageWidth = 1024;
        internal const double PageHeight = 768;
        internal static readonly List<Popup> OpenPopups = new List<Popup>();

        public static void Start(Func<Application> createApplication, IDictionary<string, string> initParams)
        {
            OpenPopups.Clear();
            IsolatedStorageSettings.Reset();
            Deployment.Current = new Deployment();
            SynchronizationContext.SetSynchronizationContext(Deployment.Current.Dispatcher.Context);
            createApplication().OnStartup(initParams);
            Run();
        }

        /// <summary>Runs queued work until nothing is queued or outstanding, then prints the page.</summary>
        public static void Run()
        {
            Deployment.Current.Dispatcher.RunUntilIdle();
            Print(Application.Current.RootVisual, 0);
            foreach (Popup popup in OpenPopups.ToList())
            {
                Console.WriteLine("Popup:");
                Print(popup.Child, 1);
            }
        }

        internal static void Load(UIElement element)
        {
            ApplyTemplates(element);
            RaiseLoaded(element);
        }

        private static void ApplyTemplates(UIElement element)
        {
            if (element is Control control && !control.TemplateApplied)
            {
                control.TemplateApplied = true;
                control.OnApplyTemplate();
            }
            foreach (UIElement child in element.VisualChildren().ToList())
                ApplyTemplates(child);
        }

        private static void RaiseLoaded(UIElement element)
        {
            if (element is FrameworkElement fe)
            {
                if (!fe.IsSized && fe.ActualWidth > 0)
                {
                    fe.IsSized = true;
                    fe.OnSized();
                }
                if (!fe.IsLoaded)
                {
                    fe.IsLoaded = true;
                    fe.OnLoaded();
                }
            }
            foreach (UIElement child in element.VisualChildren().ToList())
                RaiseLoaded(child);
        }

        private static void Print(UIElement element, int depth)
        {
            if (element == null || element.Visibility != Visibility.Visible)
                return;
            string name = (element as FrameworkElement)?.Name;
            Console.WriteLine(new string(' ', 2 * depth) + element.GetType().Name + (string.IsNullOrEmpty(name) ? "" : " #" + name) + element.Describe());
            foreach (UIElement child in element.VisualChildren().ToList())
                Print(child, depth + 1);
        }
    }
}

namespace System.Windows.Threading
{
    /// <summary>The UI thread's queue. Work that throws raises Application.UnhandledException.</summary>
    public class Dispatcher
    {
        private readonly Queue<Action> queue = new Queue<Action>();
        private int outstanding;
        internal SynchronizationContext Context { get; }

        internal Dispatcher() { Context = new UIThreadContext(this); }

        public void BeginInvoke(Action action)
        {
            lock (queue)
            {
                queue.Enqueue(action);
                Monitor.PulseAll(queue);
            }
        }

        internal void RunUntilIdle()
        {
            // Returns once nothing is queued and no counted operation is outstanding, or once 60
            // seconds of waiting have passed. Silverlight's UI thread instead keeps running for
            // the plug-in's lifetime.
            DateTime giveUp = DateTime.Now.AddSeconds(60);
            while (true)
            {
                Action next;
                lock (queue)
                {
                    while (queue.Count == 0 && outstanding > 0 && DateTime.Now < giveUp)
                        Monitor.Wait(queue, 100);
                    if (queue.Count == 0)
                        return;
                    next = queue.Dequeue();
                }
                try
                {
                    next();
                }
                catch (Exception e)
                {
                    Application.Current.OnUnhandledException(e);
                }
            }
        }

        /// <summary>Posts to the queue and counts asynchronous operations still outstanding.</summary>
        private class UIThreadContext : SynchronizationContext
        {
            private readonly Dispatcher dispatcher;

            public UIThreadContext(Dispatcher dispatcher) { this.dispatcher = dispatcher; }

            public override void Post(SendOrPostCallback d, object state) { dispatcher.BeginInvoke(() => d(state)); }
            public override void Send(SendOrPostCallback d, object state) { d(state); }
            public override SynchronizationContext CreateCopy() { return this; }
            public override void OperationStarted() { Interlocked.Increment(ref dispatcher.outstanding); }

            public override void OperationCompleted()
            {
                lock (dispatcher.queue)
                {
                    dispatcher.outstanding--;
                    Monitor.PulseAll(dispatcher.queue);
                }
            }
        }
    }
}
