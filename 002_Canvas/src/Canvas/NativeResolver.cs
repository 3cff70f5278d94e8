/*
 * Makes this assembly's DllImports named SDL2 or openal load the library file sitting next to the
 * app first, then fall back to loading that file name through the system search; Install registers
 * the resolver once.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Canvas;

// SDL2·OpenAL 네이티브 라이브러리를 앱 폴더의 dylib에서 먼저 찾는다.
internal static class NativeResolver
{
    private static bool installed;

    public static void Install()
    {
        if (installed) return;
        installed = true;
        NativeLibrary.SetDllImportResolver(typeof(NativeResolver).Assembly, ResolveNativeLibrary);
    }

    private static nint ResolveNativeLibrary(string libraryName, Assembly assembly, DllImportSearchPath? searchPath)
    {
        string? fileName = libraryName switch
        {
            "SDL2" => OperatingSystem.IsLinux() ? "libSDL2-2.0.so.0" : "libSDL2-2.0.0.dylib",
            "openal" => "libopenal.dylib",
            _ => null,
        };
        // Returning zero for every other name leaves those libraries to the runtime's default
        // lookup.
        if (fileName == null) return nint.Zero;

        var bundledPath = Path.Combine(AppContext.BaseDirectory, fileName);
        if (File.Exists(bundledPath) && NativeLibrary.TryLoad(bundledPath, out var handle)) return handle;
        if (!NativeLibrary.TryLoad(fileName, out handle)) return nint.Zero;
        return handle;
    }
}
