/*
 * Event argument types that carry a source control, a source with a name, a rectangle, or a
 * request with target, id, attempt count and scroll mode; each exposes its constructor values
 * through read-only properties.
 */
using System;
using Codes;
using Imaging;

namespace App.Layout;

public class ContentEventArgs(ControlBase source) : EventArgs
{
    private readonly ControlBase _source = source;
    public ControlBase Source => _source;
}

/// <summary>
/// When no mode is passed, Mode is ScrollOrientation.Instant.
/// </summary>
public class RequestEventArgs(Status target, int id, int attempts, ScrollOrientation mode = ScrollOrientation.Instant)
    : EventArgs
{
    private readonly Status _target = target;
    private readonly int _id = id;
    private int _attempts = attempts;
    private readonly ScrollOrientation _mode = mode;
    public Status Target => _target;
    public int Id => _id;
    public int Attempts => _attempts;

    /// <summary>
    /// Replaces the attempt count with no range check, so anyone holding this instance sees the new
    /// value.
    /// </summary>
    public void SetAttempts(int value)
    {
        _attempts = value;
    }

    public ScrollOrientation Mode => _mode;
}

public class NamedEventArgs(ControlBase source, string name) : EventArgs
{
    private readonly ControlBase _source = source;
    private readonly string _name = name;
    public ControlBase Source => _source;
    public string Name => _name;
}

public class BoundsEventArgs(System.Drawing.Rectangle bounds) : EventArgs
{
    private readonly System.Drawing.Rectangle _bounds = bounds;
    public System.Drawing.Rectangle Bounds => _bounds;
}
