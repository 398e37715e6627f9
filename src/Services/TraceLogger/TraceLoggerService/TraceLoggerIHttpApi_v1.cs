using NationalInstruments.Skyline.SkylineUtilities;
using NationalInstruments.Skyline.SkylineUtilities.Http;
using NationalInstruments.Skyline.SkylineUtilities.WebServices;
using System;
using Newtonsoft.Json;
using System.Net;
using static NationalInstruments.Skyline.SkylineUtilities.WebServices.TypedEndpointBuilder;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace NationalInstruments.Skyline.TraceLogger.Http
{
    /// <summary>
    /// The web service implementation for 'TraceLoggerHttp'
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("niwsamqp-openapi-generator", "2.1.4")]
    public interface ITraceLoggerWebService
    {
        /// <summary>
        /// The endpoint operation that reports whether CEIP is enabled
        /// </summary>
        [NationalInstruments.Skyline.SkylineUtilities.WebServices.HttpResponseData(HttpStatusCode.OK)]
        GetIsCeipEnabledResponse GetIsCeipEnabled(IHttpRequest request);
        /// <summary>
        /// The endpoint operation for the unversioned root
        /// </summary>
        [NationalInstruments.Skyline.SkylineUtilities.WebServices.HttpResponseData(HttpStatusCode.OK)]
        RootEndpointResponse RootEndpoint(IHttpRequest request);
        /// <summary>
        /// The endpoint operation for the versioned root
        /// </summary>
        [NationalInstruments.Skyline.SkylineUtilities.WebServices.HttpResponseData(HttpStatusCode.OK)]
        V1Operations RootEndpointWithVersion(IHttpRequest request, string @version);
    }

    /// <summary>
    /// Contains the get capabilities operation response for the TraceLogger namespace
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("niwsamqp-openapi-generator", "2.1.4")]
    public class GetIsCeipEnabledResponse
    {
        /// <summary>
        /// Gets or Sets Enabled
        /// </summary>
        [JsonPropertyAttribute("enabled")]
        public bool? Enabled { get; set; }
    }

    /// <summary>
    /// Contains the response for the v1 unversioned root endpoint
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("niwsamqp-openapi-generator", "2.1.4")]
    public class RootEndpointResponse
    {
        /// <summary>
        /// Gets or Sets V1
        /// </summary>
        [JsonPropertyAttribute("v1")]
        public V1Operations V1 { get; set; }

        /// <summary>
        /// Gets or Sets Version
        /// </summary>
        [JsonPropertyAttribute("version")]
        public string Version { get; set; }
    }

    /// <summary>
    /// Contains available operations for the TraceLogger namespace
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("niwsamqp-openapi-generator", "2.1.4")]
    public class V1Operations
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="V1Operations" /> class.
        /// </summary>
        public V1Operations()
        {
            Operations = new V1OperationsOperations() { GetSettings = new Operation() { Available = true, Version = 1 } };
        }
        /// <summary>
        /// Gets or Sets Operations
        /// </summary>
        [JsonPropertyAttribute("operations")]
        public V1OperationsOperations Operations { get; set; }
    }

    /// <summary>
    /// Describes available operations for the TraceLogger namespace
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("niwsamqp-openapi-generator", "2.1.4")]
    public class V1OperationsOperations
    {
        /// <summary>
        /// Gets or Sets GetSettings
        /// </summary>
        [JsonPropertyAttribute("getSettings")]
        public Operation GetSettings { get; set; }
    }
}
