/*
 * Checks a file's Windows signature through WinVerifyTrust and requires its signing certificate to
 * have an expected SHA-256 thumbprint, throwing CryptographicException on any failure. Verify
 * marshals the file description into unmanaged memory, verifies with state kept, walks the
 * provider data to the first signer's first certificate, and hashes its encoded bytes. The private
 * structs mirror only the leading fields of the native structures the pointers lead to.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Security.Cryptography.X509Certificates;

namespace Valnetec.Infrastructure.Services;

public static class WindowsPublisherVerifier
{
    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern int WinVerifyTrust(IntPtr hwnd, in Guid actionId, ref WinTrustData data);

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern IntPtr WTHelperProvDataFromStateData(IntPtr stateData);

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern IntPtr WTHelperGetProvSignerFromChain(IntPtr providerData, uint signerIndex, [MarshalAs(UnmanagedType.Bool)] bool counterSigner, uint counterSignerIndex);

    private static readonly Guid Action = new("00AAC56B-CD44-11D0-8CC2-00C04FC295EE");

    public static void Verify(string filePath, string expectedSha256Thumbprint, bool cacheOnly = false)
    {
        // Spaces are removed and case unified, so "ab cd ..." is accepted; exactly 64 hex
        // characters, i.e. 32 bytes, are required.
        var expected = expectedSha256Thumbprint.Replace(" ", "").ToUpperInvariant();
        if (expected.Length != 64 || !expected.All(Uri.IsHexDigit))
            throw new CryptographicException("Сертификат издателя не подтверждён. Настройте SHA-256 отпечаток сертификата владельца выпуска.");
        var fileInfo = new WinTrustFileInfo { Size = (uint)Marshal.SizeOf<WinTrustFileInfo>(), FilePath = filePath };
        var fileInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>());
        try
        {
            Marshal.StructureToPtr(fileInfo, fileInfoPtr, false);
            // With cacheOnly set, 0x1000 is added to the provider flags (0x80 | 0x1000 = 0x1080);
            // every other field is the same.
            var data = new WinTrustData
            {
                Size = (uint)Marshal.SizeOf<WinTrustData>(),
                UiChoice = 2,
                RevocationChecks = 1u,
                UnionChoice = 1,
                FileInfo = fileInfoPtr,
                StateAction = 1,
                ProviderFlags = cacheOnly ? 0x1080u : 0x80u
            };
            try
            {
                // Any nonzero result counts as failure and is shown in hex; this call fills
                // StateData, which the lines below read.
                var result = WinVerifyTrust(new IntPtr(-1), in Action, ref data);
                if (result != 0) throw new CryptographicException($"Подпись Windows файла не подтверждена (0x{result:X8}). Неподписанный файл использовать нельзя.");
                var provider = WTHelperProvDataFromStateData(data.StateData);
                if (provider == IntPtr.Zero) throw new CryptographicException("Windows не вернул данные издателя.");
                var signer = WTHelperGetProvSignerFromChain(provider, 0, false, 0);
                if (signer == IntPtr.Zero) throw new CryptographicException("Windows не вернул данные издателя.");
                var signerInfo = Marshal.PtrToStructure<ProviderSignerPrefix>(signer);
                if (signerInfo.CertificateCount == 0 || signerInfo.Certificates == IntPtr.Zero)
                    throw new CryptographicException("Сертификат издателя отсутствует.");
                var providerCertificate = Marshal.PtrToStructure<ProviderCertificatePrefix>(signerInfo.Certificates);
                var contextStruct = Marshal.PtrToStructure<CertificateContextPrefix>(providerCertificate.CertificateContext);
                // Bounding the size before allocating keeps a zero or oversized length read from
                // native memory from creating an empty or huge array; the cap is 131072 bytes.
                if (contextStruct.EncodedSize is 0 or > 128 * 1024) throw new CryptographicException("Размер сертификата недопустим.");
                var encoded = new byte[(int)contextStruct.EncodedSize];
                Marshal.Copy(contextStruct.Encoded, encoded, 0, encoded.Length);
                using var cert = X509CertificateLoader.LoadCertificate(encoded);
                // Compares the raw 32 bytes in fixed time; Convert.FromHexString reads the
                // upper-cased string built above.
                if (!CryptographicOperations.FixedTimeEquals(
                        Convert.FromHexString(expected),
                        cert.GetCertHash(HashAlgorithmName.SHA256)))
                    throw new CryptographicException("Сертификат установщика не совпадает с доверенным издателем VALNETEC.");
            }
            finally
            {
                // Runs on every exit, including throws, passing StateData from the first call back
                // with a different StateAction so the state kept by verification is released; the
                // return value is ignored.
                data.StateAction = 2;
                WinVerifyTrust(new IntPtr(-1), in Action, ref data);
            }
        }
        finally
        {
            // DestroyStructure frees the FilePath string that StructureToPtr allocated and must
            // come before FreeHGlobal releases the block holding its pointer.
            Marshal.DestroyStructure<WinTrustFileInfo>(fileInfoPtr);
            Marshal.FreeHGlobal(fileInfoPtr);
        }
    }

    /// <summary>
    /// Field order must match the start of the native certificate context, since Encoded and
    /// EncodedSize are read through it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct CertificateContextPrefix
    {
        public uint Encoding;
        public IntPtr Encoded;
        public uint EncodedSize;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ProviderCertificatePrefix
    {
        public uint Size;
        public IntPtr CertificateContext;
    }

    /// <summary>
    /// Removing VerifiedUtc would shift CertificateCount and Certificates to the wrong offsets.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ProviderSignerPrefix
    {
        public uint Size;
        // Kept as the CryptoAPI FILETIME pair (not DateTime) to match WinTrust's native prefix exactly.
#pragma warning disable CS0649
        public System.Runtime.InteropServices.ComTypes.FILETIME VerifiedUtc;
#pragma warning restore CS0649
        public uint CertificateCount;
        public IntPtr Certificates;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustData
    {
        public uint Size;
        public IntPtr PolicyCallbackData;
        public IntPtr SipClientData;
        public uint UiChoice;
        public uint RevocationChecks;
        public uint UnionChoice;
        public IntPtr FileInfo;
        public uint StateAction;
        public IntPtr StateData;
        [MarshalAs(UnmanagedType.LPWStr)] public string? UrlReference;
        public uint ProviderFlags;
        public uint UiContext;
        public IntPtr SignatureSettings;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustFileInfo
    {
        public uint Size;
        [MarshalAs(UnmanagedType.LPWStr)] public string FilePath;
        public IntPtr FileHandle;
        public IntPtr KnownSubject;
    }
}
