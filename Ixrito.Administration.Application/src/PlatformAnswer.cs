using System;

namespace Ixrito.Administration.Application;

// The shape of an answer obtained FROM another system. Every port other
// than Entra follows the same housekeeping: a single HTTP hop -- no query
// encoding, no pagination, no retry -- plus this normalisation into one
// vocabulary. A caller that receives PlatformAnswer needs no knowledge of
// the service behind the port: Reach says whether THE SYSTEM ANSWERED at
// all, and Value / Detail say what it said.
//
// Result<T> would draw the wrong line. "Unreachable" is a perfectly valid
// answer here --- the governance element is there to show exactly that an
// absence --- so a transport outcome travels as data, never as an exception
// a handler place throws or converts. Only NotServed is a statement about OUR
// system (nobody knows this audience, SSR renders a fault), not a property of
// theirs.
//
// REACH IS NOT THE AUDIENCE. "Answered" means the call completed at HTTP
// level: Entra handed back a tenant_id, a ZITADEL build reported its domain,
// the stack carried a request all the way through. That is the only thing
// reach can claim. Whether someone is actually valid, unknown, or Invited a
// member is a question for the audience -- some yes/no projection, the
// platform's own typed outcome for that principal, or nothing at all; a
// platform that cannot classify returns NullOutcome. Neither the platform nor
// a port should be read as judging that.
//
// Family abstractions decide whether "Unreachable" is a URI / HTTPS / DNS
// conversion, a gRPC status + channel-state conversion, a generic
// transport-unavailable flag, or a current-auth-state-unavailable flag.
// NOTHING above a port decides how the platform spells it.
//
// SignedOut and Failed are listed here from the start rather than added when
// the first platform needs them: a vocabulary that grows a literal per
// platform is no vocabulary. Today only ZITADEL produces them (its dotnet
// SDK raises SignedOut); they exist precisely so that an Auth0 or Firebase
// port, which will have neither notion, doesn't have to invent one.
public sealed record PlatformAnswer<T>(PlatformReach Reach, T Value, string? Detail)
{
  /// <summary>
  /// Only Answered counts here; every other reach, NotServed included, yields false, and then Value
  /// must not be read.
  /// </summary>
  public bool IsAnswered => Reach == PlatformReach.Answered;

  /// <summary>
  /// This is the only factory that sets Answered and the only one that leaves Detail null, so a
  /// reply built here always holds a value of T.
  /// </summary>
  public static PlatformAnswer<T> Ok(T value) => new(PlatformReach.Answered, value, null);
  /// <summary>
  /// The non-answered factories store default! as Value: null for a reference T despite its
  /// non-nullable type, and the zero value for a value type. Detail holds the reason in place of a
  /// payload.
  /// </summary>
  public static PlatformAnswer<T> Unreachable(string detail) => new(PlatformReach.Unreachable, default!, detail);
  public static PlatformAnswer<T> Refused(string detail) => new(PlatformReach.Refused, default!, detail);
  public static PlatformAnswer<T> SignedOut(string detail) => new(PlatformReach.SignedOut, default!, detail);
  public static PlatformAnswer<T> Failed(string detail) => new(PlatformReach.Failed, default!, detail);
  public static PlatformAnswer<T> NotServed(string detail) => new(PlatformReach.NotServed, default!, detail);

  // A non-answered reply carries no payload whatever its type, so retyping is
  // a statement about no data. Anything answered must be MAPPED instead.
  public PlatformAnswer<TOther> As<TOther>() =>
    IsAnswered
      ? throw new InvalidOperationException("An answered value cannot change type; map it instead.")
      : new PlatformAnswer<TOther>(Reach, default!, Detail);
}
