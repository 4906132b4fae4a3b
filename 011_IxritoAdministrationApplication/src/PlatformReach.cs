using System.Text.Json.Serialization;

namespace Ixrito.Administration.Application;

/// <summary>
/// Answered is the only value meaning the platform replied with data.
/// </summary>
public enum PlatformReach
{
    Answered,
    Unreachable,
    Refused,
    SignedOut,
    Failed,
    NotServed
}
