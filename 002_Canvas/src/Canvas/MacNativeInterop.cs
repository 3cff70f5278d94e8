/*
 * Sets the application name shown by macOS in three places: the main bundle's CFBundleName entry,
 * the SDL_APP_NAME environment variable, and NSProcessInfo's process name. Objective-C messages
 * are sent through objc_msgSend with two overloads, one returning a pointer and one taking a
 * pointer argument. Any exception is swallowed, so on failure the name is left as it was.
 */
using System.Runtime.InteropServices;

namespace Canvas;

/// <summary>
/// macOS 에서 메뉴 막대/Dock 에 보이는 앱 이름을 지정한 이름으로 맞춘다.
/// 메인 번들의 CFBundleName, SDL_APP_NAME 환경 변수, NSProcessInfo 의 processName 을 설정한다.
/// </summary>
internal static class MacNativeInterop
{
    const string ObjcLib = "/usr/lib/libobjc.A.dylib";
    const string CoreFoundationLib = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";
    const uint Utf8Encoding = 0x08000100; // kCFStringEncodingUTF8

    [DllImport(ObjcLib, EntryPoint = "objc_getClass")]
    static extern IntPtr ObjcGetClass(string name);

    [DllImport(ObjcLib, EntryPoint = "sel_registerName")]
    static extern IntPtr SelRegisterName(string name);

    [DllImport(ObjcLib, EntryPoint = "objc_msgSend")]
    static extern IntPtr ObjcMsgSend(IntPtr receiver, IntPtr selector);

    [DllImport(ObjcLib, EntryPoint = "objc_msgSend")]
    static extern void ObjcMsgSend(IntPtr receiver, IntPtr selector, IntPtr argument);

    [DllImport(CoreFoundationLib, EntryPoint = "CFStringCreateWithCString")]
    static extern IntPtr CFStringCreateWithCString(IntPtr allocator, string value, uint encoding);

    [DllImport(CoreFoundationLib, EntryPoint = "CFBundleGetMainBundle")]
    static extern IntPtr CFBundleGetMainBundle();

    [DllImport(CoreFoundationLib, EntryPoint = "CFBundleGetInfoDictionary")]
    static extern IntPtr CFBundleGetInfoDictionary(IntPtr bundle);

    [DllImport(CoreFoundationLib, EntryPoint = "CFDictionarySetValue")]
    static extern void CFDictionarySetValue(IntPtr dictionary, IntPtr key, IntPtr value);

    [DllImport("libSystem.dylib", EntryPoint = "setenv")]
    static extern int SetEnv(string name, string value, int overwrite);

    public static void SetProcessName(string name)
    {
        if (!OperatingSystem.IsMacOS()) return;
        try
        {
            IntPtr nameString = CFStringCreateWithCString(IntPtr.Zero, name, Utf8Encoding);
            IntPtr bundle = CFBundleGetMainBundle();

            // The info dictionary is only written when both the main bundle and the name string
            // exist.
            if (bundle != IntPtr.Zero && nameString != IntPtr.Zero)
            {
                IntPtr info = CFBundleGetInfoDictionary(bundle);
                IntPtr key = CFStringCreateWithCString(IntPtr.Zero, "CFBundleName", Utf8Encoding);
                if (info != IntPtr.Zero && key != IntPtr.Zero) CFDictionarySetValue(info, key, nameString);
            }

            // The final argument 1 replaces any existing value of the variable.
            SetEnv("SDL_APP_NAME", name, 1);

            // Loads Foundation so that the NSProcessInfo class is registered before objc_getClass
            // looks it up.
            NativeLibrary.Load("/System/Library/Frameworks/Foundation.framework/Foundation");
            IntPtr processInfoClass = ObjcGetClass("NSProcessInfo");
            if (processInfoClass == IntPtr.Zero) return;
            IntPtr processInfo = ObjcMsgSend(processInfoClass, SelRegisterName("processInfo"));
            // The process name is set from the same CFString used for the bundle entry, so a
            // failed string creation stops here.
            if (processInfo == IntPtr.Zero || nameString == IntPtr.Zero) return;
            ObjcMsgSend(processInfo, SelRegisterName("setProcessName:"), nameString);
        }
        catch { }
    }
}
