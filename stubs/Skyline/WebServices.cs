// Stand-in for the maker's Skyline web services utilities: what a web service interface and its endpoints are made of.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.SkylineMessageLibrary.MessageObjects;
using Newtonsoft.Json;

namespace NationalInstruments.Skyline.SkylineUtilities.WebServices
{
    /// <summary>
    /// An HTTP request as an endpoint sees it.
    /// </summary>
    public interface IHttpRequest
    {
        /// <summary>Answers the request with a response of the endpoint's own, instead of what it returns.</summary>
        /// <param name="response">The response.</param>
        void SendResponse(HttpResponse response);
    }

    /// <summary>
    /// An error response: its status and the error.
    /// </summary>
    public class HttpResponse
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="HttpResponse"/> class.
        /// </summary>
        /// <param name="error">The error; NotFound has the status 404, any other 500.</param>
        public HttpResponse(Error error)
        {
            this.StatusCode = error.Code == WebServicesErrorCodes.NotFound ? HttpStatusCode.NotFound : HttpStatusCode.InternalServerError;
            this.Error = error;
        }

        /// <summary>Gets the status of the response.</summary>
        public HttpStatusCode StatusCode { get; }

        /// <summary>Gets the error, written as the body.</summary>
        public Error Error { get; }
    }

    /// <summary>
    /// The status of an endpoint's response when it returns its object.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class HttpResponseDataAttribute : Attribute
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="HttpResponseDataAttribute"/> class.
        /// </summary>
        /// <param name="statusCode">The status.</param>
        public HttpResponseDataAttribute(HttpStatusCode statusCode)
        {
            this.StatusCode = statusCode;
        }

        /// <summary>Gets the status.</summary>
        public HttpStatusCode StatusCode { get; }
    }

    /// <summary>
    /// The error codes of the web services.
    /// </summary>
    public static class WebServicesErrorCodes
    {
        /// <summary>No such resource.</summary>
        public static readonly ErrorCode NotFound = ErrorCode.Register("WebServices", "NotFound");
    }

    /// <summary>
    /// Describes one operation of a web service.
    /// </summary>
    public class Operation
    {
        /// <summary>Gets or sets a value indicating whether the operation is available.</summary>
        [JsonProperty("available")]
        public bool Available { get; set; }

        /// <summary>Gets or sets the version of the operation.</summary>
        [JsonProperty("version")]
        public int Version { get; set; }
    }

    /// <summary>
    /// Makes the endpoints of a web service interface.
    /// </summary>
    public static class TypedEndpointBuilder
    {
        /// <summary>Makes one route a method: the method's name; its string parameters after the request are the path segments that follow.</summary>
        /// <param name="serviceInterface">The web service interface.</param>
        /// <returns>The methods by route.</returns>
        public static Dictionary<string, MethodInfo> BuildEndpoints(Type serviceInterface)
        {
            return serviceInterface.GetMethods().ToDictionary(method => method.Name);
        }
    }
}
