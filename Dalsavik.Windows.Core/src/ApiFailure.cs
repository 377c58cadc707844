/*
 * Wraps a failed API call as an exception carrying the HTTP status, an error code (also its
 * message) and an optional path.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dalsavik.Windows.Core;

public sealed class ApiFailure : Exception
{
    public ApiFailure(HttpStatusCode status, string code, string? path = null) : base(code) { Status = status; Code = code; Path = path; }
    public HttpStatusCode Status { get; }
    public string Code { get; }
    public string? Path { get; }
}
