/*
 * Reads JSON properties with defaults, records each asset key only once, reports the launch and
 * sends crash events to OnUnhandledCrash. The string readers return "" and the number reader
 * returns 0 when a field is absent.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;
using Models;

namespace Client;

public partial class MainGame
{
    private void RecordOnce(string name, int index, ref LoadContext context)
    {
        // For name "tile" and index 3 the key is "tile:3". loggedKeys.Add returns false on a
        // repeat, so A runs only once per key.
        string key = $"{name}:{index}";
        if (loggedKeys.Add(key))
        {
            context.Assets[key] = A(name, index);
        }
    }

    private static long ReadLongProperty(string name, ref BoardMessage message)
    {
        if (!message.Value.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.Number)
        {
            return 0L;
        }

        // GetInt64 throws if the number does not fit in a long, for example 1.5.
        return value.GetInt64();
    }

    private static string ReadStringOrEmpty(string name, ref BoardMessage message)
    {
        // This reader skips the ValueKind check, so GetString throws for numbers and objects; a
        // JSON null still becomes "".
        if (!message.Value.TryGetProperty(name, out var value))
        {
            return "";
        }

        return value.GetString() ?? "";
    }

    private void ReportLaunch()
    {
        // If Listener is null the report is skipped, and a null ProcessName is sent as "".
        Listener?.A(ProcessName ?? "", environment, launchPlatform);
    }

    private static string ReadStringProperty(string name, ref ChannelElement channel)
    {
        if (!channel.Element.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String)
        {
            return "";
        }

        return value.GetString() ?? "";
    }

    private void OnUnhandledException(object sender, UnhandledExceptionEventArgs args)
    {
        // Exception objects that are not Exception instances are ignored.
        if (args.ExceptionObject is Exception ex)
        {
            this.OnUnhandledCrash("crash", ex, args.IsTerminating);
        }
    }

    private void OnUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs args)
    {
        this.OnUnhandledCrash("unobserved", args.Exception, false);
        // Marking the exception as observed stops the runtime from escalating it after the crash
        // handler has run.
        args.SetObserved();
    }

    /// <summary>
    /// This Win32 call returns the thread that owns the window and writes the owning process id to
    /// the out parameter.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")]
    private static extern uint GetWindowThreadProcessId(nint p0, out uint p1);
}
