/*
 * Declares nine enums of named integer constants, one of them a bit-flag set; they carry no
 * behavior, shared state or required call order.
 */
using System;

namespace Codes;

public enum Direction
{
    Back = 0,
    Forward = 1
}

public enum Phase
{
    Empty = 0,
    Loading = 1,
    Loaded = 2,
    Failed = 3
}

public enum Priority
{
    Default = 0,
    Custom = 1,
    Fixed = 2
}

/// <summary>
/// Each member is one bit, so values combine with bitwise OR; for example, ReadAccess | WriteAccess
/// is 3.
/// </summary>
[Flags]
public enum Permissions
{
    ReadAccess = 1,
    WriteAccess = 2,
    ExecuteAccess = 4,
    DeleteAccess = 16,
    ListAccess = 32,
    ShareAccess = 64,
    AdminAccess = 256,
    AuditAccess = 512,
    LockAccess = 1024,
    SealAccess = 2048,
    HideAccess = 4096,
    ArchiveAccess = 8192,
    CompressAccess = 16384,
    EncryptAccess = 32768,
    BackupAccess = 65536,
    RestoreAccess = 131072,
    SyncAccess = 262144
}

public enum Switch
{
    Off = 0,
    On = 1
}

/// <summary>
/// Several names share a value, so they compare equal and a stored value cannot show which name was
/// used; for example, First, Second and Third are all 16.
/// </summary>
public enum Stride
{
    Zero = 0,
    First = 16,
    Second = 16,
    Third = 16,
    Fourth = 32,
    Fifth = 48,
    Sixth = 48,
    Seventh = 64,
    Eighth = 64
}

public enum Level
{
    Idle = 0,
    Starting = 1,
    Running = 2,
    Pausing = 3,
    Stopped = 4
}

public enum Mode
{
    None = 0,
    Active = 1,
    Inactive = 2
}

public enum Status
{
    Alpha = 0,
    Beta = 1,
    Gamma = 2,
    Delta = 3,
    Epsilon = 4,
    Zeta = 5,
    Eta = 6,
    Theta = 7,
    Iota = 8
}
