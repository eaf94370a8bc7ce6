/*
 * Immutable records for matching a browser download request to a captured TCP connection. They
 * hold one connection row, the browser's download intent, and the match outcome with its
 * confidence, its reason and whether the download would be intercepted.
 */
using System.Buffers.Binary;
using System.Net;
using System.Runtime.InteropServices;

namespace Zalvivia.Core.Services;

/// <summary>
/// Metadata-only TCP row: PID, remote IP, port, timestamps, protocol, state and
/// optional process start time.
/// </summary>
public sealed record TcpMetadataObservation(
    int ProcessId,
    IPAddress RemoteAddress,
    ushort RemotePort,
    string Protocol,
    DateTimeOffset ObservedAtUtc,
    long? ProcessStartTimeUtcTicks,
    int State);

/// <summary>
/// The trailing parameters default to null, so an intent can be created without process start time
/// or process-tree data.
/// </summary>
public sealed record BrowserDownloadIntent(
    Guid CorrelationId,
    DateTimeOffset ObservedAtUtc,
    int? BrowserProcessId,
    string? Host,
    string? FileName,
    bool ExtensionAccepted,
    bool UserInitiated,
    long? BrowserProcessStartTimeUtcTicks = null,
    string? ProcessIdentitySource = null,
    IReadOnlySet<int>? VerifiedProcessTreeIds = null);

public sealed record NetworkCorrelationResult(
    Guid CorrelationId,
    double Confidence,
    string Reason,
    bool WouldIntercept,
    TcpMetadataObservation? Observation);
