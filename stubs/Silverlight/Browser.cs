// Stand-in for the browser page around the Silverlight plug-in (System.Windows.Browser,
// MessageBox) and Silverlight's client HTTP stack (System.Net.Browser). What the page would show
// is written to standard output, one line each.
using System.Linq;
using System.Net;

namespace System.Windows.Browser
{
    public static class HtmlPage
    {
        public static HtmlWindow Window { get; } = new HtmlWindow();
    }

    public class HtmlWindow
    {
        internal HtmlWindow() { }

        public void Navigate(Uri navigateToUri, string target)
        {
            Console.WriteLine("Navigate: " + navigateToUri + " " + target);
        }

        public object Invoke(string name, params object[] args)
        {
            Console.WriteLine("Invoke: " + name + "(" + string.Join(", ", args.Select(a => "\"" + a + "\"")) + ")");
            return null;
        }

        public object Eval(string code)
        {
            Console.WriteLine("Eval: " + code);
            return null;
        }
    }

    public static class HttpUtility
    {
        public static string UrlEncode(string s) { return WebUtility.UrlEncode(s); }
    }
}

namespace System.Windows
{
    public static class MessageBox
    {
        public static void Show(string messageBoxText)
        {
            Console.WriteLine("MessageBox: " + messageBoxText);
        }
    }
}

namespace System.Net.Browser
{
    /// <summary>The client HTTP stack: plain .NET HTTP requests, whose failed responses keep their status codes.</summary>
    public static class WebRequestCreator
    {
        public static IWebRequestCreate ClientHttp { get; } = new ClientHttpCreator();

        private class ClientHttpCreator : IWebRequestCreate
        {
            public WebRequest Create(Uri uri) { return WebRequest.CreateHttp(uri); }
        }
    }
}
