/*
 * Decides whether a file carries a signature Windows trusts, and names the signer. Check first
 * asks WinVerifyTrust about a signature embedded in the file. If that fails, CheckCatalog hashes
 * the file with a catalog admin context, finds a catalog that lists that hash, and calls Verify
 * again in catalog mode with the same context. Verify builds the WINTRUST_DATA request in
 * unmanaged memory that it frees itself, and reads the signer name before it closes the
 * verification state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace JalroLia.Core.Startup;

/// <summary>
/// Whether a file is signed, by whom, and whether Windows actually trusts it. Needed because a file being signed
/// isn't the end of the story: code signing certificates get stolen and abused all the time.
/// </summary>
public static class Authenticode
{
    /// <summary>
    /// These are sent as raw integers inside WINTRUST_DATA, so each must equal the matching
    /// wintrust value.
    /// </summary>
    private const uint WTD_UI_NONE = 2;
    private const uint WTD_CHOICE_FILE = 1;
    private const uint WTD_CHOICE_CATALOG = 2;
    private const uint WTD_STATEACTION_VERIFY = 1;
    private const uint WTD_STATEACTION_CLOSE = 2;
    private const uint WTD_REVOKE_WHOLECHAIN = 1;
    private const uint WTD_REVOCATION_CHECK_CHAIN_EXCLUDE_ROOT = 0x80;

    // INVALID_HANDLE_VALUE tells WinVerifyTrust there is no window to show UI on
    private static readonly nint NoUi = new(-1);

    /// <summary>
    /// The same action identifier is passed by ref to both the verify call and the close call in
    /// Verify.
    /// </summary>
    private static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    /// <summary>
    /// Verify treats only a return of 0 as trusted; any other value is a failure.
    /// </summary>
    [DllImport("wintrust.dll", EntryPoint = "WinVerifyTrust")]
    private static extern int WinVerifyTrust(nint hwnd, ref Guid action, ref WINTRUST_DATA data);

    /// <summary>
    /// This is only called with state data from a verify call that returned 0.
    /// </summary>
    [DllImport("wintrust.dll", EntryPoint = "WTHelperProvDataFromStateData")]
    private static extern nint WTHelperProvDataFromStateData(nint stateData);

    /// <summary>
    /// Index 0 with counterSigner false asks for the first primary signer.
    /// </summary>
    [DllImport("wintrust.dll", EntryPoint = "WTHelperGetProvSignerFromChain")]
    private static extern nint WTHelperGetProvSignerFromChain(
        nint provData,
        uint signerIndex,
        [MarshalAs(UnmanagedType.Bool)] bool counterSigner,
        uint counterSignerIndex);

    // Catalog files are how Windows signs most system files: one signature over a list of file hashes
    [DllImport("wintrust.dll", EntryPoint = "CryptCATAdminAcquireContext2", CharSet = CharSet.Unicode)]
    private static extern bool CryptCATAdminAcquireContext2(
        out nint catAdmin,
        nint subsystem,
        string? hashAlgorithm,
        nint strongHashPolicy,
        uint flags);

    /// <summary>
    /// This is called twice: once with a null buffer to learn the hash size, then to fill the
    /// buffer.
    /// </summary>
    [DllImport("wintrust.dll", EntryPoint = "CryptCATAdminCalcHashFromFileHandle2")]
    private static extern bool CryptCATAdminCalcHashFromFileHandle2(
        nint catAdmin,
        nint file,
        ref uint hashSize,
        byte[]? hash,
        uint flags);

    /// <summary>
    /// With previous at zero, this returns the first catalog that contains the hash, or zero when
    /// none does.
    /// </summary>
    [DllImport("wintrust.dll", EntryPoint = "CryptCATAdminEnumCatalogFromHash")]
    private static extern nint CryptCATAdminEnumCatalogFromHash(
        nint catAdmin,
        byte[] hash,
        uint hashSize,
        uint flags,
        ref nint previous);

    [DllImport("wintrust.dll", EntryPoint = "CryptCATCatalogInfoFromContext", CharSet = CharSet.Unicode)]
    private static extern bool CryptCATCatalogInfoFromContext(nint catInfo, ref CATALOG_INFO info, uint flags);

    /// <summary>
    /// Each catalog context from the enum call must be released against the admin context that
    /// produced it.
    /// </summary>
    [DllImport("wintrust.dll", EntryPoint = "CryptCATAdminReleaseCatalogContext")]
    private static extern bool CryptCATAdminReleaseCatalogContext(nint catAdmin, nint catInfo, uint flags);

    [DllImport("wintrust.dll", EntryPoint = "CryptCATAdminReleaseContext")]
    private static extern bool CryptCATAdminReleaseContext(nint catAdmin, uint flags);

    /// <summary>
    /// Trusted if Windows says the file hasn't been tampered with, either embedded or via one of its catalogs.
    /// Returns who signed it so you can check they're who you think they are.
    /// </summary>
    public static (bool Trusted, string? SignerName) Check(string path)
    {
        // The embedded signature is checked first, and the catalog lookup runs only if it fails.
        var direct = Verify(path);

        // When the embedded check fails its SignerName is null anyway, so nothing is lost by
        // returning the catalog result.
        return direct.Trusted ? direct : CheckCatalog(path);
    }

    private static (bool Trusted, string? SignerName) CheckCatalog(string path)
    {
        // SHA256 is tried first, and SHA1 only when SHA256 yields no admin context, hash or
        // catalog.
        foreach (var algorithm in new[] { "SHA256", "SHA1" })
        {
            if (!CryptCATAdminAcquireContext2(out var catAdmin, IntPtr.Zero, algorithm, IntPtr.Zero, 0))
            {
                // Not every Windows install ships catalogs for every algorithm
                continue;
            }

            // The finally releases catAdmin on every path, including continue. A return at the
            // Verify call evaluates Verify first, so the context is still open while Verify uses
            // it.
            try
            {
                byte[] hash;
                // The stream is closed once the hash is computed, because the raw handle is only
                // needed for hashing.
                using (var stream = File.OpenRead(path))
                {
                    // The raw handle isn't reference-counted, so it is valid only while the stream
                    // is open.
                    var handle = stream.SafeFileHandle.DangerousGetHandle();
                    uint size = 0;

                    // First call measures the hash, second writes it
                    CryptCATAdminCalcHashFromFileHandle2(catAdmin, handle, ref size, null, 0);
                    hash = new byte[size];
                    // A size of 0 from the measuring call means no hash can be made with this
                    // algorithm.
                    if (size == 0 || !CryptCATAdminCalcHashFromFileHandle2(catAdmin, handle, ref size, hash, 0))
                    {
                        continue;
                    }
                }

                var previous = IntPtr.Zero;
                // Only the first matching catalog is checked. Later catalogs for the same hash are
                // not enumerated.
                var catContext = CryptCATAdminEnumCatalogFromHash(catAdmin, hash, (uint)hash.Length, 0, ref previous);
                if (catContext == IntPtr.Zero)
                {
                    continue;
                }

                try
                {
                    // cbStruct must be set before the call, which fills wszCatalogFile with the
                    // catalog's path.
                    var info = new CATALOG_INFO { cbStruct = (uint)Marshal.SizeOf<CATALOG_INFO>() };
                    if (!CryptCATCatalogInfoFromContext(catContext, ref info, 0))
                    {
                        continue;
                    }

                    return Verify(path, catalogFile: info.wszCatalogFile, hash: hash, catAdmin: catAdmin);
                }
                finally
                {
                    // This runs after Verify has returned.
                    CryptCATAdminReleaseCatalogContext(catAdmin, catContext, 0);
                }
            }
            catch (IOException)
            {
                return (false, null);
            }
            catch (UnauthorizedAccessException)
            {
                return (false, null);
            }
            finally
            {
                CryptCATAdminReleaseContext(catAdmin, 0);
            }
        }

        // This is reached when neither algorithm found a usable catalog.
        return (false, null);
    }

    private static (bool Trusted, string? SignerName) Verify(
        string path,
        string? catalogFile = null,
        byte[]? hash = null,
        nint catAdmin = 0)
    {
        // Every unmanaged block made for the request goes in this list. It is freed only in the
        // finally, after both WinVerifyTrust calls.
        var toFree = new List<nint>();

        // Each string pointer stays valid until the finally, because WINTRUST_DATA refers to it by
        // address.
        nint Unmanaged(string s)
        {
            var ptr = Marshal.StringToHGlobalUni(s);
            toFree.Add(ptr);
            return ptr;
        }

        nint Block<T>(T value) where T : struct
        {
            var ptr = Marshal.AllocHGlobal(Marshal.SizeOf<T>());
            // fDeleteOld is false because the block is freshly allocated and holds no earlier
            // structure.
            Marshal.StructureToPtr(value, ptr, false);
            toFree.Add(ptr);
            return ptr;
        }

        try
        {
            var data = new WINTRUST_DATA
            {
                cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
                dwUIChoice = WTD_UI_NONE,
                // A revoked signing certificate, or one whose revocation can't be looked up, isn't trusted
                fdwRevocationChecks = WTD_REVOKE_WHOLECHAIN,
                dwStateAction = WTD_STATEACTION_VERIFY,
                dwProvFlags = WTD_REVOCATION_CHECK_CHAIN_EXCLUDE_ROOT,
            };

            // With no catalog, the file itself is verified for an embedded signature.
            if (catalogFile is null)
            {
                data.dwUnionChoice = WTD_CHOICE_FILE;
                data.pUnion = Block(new WINTRUST_FILE_INFO
                {
                    cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(),
                    pcwszFilePath = Unmanaged(path),
                });
            }
            else
            {
                // CheckCatalog always passes hash together with catalogFile, so hash is present
                // here.
                var hashPtr = Marshal.AllocHGlobal(hash!.Length);
                toFree.Add(hashPtr);
                Marshal.Copy(hash, 0, hashPtr, hash.Length);

                data.dwUnionChoice = WTD_CHOICE_CATALOG;
                data.pUnion = Block(new WINTRUST_CATALOG_INFO
                {
                    cbStruct = (uint)Marshal.SizeOf<WINTRUST_CATALOG_INFO>(),
                    pcwszCatalogFilePath = Unmanaged(catalogFile),
                    pcwszMemberTag = Unmanaged(Convert.ToHexString(hash)),
                    pcwszMemberFilePath = Unmanaged(path),
                    pbCalculatedFileHash = hashPtr,
                    cbCalculatedFileHash = (uint)hash.Length,
                    hCatAdmin = catAdmin,
                });
            }

            var action = WINTRUST_ACTION_GENERIC_VERIFY_V2;
            // The first call uses WTD_STATEACTION_VERIFY and stores a state handle in
            // data.hWVTStateData.
            var result = WinVerifyTrust(NoUi, ref action, ref data);

            // The signer must be read before the close call, since closing releases the state it
            // is read from.
            string? signer = result == 0 ? SignerName(data.hWVTStateData) : null;

            // Has to run even on failure, or the state block leaks
            data.dwStateAction = WTD_STATEACTION_CLOSE;
            // The close call's return value is ignored. Only the verify result decides trust.
            WinVerifyTrust(NoUi, ref action, ref data);

            return (result == 0, signer);
        }
        finally
        {
            foreach (var ptr in toFree)
            {
                Marshal.FreeHGlobal(ptr);
            }
        }
    }

    private static string? SignerName(nint stateData)
    {
        // This walks from the state handle to the signer and then to the certificate, and any null
        // step yields null.
        var provData = WTHelperProvDataFromStateData(stateData);
        if (provData == IntPtr.Zero)
        {
            return null;
        }

        var signer = WTHelperGetProvSignerFromChain(provData, 0, false, 0);
        if (signer == IntPtr.Zero)
        {
            return null;
        }

        // CRYPT_PROVIDER_SGNR holds a pointer to a CRYPT_PROVIDER_CERT that holds a pointer to the certificate.
        // Offsets follow the Windows SDK layout.
        var provCert = Marshal.ReadIntPtr(signer, 16);
        if (provCert == IntPtr.Zero)
        {
            return null;
        }

        // The certificate pointer is the second pointer-sized field, so it sits at offset 8 in a
        // 64-bit process.
        var certContext = Marshal.ReadIntPtr(provCert, IntPtr.Size);
        if (certContext == IntPtr.Zero)
        {
            return null;
        }

        // The certificate object is disposed after use. The false argument takes the subject name,
        // not the issuer.
        using var cert = new X509Certificate2(certContext);
        return cert.GetNameInfo(X509NameType.SimpleName, false);
    }

    /// <summary>
    /// The path is held inline as a fixed 260-character Unicode buffer, so the struct size matches
    /// the native one.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct CATALOG_INFO
    {
        public uint cbStruct;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string wszCatalogFile;
    }

    /// <summary>
    /// The field order must match the native layout, because the struct is copied to unmanaged
    /// memory and read by address.
    /// </summary>
    private struct WINTRUST_CATALOG_INFO
    {
        public uint cbStruct;
        public uint dwCatalogVersion;
        public nint pcwszCatalogFilePath;
        public nint pcwszMemberTag;
        public nint pcwszMemberFilePath;
        public nint hMemberFile;
        public nint pbCalculatedFileHash;
        public uint cbCalculatedFileHash;
        public nint pcCatalogContext;
        public nint hCatAdmin;
    }

    /// <summary>
    /// This is passed by ref, so the state handle written by the verify call goes back unchanged in
    /// the close call.
    /// </summary>
    private struct WINTRUST_DATA
    {
        public uint cbStruct;
        public nint pPolicyCallbackData;
        public nint pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public nint pUnion;
        public uint dwStateAction;
        public nint hWVTStateData;
        public nint pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public nint pSignatureSettings;
    }

    private struct WINTRUST_FILE_INFO
    {
        public uint cbStruct;
        public nint pcwszFilePath;
        public nint hFile;
        public nint pgKnownSubject;
    }
}
