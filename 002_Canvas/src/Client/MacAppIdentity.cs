/*
 * Applies one name through three routes in order: the main bundle's info dictionary, the
 * SDL_APP_NAME environment variable, and NSProcessInfo via Objective-C messaging. The same
 * CFString serves the bundle entry and the process name, so if its creation fails both are skipped
 * while the variable is still set. Any exception, such as a library that cannot be loaded, ends
 * the method silently and skips the remaining steps.
 */
using System;
using System.Runtime.InteropServices;

namespace Client;

/// <summary>
/// macOS only: sets the bundle name, SDL_APP_NAME and the process name shown by the system.
/// </summary>
internal static class MacAppIdentity
{
    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_getClass")]
    private static extern nint GetClass(string name);

    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "sel_registerName")]
    private static extern nint RegisterSelector(string selector);

    /// <summary>
    /// Two signatures bind the same objc_msgSend entry point: one returns a pointer, the other
    /// passes one pointer argument and returns nothing.
    /// </summary>
    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    private static extern nint MsgSend(nint receiver, nint selector);

    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    private static extern void MsgSendVoid(nint receiver, nint selector, nint arg);

    [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", CharSet = CharSet.Ansi, EntryPoint = "CFStringCreateWithCString", BestFitMapping = false)]
    private static extern nint CFStringCreateWithCString(nint allocator, string cStr, uint encoding);

    [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", EntryPoint = "CFBundleGetMainBundle")]
    private static extern nint CFBundleGetMainBundle();

    [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", EntryPoint = "CFBundleGetInfoDictionary")]
    private static extern nint CFBundleGetInfoDictionary(nint bundle);

    [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", EntryPoint = "CFDictionarySetValue")]
    private static extern void CFDictionarySetValue(nint dict, nint key, nint value);

    [DllImport("libSystem.dylib", EntryPoint = "setenv")]
    private static extern int Setenv(string name, string value, int overwrite);

    public static void ApplyProcessName(string name)
    {
        if (!OperatingSystem.IsMacOS())
        {
            return;
        }
        try
        {
            nint nameString = CFStringCreateWithCString(nint.Zero, name, 134217984u);
            nint mainBundle = CFBundleGetMainBundle();
            if (mainBundle != nint.Zero && nameString != nint.Zero)
            {
                // Writes into the dictionary held in memory for this process; the bundle on disk
                // is not changed.
                nint infoDictionary = CFBundleGetInfoDictionary(mainBundle);
                nint bundleNameKey = CFStringCreateWithCString(nint.Zero, "CFBundleName", 134217984u);
                if (infoDictionary != nint.Zero && bundleNameKey != nint.Zero)
                {
                    CFDictionarySetValue(infoDictionary, bundleNameKey, nameString);
                }
            }
            // Overwrite flag 1 replaces any value already set.
            Setenv("SDL_APP_NAME", name, 1);
            // Loads Foundation so objc_getClass can find NSProcessInfo, which lives in that
            // framework.
            NativeLibrary.Load("/System/Library/Frameworks/Foundation.framework/Foundation");
            nint processInfoClass = GetClass("NSProcessInfo");
            if (processInfoClass == nint.Zero)
            {
                return;
            }
            // processInfo returns the shared NSProcessInfo object for this process.
            nint processInfo = MsgSend(processInfoClass, RegisterSelector("processInfo"));
            if (processInfo == nint.Zero || nameString == nint.Zero)
            {
                return;
            }
            // setProcessName: expects an NSString; a CFString can be passed because the two types
            // are toll-free bridged.
            MsgSendVoid(processInfo, RegisterSelector("setProcessName:"), nameString);
        }
        catch
        {
        }
    }
}
