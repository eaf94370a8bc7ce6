/*
 * Checks a binary's Authenticode signature the way Windows does (WinVerifyTrust with the generic
 * verify action) and that the signing certificate's simple name is the expected publisher. Any
 * failure, or a check that cannot run, answers false.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using Zalvivia.UpdateEngine;

namespace Zalvivia.Updater;

internal sealed class AuthenticodeVerifier : IAuthenticodeVerifier
{
    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    public Task<bool> VerifyAsync(string path, string expectedPublisher, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        try
        {
            if (!IsTrusted(path)) return Task.FromResult(false);
            // X509CertificateLoader cannot read the signer of a signed file; this call still can.
#pragma warning disable SYSLIB0057
            using var signer = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
#pragma warning restore SYSLIB0057
            return Task.FromResult(string.Equals(signer.GetNameInfo(X509NameType.SimpleName, false), expectedPublisher, StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return Task.FromResult(false);
        }
    }

    private static bool IsTrusted(string path)
    {
        var filePath = Marshal.StringToHGlobalUni(path);
        var fileInfo = Marshal.AllocHGlobal(Marshal.SizeOf<FileInfo>());
        try
        {
            Marshal.StructureToPtr(new FileInfo { Size = (uint)Marshal.SizeOf<FileInfo>(), FilePath = filePath }, fileInfo, false);
            // No UI, no revocation lookup, the file union choice, and no state kept after the call.
            var data = new TrustData { Size = (uint)Marshal.SizeOf<TrustData>(), UiChoice = 2, UnionChoice = 1, File = fileInfo };
            var action = GenericVerifyV2;
            return WinVerifyTrust(new IntPtr(-1), ref action, ref data) == 0;
        }
        finally
        {
            Marshal.FreeHGlobal(fileInfo);
            Marshal.FreeHGlobal(filePath);
        }
    }

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern int WinVerifyTrust(IntPtr window, ref Guid action, ref TrustData data);

    [StructLayout(LayoutKind.Sequential)]
    private struct FileInfo
    {
        public uint Size;
        public IntPtr FilePath;
        public IntPtr FileHandle;
        public IntPtr KnownSubject;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct TrustData
    {
        public uint Size;
        public IntPtr PolicyCallbackData;
        public IntPtr SipClientData;
        public uint UiChoice;
        public uint RevocationChecks;
        public uint UnionChoice;
        public IntPtr File;
        public uint StateAction;
        public IntPtr StateData;
        public IntPtr UrlReference;
        public uint ProviderFlags;
        public uint UiContext;
        public IntPtr SignatureSettings;
    }
}
