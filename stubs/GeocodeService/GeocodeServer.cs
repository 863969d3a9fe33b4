// Replacement for Bing's geocoding web service: answers the Geocode operation (SOAP 1.1, as the
// project's GeocodeService proxy sends it) on this machine by looking the query's place name (the
// text before its first comma) up in gazetteer.txt. Found: one result with match code Good and the
// place's location. Not found: no result.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace GeocodeService
{
    public sealed class GeocodeServer : IDisposable
    {
        public const string DefaultPrefix = "http://127.0.0.1:8737/";
        private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        private static readonly XNamespace Contract = "urn:PivotViewer:GeocodeService";
        private static readonly XNamespace Maps = "http://schemas.datacontract.org/2004/07/Microsoft.Maps.MapControl";
        private static readonly XNamespace Arrays = "http://schemas.microsoft.com/2003/10/Serialization/Arrays";

        private readonly HttpListener listener = new HttpListener();
        private readonly Dictionary<string, string[]> places = new Dictionary<string, string[]>();

        /// <summary>Reads the gazetteer (a place a line: name, latitude, longitude, tab-separated) and starts answering.</summary>
        public GeocodeServer(string prefix, string gazetteer)
        {
            foreach (string line in File.ReadAllLines(gazetteer).Where(l => l.Trim() != ""))
            {
                string[] fields = line.Split('\t');
                places[fields[0].Trim().ToUpperInvariant()] = new[] { fields[1].Trim(), fields[2].Trim() };
            }
            listener.Prefixes.Add(prefix);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public static void Main(string[] args)
        {
            string prefix = args.Length > 0 ? args[0] : DefaultPrefix;
            new GeocodeServer(prefix, Path.Combine(AppContext.BaseDirectory, "gazetteer.txt"));
            Console.WriteLine("Geocoding on " + prefix + "; Ctrl+C stops it.");
            Thread.Sleep(Timeout.Infinite);
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (HttpListenerException) { return; }
                catch (ObjectDisposedException) { return; }
                XElement request = XElement.Load(context.Request.InputStream);
                // Only Query is read here; Credentials and Options go unread, so Count and the
                // confidence filters change nothing, and only the place name before the first
                // comma is matched. Bing's service checks the credentials and geocodes the whole
                // query.
                string query = request.Descendants().First(e => e.Name.LocalName == "Query").Value;
                byte[] reply = Encoding.UTF8.GetBytes(Answer(query).ToString(SaveOptions.DisableFormatting));
                context.Response.ContentType = "text/xml; charset=utf-8";
                context.Response.OutputStream.Write(reply, 0, reply.Length);
                context.Response.Close();
            }
        }

        private XElement Answer(string query)
        {
            string place = query.Split(',')[0].Trim().ToUpperInvariant();
            XElement results = new XElement(Contract + "Results");
            if (places.TryGetValue(place, out string[] location))
            {
                results.Add(new XElement(Contract + "GeocodeResult",
                    new XElement(Contract + "Locations",
                        new XElement(Maps + "Location",
                            new XElement(Maps + "Latitude", double.Parse(location[0], CultureInfo.InvariantCulture)),
                            new XElement(Maps + "Longitude", double.Parse(location[1], CultureInfo.InvariantCulture)))),
                    new XElement(Contract + "MatchCodes", new XElement(Arrays + "string", "Good"))));
            }
            return new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "s", Soap),
                new XElement(Soap + "Body",
                    new XElement(Contract + "GeocodeResponse",
                        new XElement(Contract + "GeocodeResult", new XAttribute(XNamespace.Xmlns + "m", Maps), new XAttribute(XNamespace.Xmlns + "a", Arrays), results))));
        }

        public void Dispose() { listener.Close(); }
    }
}
