/*
 * Keeps login tokens as generic-password items in the macOS keychain, where the service attribute
 * holds a fixed string and the account attribute holds the caller's key. Install sets an instance
 * as Identity2.Session, on macOS only. The Security and CoreFoundation constants are loaded lazily
 * through dlopen and dlsym on first use. Each read, store and delete builds a CFDictionary query
 * with CreateQuery and releases what it created. Reads record whether a false result was an error
 * or only a missing item, and IsLastOperationFailed reports that.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using Canvas;
using Concentus;
using Concentus.Enums;
using Microsoft.Xna.Framework;
using StbImageWriteSharp;

namespace MacInterop
{
// 로그인 토큰의 보안 저장처(맥 키체인)
internal sealed class KeychainTokenStore : TokenStoreBase
{
    private const string service = "com.quavarex.garvinex.token";
    private const string security = "/System/Library/Frameworks/Security.framework/Security";
    private const string coreFoundation = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";
    private const int RTLD_NOW = 0x2;
    private const int errSecItemNotFound = -25300;
    private const uint kCFStringEncodingUTF8 = 0x08000100u;

    /// <summary>
    /// loaded makes LoadApi do its lookup once; available keeps the result, so a failed load is
    /// never retried.
    /// </summary>
    private static bool loaded, available;
    private static nint kSecClass, kSecClassGenericPassword, kSecAttrService;
    private static nint kSecAttrAccount, kSecValueData;
    private static nint kSecReturnData, kSecMatchLimit, kSecMatchLimitOne;
    private static nint kCFBooleanTrue, kCFTypeDictionaryKeyCallBacks, kCFTypeDictionaryValueCallBacks;
    /// <summary>
    /// Set only by TryGetPassword: false after a success or a plain not-found, true after every
    /// other failure.
    /// </summary>
    private bool lastOperationFailed;

    [DllImport(security)]
    private static extern int SecItemCopyMatching(nint query, out nint result);
    [DllImport(security)]
    private static extern int SecItemAdd(nint attributes, nint result);
    [DllImport(security)]
    private static extern int SecItemDelete(nint query);
    [DllImport(coreFoundation)]
    private static extern nint CFStringCreateWithBytes(
        nint allocator, byte[] bytes, nint length, uint encoding,
        [MarshalAs(UnmanagedType.I1)] bool externalFormat);
    [DllImport(coreFoundation)]
    private static extern nint CFDataCreate(nint allocator, byte[] bytes, nint length);
    [DllImport(coreFoundation)]
    private static extern nint CFDataGetLength(nint data);
    [DllImport(coreFoundation)]
    private static extern nint CFDataGetBytePtr(nint data);
    [DllImport(coreFoundation)]
    private static extern nint CFDataGetTypeID();
    [DllImport(coreFoundation)]
    private static extern nint CFGetTypeID(nint value);
    [DllImport(coreFoundation)]
    private static extern nint CFDictionaryCreate(
        nint allocator, nint[] keys, nint[] values, nint count, nint keyCallbacks, nint valueCallbacks);
    [DllImport(coreFoundation)]
    private static extern void CFRelease(nint value);
    [DllImport("/usr/lib/libSystem.dylib")]
    private static extern nint dlopen(string path, int mode);
    [DllImport("/usr/lib/libSystem.dylib")]
    private static extern nint dlsym(nint handle, string symbol);

    public static void Install()
    {
        if (!OperatingSystem.IsMacOS()) return;
        Identity2.Session = new KeychainTokenStore();
    }

    private static bool LoadApi()
    {
        if (loaded) return available;
        loaded = true;
        try
        {
            var securityHandle = dlopen(security, RTLD_NOW);
            var foundationHandle = dlopen(coreFoundation, RTLD_NOW);
            if (securityHandle == nint.Zero || foundationHandle == nint.Zero) return false;
            // These kSec names are exported as global variables holding CFString pointers, so
            // ReadConstant dereferences each symbol address. The two dictionary callback structs
            // are used by address, which is why they come straight from dlsym.
            kSecClass = ReadConstant(securityHandle, "kSecClass");
            kSecClassGenericPassword = ReadConstant(securityHandle, "kSecClassGenericPassword");
            kSecAttrService = ReadConstant(securityHandle, "kSecAttrService");
            kSecAttrAccount = ReadConstant(securityHandle, "kSecAttrAccount");
            kSecValueData = ReadConstant(securityHandle, "kSecValueData");
            kSecReturnData = ReadConstant(securityHandle, "kSecReturnData");
            kSecMatchLimit = ReadConstant(securityHandle, "kSecMatchLimit");
            kSecMatchLimitOne = ReadConstant(securityHandle, "kSecMatchLimitOne");
            kCFBooleanTrue = ReadConstant(foundationHandle, "kCFBooleanTrue");
            kCFTypeDictionaryKeyCallBacks = dlsym(foundationHandle, "kCFTypeDictionaryKeyCallBacks");
            kCFTypeDictionaryValueCallBacks = dlsym(foundationHandle, "kCFTypeDictionaryValueCallBacks");
            // All eleven values must be nonzero; if any is missing, the store stays unavailable
            // for the rest of the process.
            available = kSecClass != nint.Zero && kSecClassGenericPassword != nint.Zero &&
                kSecAttrService != nint.Zero && kSecAttrAccount != nint.Zero &&
                kSecValueData != nint.Zero && kSecReturnData != nint.Zero &&
                kSecMatchLimit != nint.Zero && kSecMatchLimitOne != nint.Zero &&
                kCFBooleanTrue != nint.Zero && kCFTypeDictionaryKeyCallBacks != nint.Zero &&
                kCFTypeDictionaryValueCallBacks != nint.Zero;
            return available;
        }
        catch { return false; }
    }

    private static nint ReadConstant(nint handle, string name)
    {
        var symbol = dlsym(handle, name);
        // Returns zero when the symbol is absent, otherwise the pointer stored at the symbol's
        // address.
        return symbol == nint.Zero ? nint.Zero : Marshal.ReadIntPtr(symbol);
    }

    private static nint CreateString(string text)
    {
        // The byte count of the UTF-8 encoding, not the character count, is passed as the length.
        var bytes = Encoding.UTF8.GetBytes(text);
        return CFStringCreateWithBytes(
            nint.Zero, bytes, bytes.Length, kCFStringEncodingUTF8, false);
    }

    /// <summary>
    /// Returns a new dictionary that the caller must release, or zero if either string can't be
    /// created. With read set, it adds return-data and match-one entries for a lookup. A nonzero
    /// data pointer adds the value entry used when adding an item.
    /// </summary>
    private static nint CreateQuery(string key, bool read, nint data)
    {
        nint account = nint.Zero, baseQuery = nint.Zero;
        try
        {
            account = CreateString(service);
            baseQuery = CreateString(key);
            if (account == nint.Zero || baseQuery == nint.Zero) return nint.Zero;
            var keys = new List<nint> { kSecClass, kSecAttrService, kSecAttrAccount };
            var values = new List<nint> { kSecClassGenericPassword, account, baseQuery };
            if (read)
            {
                keys.Add(kSecReturnData);
                values.Add(kCFBooleanTrue);
                keys.Add(kSecMatchLimit);
                values.Add(kSecMatchLimitOne);
            }
            if (data != nint.Zero)
            {
                keys.Add(kSecValueData);
                values.Add(data);
            }
            // The CFType callbacks retain keys and values, which is why both strings can be
            // released in finally right after the dictionary is built.
            return CFDictionaryCreate(
                nint.Zero, keys.ToArray(), values.ToArray(), keys.Count,
                kCFTypeDictionaryKeyCallBacks, kCFTypeDictionaryValueCallBacks);
        }
        finally
        {
            if (account != nint.Zero) CFRelease(account);
            if (baseQuery != nint.Zero) CFRelease(baseQuery);
        }
    }

    public bool IsLastOperationFailed() => lastOperationFailed;

    public bool TryGetPassword(string key, out string value)
    {
        // value stays empty on every false return.
        value = "";
        lastOperationFailed = false;
        if (!LoadApi())
        {
            lastOperationFailed = true;
            return false;
        }
        nint query = nint.Zero;
        try
        {
            query = CreateQuery(key, true, nint.Zero);
            if (query == nint.Zero)
            {
                lastOperationFailed = true;
                return false;
            }
            var status = SecItemCopyMatching(query, out var result);
            // A missing item returns false without setting the failure flag, so callers can tell
            // "nothing stored" apart from a keychain error.
            if (status == errSecItemNotFound) return false;
            if (status != 0 || result == nint.Zero)
            {
                lastOperationFailed = true;
                return false;
            }
            try
            {
                // A result that is not CFData, empty data, or text that trims to nothing all count
                // as failures.
                if (CFGetTypeID(result) != CFDataGetTypeID())
                {
                    lastOperationFailed = true;
                    return false;
                }
                var length = (int)CFDataGetLength(result);
                if (length <= 0)
                {
                    lastOperationFailed = true;
                    return false;
                }
                var bytes = new byte[length];
                Marshal.Copy(CFDataGetBytePtr(result), bytes, 0, length);
                // Bytes are decoded as UTF-8 and trimmed of surrounding whitespace before the
                // emptiness check.
                value = Encoding.UTF8.GetString(bytes).Trim();
                if (value.Length > 0) return true;
                lastOperationFailed = true;
                return false;
            }
            finally { CFRelease(result); }
        }
        catch
        {
            lastOperationFailed = true;
            return false;
        }
        finally
        {
            if (query != nint.Zero) CFRelease(query);
        }
    }

    public bool StorePassword(string key, string value)
    {
        // StorePassword leaves lastOperationFailed unchanged; its outcome is only the return
        // value.
        if (!LoadApi()) return false;
        nint data = nint.Zero, query = nint.Zero;
        try
        {
            // Any existing item for this key is removed first so SecItemAdd doesn't meet a
            // duplicate; the delete's outcome is ignored.
            DeletePassword(key);
            var bytes = Encoding.UTF8.GetBytes(value);
            data = CFDataCreate(nint.Zero, bytes, bytes.Length);
            if (data == nint.Zero) return false;
            query = CreateQuery(key, false, data);
            if (query == nint.Zero) return false;
            // True only when SecItemAdd returns 0 (errSecSuccess).
            return SecItemAdd(query, nint.Zero) == 0;
        }
        catch { return false; }
        finally
        {
            if (query != nint.Zero) CFRelease(query);
            if (data != nint.Zero) CFRelease(data);
        }
    }

    public void DeletePassword(string key)
    {
        // Does nothing when the API failed to load, and swallows errors from the delete.
        if (!LoadApi()) return;
        nint query = nint.Zero;
        try
        {
            query = CreateQuery(key, false, nint.Zero);
            // This query has no match limit, so it covers every item with this service and
            // account.
            if (query != nint.Zero) SecItemDelete(query);
        }
        catch {}
        finally
        {
            if (query != nint.Zero) CFRelease(query);
        }
    }
}
}
