namespace Ixrito.Administration.Application;

// The two decisions this console makes about platforms, side by side. Each
// side is a PlatformAnswer rather than a record of its own: the reach
// vocabulary already says what a System page must say (NoConfig for Entra,
// NotConfigured for ZITADEL), and minting a per-port answer type would have
// obliged whichever port should have been served least SECOND -- which is the
// one shape that invites delivering a port anyway. One noun serves them all
// and a port present even so reports NotServed.
//
// This is what stops Security being two pages with Entra's name above it. The
// admission choice and the mailbox consent are different KINDS of setting
// (how a first sign-in is admitted, which API the employee is sent to read
// their own mail) and nothing makes a ZITADEL-only install need either. The
// soft force is a within-ZITADEL way of admitting somebody who is not yet in
// it while it can be told who they are; it is not a third platform decision.
public sealed record SecurityOverview(
  PlatformAnswer<SecurityState> Config,
  PlatformAnswer<GraphConsent> Consent)
{
  public string Summary
  {
    get
    {
      // Value is read only once IsAnswered holds, since an unanswered side carries default instead
      // of a payload.
      var mode = Config.IsAnswered
        ? Config.Value.Enforcement ? "Enforcement on" : "Enforcement off"
        : "Enforcement unknown";

      // Enabled is tested before Granted, so Enabled false with Granted true still reads "Graph
      // fallback off".
      var graph = !Consent.IsAnswered ? "Graph consent unknown"
                : !Consent.Value.Enabled ? "Graph fallback off"
                : Consent.Value.Granted ? "Graph consent granted"
                : "Graph consent missing";

      // For example, "Enforcement on · Graph consent missing".
      return $"{mode} · {graph}";
    }
  }
}
