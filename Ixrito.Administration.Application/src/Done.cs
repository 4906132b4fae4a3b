using System;

namespace Ixrito.Administration.Application;

// A PlatformAnswer for a command that returns nothing: "affected", with
// its failure modes unchanged. Void has no value to hang one on.
public readonly record struct Done;
