namespace Ixrito.Administration.Application;

/// <summary>What a platform asks an administrator when something is about to happen that cannot be taken back.</summary>
public sealed record AdminNotice(string Subject, string Body);
