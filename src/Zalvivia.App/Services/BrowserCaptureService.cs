/*
 * Defines the JSON message shapes exchanged with the browser extension. Three public request types
 * are read from incoming messages, and four internal response types are written back. Request
 * properties map to fixed camelCase keys through JsonPropertyName, so renaming a C# property
 * leaves the wire format unchanged, but editing a key string breaks it. Response types carry no
 * key attributes, so their JSON names follow whatever serializer options the sending code uses.
 */
using System;
using System.Net.Security;
using System.Text.Json;
using System.Text.Json.Serialization;
using Zalvivia.Core;

namespace Zalvivia.App.Services;

/// <summary>
/// Optional fields stay null when the extension omits them. Url defaults to an empty string rather
/// than null, so a message without a url still deserializes, with an empty Url.
/// </summary>
public sealed class BrowserDownloadRequest
{
    [JsonPropertyName("url")] public string Url { get; set; } = string.Empty;
    [JsonPropertyName("filename")] public string? FileName { get; set; }
    [JsonPropertyName("referrer")] public string? Referrer { get; set; }
    [JsonPropertyName("pageTitle")] public string? PageTitle { get; set; }
    [JsonPropertyName("cookieHeader")] public string? CookieHeader { get; set; }
    /// <summary>
    /// The nullable bool keeps three states: absent, true and false.
    /// </summary>
    [JsonPropertyName("browserDownload")] public bool? BrowserDownload { get; set; }
    [JsonPropertyName("browserKind")] public string? BrowserKind { get; set; }
    [JsonPropertyName("browserVersion")] public string? BrowserVersion { get; set; }
    [JsonPropertyName("browserDetectionReason")] public string? BrowserDetectionReason { get; set; }
    [JsonPropertyName("browserPid")] public int? BrowserProcessId { get; set; }
    [JsonPropertyName("browserProcessStartTimeUtcTicks")] public long? BrowserProcessStartTimeUtcTicks { get; set; }
    [JsonPropertyName("processIdentitySource")] public string? ProcessIdentitySource { get; set; }
    [JsonPropertyName("resourceType")] public string? ResourceType { get; set; }
    [JsonPropertyName("mimeType")] public string? MimeType { get; set; }
    [JsonPropertyName("contentDisposition")] public string? ContentDisposition { get; set; }
}

public sealed class YoutubeUrlRequest
{
    [JsonPropertyName("url")] public string Url { get; set; } = string.Empty;
}

public sealed class YoutubeFormatDownloadRequest
{
    [JsonPropertyName("url")] public string Url { get; set; } = string.Empty;
    [JsonPropertyName("optionId")] public string OptionId { get; set; } = string.Empty;
    [JsonPropertyName("title")] public string? Title { get; set; }
    [JsonPropertyName("rowLabel")] public string? RowLabel { get; set; }
}

internal sealed class PingResponse
{
    public string App { get; set; } = "Zalvivia Download Manager";
    public string Status { get; set; } = "ok";
    public string Version { get; set; } = "2.0.4";
}

internal sealed class HandshakeResponse
{
    public bool Approved { get; set; }
    public bool Pending { get; set; }
}

internal sealed class AckResponse
{
    public string Status { get; set; } = "queued";
    /// <summary>
    /// Reason is left out of the JSON entirely when null, so a plain acknowledgement carries only
    /// Status.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Reason { get; set; }
}

internal sealed class ErrorResponse
{
    public ErrorResponse(string message) => Error = message;
    public string Error { get; set; }
}
