/*
 * Reads the Windows TCP connection tables for IPv4 and then IPv6, turning each row into an
 * observation that holds the owning PID, the remote endpoint, the state and, where readable, the
 * process start time. ObserveAsync runs the blocking read on a thread-pool task. ReadAll fills one
 * shared list, TryReadFamily sizes, fetches and copies each table, and ParseV4/ParseV6 decode the
 * fixed-size rows. Cancellation propagates, while other errors keep the rows already read.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace Zalvivia.Core.Services;

/// <summary>
/// User-mode metadata source: GetExtendedTcpTable via GetExtendedTcpTable/TCP_TABLE_OWNER_PID_ALL.
/// Only PID + WinSock sockaddr decode; never DNS/SNI/CN fields. Failure returns empty list.
/// </summary>
public sealed class UserModeTcpMetadataSource : ITcpMetadataSource
{
    private const int AfInet = 2;
    private const int AfInet6 = 23;
    private const uint ErrorInsufficientBuffer = 122;
    private const int TcpTableOwnerPidAll = 5;
    /// <summary>
    /// A sizing call that reports more than this skips that address family entirely.
    /// </summary>
    private const int MaxTableBytes = 16 * 1024 * 1024;

    [DllImport("iphlpapi.dll", SetLastError = true)]
    private static extern uint GetExtendedTcpTable(
        IntPtr table, ref int size, [MarshalAs(UnmanagedType.Bool)] bool order,
        int addressFamily, int tableClass, uint reserved);

    public ValueTask<IReadOnlyList<TcpMetadataObservation>> ObserveAsync(CancellationToken cancellationToken)
    {
        // On non-Windows platforms the result is an empty list, and iphlpapi is never called.
        if (!OperatingSystem.IsWindows())
        {
            return ValueTask.FromResult<IReadOnlyList<TcpMetadataObservation>>(Array.Empty<TcpMetadataObservation>());
        }

        // Task.Run also receives the token, so a token that is already cancelled stops the read
        // before it starts.
        return new ValueTask<IReadOnlyList<TcpMetadataObservation>>(Task.Run(
            () => ReadAll(cancellationToken), cancellationToken));
    }

    private static IReadOnlyList<TcpMetadataObservation> ReadAll(CancellationToken token)
    {
        // All rows from both families share this one timestamp.
        var now = DateTimeOffset.UtcNow;
        var output = new List<TcpMetadataObservation>();

        // 24 and 56 are the byte sizes of an IPv4 row and an IPv6 owner-PID row.
        TryReadFamily(AfInet, 24, ParseV4, now, output, token);
        TryReadFamily(AfInet6, 56, ParseV6, now, output, token);
        return output;
    }

    private delegate TcpMetadataObservation? RowParser(ReadOnlySpan<byte> row, DateTimeOffset now);

    private static void TryReadFamily(
        int family,
        int rowSize,
        RowParser parser,
        DateTimeOffset now,
        List<TcpMetadataObservation> output,
        CancellationToken token)
    {
        var ptr = IntPtr.Zero;
        try
        {
            var size = 0;
            // Passing a null buffer only asks for the required size. Any result other than the
            // insufficient-buffer code skips this family.
            var probe = GetExtendedTcpTable(IntPtr.Zero, ref size, false, family, TcpTableOwnerPidAll, 0);
            if (probe != ErrorInsufficientBuffer
                || size < sizeof(int)
                || size > MaxTableBytes)
            {
                return;
            }

            ptr = Marshal.AllocHGlobal(size);
            // The second call can still fail, for example if the table grew after sizing, and the
            // family is then skipped.
            if (GetExtendedTcpTable(ptr, ref size, false, family, TcpTableOwnerPidAll, 0) != 0
                || size < sizeof(int))
            {
                return;
            }

            // The header count is clamped to the number of whole rows that fit after the 4-byte
            // header. For example, size 100 with 24-byte rows allows (100-4)/24 = 4 rows even if
            // the header claims 10.
            var rowCount = Marshal.ReadInt32(ptr);
            var maxFromSize = Math.Max(0, (size - sizeof(int)) / rowSize);
            rowCount = Math.Min(Math.Max(0, rowCount), maxFromSize);
            // The managed copy lets each row be parsed as a bounds-checked span.
            var buffer = new byte[size];
            Marshal.Copy(ptr, buffer, 0, size);
            for (var i = 0; i < rowCount; i++)
            {
                token.ThrowIfCancellationRequested();
                // Row i starts at byte 4 + i * rowSize, just past the count field.
                var row = buffer.AsSpan(sizeof(int) + i * rowSize, rowSize);
                var parsed = parser(row, now);
                // Rows with port 0 or an all-zero remote address carry no remote endpoint and are
                // dropped.
                if (parsed is not null
                    && parsed.RemotePort != 0
                    && !parsed.RemoteAddress.Equals(IPAddress.Any)
                    && !parsed.RemoteAddress.Equals(IPAddress.IPv6Any))
                {
                    output.Add(parsed);
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Rethrown so that the catch-all below does not swallow cancellation.
            throw;
        }
        catch
        {
            // Best-effort; keep whatever rows were read.
        }
        finally
        {
            if (ptr != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(ptr);
            }
        }
    }

    // IPv4: dwState(4) dwLocalAddr(4) dwLocalPort(4) dwRemoteAddr(4) dwRemotePort(4) dwOwningPid(4)
    public static TcpMetadataObservation? ParseV4(ReadOnlySpan<byte> row, DateTimeOffset now)
    {
        if (row.Length < 24)
        {
            return null;
        }

        var state = BinaryPrimitives.ReadInt32LittleEndian(row);
        // The remote address bytes at offset 12 are used as stored, in network order.
        var remote = new IPAddress(row.Slice(12, 4));
        // The port is in the first two bytes of its 4-byte field, in network byte order. For
        // example, bytes 01 BB give 443.
        var remotePort = BinaryPrimitives.ReadUInt16BigEndian(row.Slice(16, 2));
        var pid = BinaryPrimitives.ReadInt32LittleEndian(row.Slice(20, 4));
        // Rows with a zero or negative PID yield no observation.
        if (pid <= 0)
        {
            return null;
        }

        return new TcpMetadataObservation(pid, remote, remotePort, "TCP4", now, TryProcessStart(pid), state);
    }

    // IPv6 (MIB_TCP6ROW_OWNER_PID): LocalAddr(16) LocalScopeId(4) LocalPort(4) RemoteAddr(16)
    // RemoteScopeId(4) RemotePort(4) State(4) PID(4) — 56 bytes total.
    public static TcpMetadataObservation? ParseV6(ReadOnlySpan<byte> row, DateTimeOffset now)
    {
        if (row.Length < 56)
        {
            return null;
        }

        // The remote address starts at offset 24, after the 16-byte local address, the 4-byte
        // scope and the 4-byte port. Its scope ID at offset 40 is kept on the IPAddress.
        var remoteBytes = row.Slice(24, 16);
        var scopeId = BinaryPrimitives.ReadUInt32LittleEndian(row.Slice(40, 4));
        var remote = new IPAddress(remoteBytes, scopeId);
        var remotePort = BinaryPrimitives.ReadUInt16BigEndian(row.Slice(44, 2));
        var state = BinaryPrimitives.ReadInt32LittleEndian(row.Slice(48, 4));
        var pid = BinaryPrimitives.ReadInt32LittleEndian(row.Slice(52, 4));
        if (pid <= 0)
        {
            return null;
        }

        return new TcpMetadataObservation(pid, remote, remotePort, "TCP6", now, TryProcessStart(pid), state);
    }

    /// <summary>
    /// Returns null when the process has exited or cannot be queried, so the row is still reported
    /// without a start time.
    /// </summary>
    private static long? TryProcessStart(int pid)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            return process.StartTime.ToUniversalTime().Ticks;
        }
        catch
        {
            return null;
        }
    }
}
