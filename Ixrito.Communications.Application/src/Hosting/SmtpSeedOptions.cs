namespace Ixrito.Communications.Application.Hosting;

/// <summary>
/// The default SMTP relay — read from the environment so nothing is committed.
/// </summary>
public sealed record SmtpSeedOptions(string Host, int Port, string Username, string FromAddress, string SecretName)
{
    public const string HostVar = "IXRITO_SMTP_HOST";
    public const string PortVar = "IXRITO_SMTP_PORT";
    public const string UsernameVar = "IXRITO_SMTP_USERNAME";
    public const string FromVar = "IXRITO_SMTP_FROM";
    public const string SecretVar = "IXRITO_SMTP_SECRET";

    /// <summary>The relay to seed, or <c>null</c> when the required variables aren't set.</summary>
    public static SmtpSeedOptions? FromEnvironment()
    {
        var host = Environment.GetEnvironmentVariable(HostVar);
        var from = Environment.GetEnvironmentVariable(FromVar);
        var secret = Environment.GetEnvironmentVariable(SecretVar);
        // Host, sender and secret are all required; a blank or whitespace-only value counts as
        // unset. Username is optional.
        if (string.IsNullOrWhiteSpace(host) || string.IsNullOrWhiteSpace(from) || string.IsNullOrWhiteSpace(secret))
            return null;

        // A missing, non-numeric, zero or negative port falls back to 587.
        var port = int.TryParse(Environment.GetEnvironmentVariable(PortVar), out var parsedPort) && parsedPort > 0 ? parsedPort : 587;
        // An unset username becomes an empty string, never null.
        return new SmtpSeedOptions(host.Trim(), port,
            Environment.GetEnvironmentVariable(UsernameVar)?.Trim() ?? "", from.Trim(), secret.Trim());
    }
}
