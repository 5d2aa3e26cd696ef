/*
 * Exception that pairs a message with the HTTP status code and a separate string error code given
 * at construction.
 */
using System.Net;

namespace Soldavia.DalamudExporter.Api;

public sealed class SoldaviaApiException : Exception
{
    public SoldaviaApiException(HttpStatusCode statusCode, string code, string message)
        : base(message)
    {
        StatusCode = statusCode;
        Code = code;
    }

    public HttpStatusCode StatusCode { get; }

    public string Code { get; }
}
