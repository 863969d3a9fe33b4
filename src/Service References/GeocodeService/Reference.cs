// The project's service proxy for the geocoding service (what Silverlight's Add Service Reference
// generates), with the members AlratixPivotViewer uses, on .NET's WCF client (BasicHttpBinding,
// SOAP 1.1). The endpoint's address comes from ServiceReferences.ClientConfig.
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.Maps.MapControl;

namespace PivotViewer.GeocodeService
{
    public enum Confidence { High, Medium, Low }

    [DataContract(Namespace = GeocodeServiceClient.Namespace)]
    public class ConfidenceFilter
    {
        [DataMember]
        public Confidence MinimumConfidence { get; set; }
    }

    [DataContract(Namespace = GeocodeServiceClient.Namespace)]
    public class GeocodeOptions
    {
        /// <summary>
        /// Nullable so that it can be left unset; a null is still sent, as an element marked nil,
        /// because EmitDefaultValue keeps its default of true.
        /// </summary>
        [DataMember]
        public int? Count { get; set; }

        [DataMember]
        public ConfidenceFilter[] Filters { get; set; }
    }

    [DataContract(Namespace = GeocodeServiceClient.Namespace)]
    public class GeocodeRequest
    {
        [DataMember]
        public Credentials Credentials { get; set; }

        [DataMember]
        public GeocodeOptions Options { get; set; }

        [DataMember]
        public string Query { get; set; }
    }

    [DataContract(Namespace = GeocodeServiceClient.Namespace)]
    public class GeocodeResult
    {
        [DataMember]
        public Location[] Locations { get; set; }

        /// <summary>
        /// DataContractSerializer reads a string array as repeated "string" elements in the
        /// serialization Arrays namespace, so a reply must use that element name and namespace for
        /// each match code.
        /// </summary>
        [DataMember]
        public string[] MatchCodes { get; set; }
    }

    [DataContract(Namespace = GeocodeServiceClient.Namespace)]
    public class GeocodeResponse
    {
        [DataMember]
        public GeocodeResult[] Results { get; set; }
    }

    [ServiceContract(Namespace = GeocodeServiceClient.Namespace, ConfigurationName = "GeocodeService.IGeocodeService")]
    public interface IGeocodeService
    {
        /// <summary>
        /// For a Task method WCF drops the Async suffix and names the operation Geocode. The
        /// request body is therefore wrapped as Geocode/request, and the reply is read from
        /// GeocodeResponse/GeocodeResult.
        /// </summary>
        [OperationContract(Action = GeocodeServiceClient.Namespace + "/IGeocodeService/Geocode", ReplyAction = GeocodeServiceClient.Namespace + "/IGeocodeService/GeocodeResponse")]
        Task<GeocodeResponse> GeocodeAsync(GeocodeRequest request);
    }

    public class GeocodeCompletedEventArgs : AsyncCompletedEventArgs
    {
        private readonly GeocodeResponse result;

        public GeocodeCompletedEventArgs(GeocodeResponse result, Exception exception, bool cancelled, object userState)
            : base(exception, cancelled, userState)
        {
            this.result = result;
        }

        /// <summary>
        /// Throws the call's error, if it failed.
        /// </summary>
        public GeocodeResponse Result
        {
            get
            {
                // AsyncCompletedEventArgs throws InvalidOperationException when Cancelled is set,
                // and TargetInvocationException wrapping Error when Error is set. Handlers should
                // check Error before reading Result.
                RaiseExceptionIfNecessary();
                return result;
            }
        }
    }

    public class GeocodeServiceClient : ClientBase<IGeocodeService>
    {
        internal const string Namespace = "urn:PivotViewer:GeocodeService";

        public event EventHandler<GeocodeCompletedEventArgs> GeocodeCompleted;

        /// <summary>
        /// A default BasicHttpBinding sends SOAP 1.1 with no security and accepts replies of at
        /// most 65536 bytes; a larger reply fails with a quota error.
        /// </summary>
        public GeocodeServiceClient(string endpointConfigurationName)
            : base(new BasicHttpBinding(), new EndpointAddress(ConfiguredAddress(endpointConfigurationName)))
        {
        }

        /// <summary>
        /// The address that ServiceReferences.ClientConfig gives the named endpoint.
        /// </summary>
        private static string ConfiguredAddress(string endpointConfigurationName)
        {
            // The file is read on every construction. If it is missing, the constructor throws
            // FileNotFoundException.
            XElement config = XElement.Load(Path.Combine(AppContext.BaseDirectory, "ServiceReferences.ClientConfig"));
            // Only un-namespaced endpoint elements match. First throws InvalidOperationException
            // when no endpoint has the given name.
            return config.Descendants("endpoint").First(e => (string)e.Attribute("name") == endpointConfigurationName).Attribute("address").Value;
        }

        /// <summary>
        /// Sends the request; GeocodeCompleted is raised on the thread that called this.
        /// </summary>
        public void GeocodeAsync(GeocodeRequest request, object userState)
        {
            // CreateOperation captures the caller's SynchronizationContext and calls its
            // OperationStarted. PostOperationCompleted then posts the callback and calls
            // OperationCompleted, which ends the operation, so it may run only once.
            AsyncOperation operation = AsyncOperationManager.CreateOperation(userState);
            Channel.GeocodeAsync(request).ContinueWith(call => operation.PostOperationCompleted(state =>
            {
                // Reading Result on a faulted task would throw, so null is passed instead. The
                // task's AggregateException is unwrapped to its first inner fault, and cancelled
                // is always false.
                GeocodeCompleted?.Invoke(this, new GeocodeCompletedEventArgs(call.IsFaulted ? null : call.Result, call.Exception?.InnerException, false, userState));
            }, null));
        }
    }
}
