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
    NotServed,

    // The names the pages use for the same reaches.
    Forbidden = Refused,
    Unauthenticated = SignedOut,
    SignInRequired = SignedOut,
    NoEdition = SignedOut,
    EditionUnknown = Failed,
    Unknown = Failed,
    Unserved = NotServed
}
