using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using BriraBex.Application;
using Ixrito.Persistence;

namespace BriraBex;

/// <summary>
/// The start flow behind <see cref="StartScreen"/>: which install this profile connects to, the person
/// signing in to it, and whether the install lets them open this app.
/// </summary>
/// <remarks>
/// The install is found from the address a person types: <c>GET {address}/.well-known/brirabex</c>
/// answers the install's connection (<see cref="InstallConnection"/>), which the profile keeps. Once
/// signed in, the install's platform says whether this person may open this app:
/// <c>GET {ApiUrl}me</c> for BriraBex, <c>GET {ApiUrl}security/config</c> for BriraBex Admin; a 401 or 403
/// is a refusal. State changes at once; <see cref="Changed"/> and <see cref="Ready"/> are raised on the
/// synchronization context the start was given.
/// </remarks>
public sealed class InstallStart
{
    /// <summary>Where an install answers its connection, under the address a person types.</summary>
    public const string LookupPath = ".well-known/brirabex";

    /// <summary>What the user app asks the install's platform to be let in.</summary>
    public const string AccessPath = "me";

    /// <summary>What the admin app asks the install's platform to be let in.</summary>
    public const string AdminAccessPath = "security/config";

    private readonly DrayageAppOptions _options;
    private readonly HttpClient _http;
    private readonly Func<InstallConnection, IInstallSession> _sessionFor;
    private readonly SynchronizationContext _context;

    public InstallStart(bool adminApp, DrayageAppOptions options, HttpClient http,
        Func<InstallConnection, IInstallSession> sessionFor, SynchronizationContext context)
    {
        AdminApp = adminApp;
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _http = http ?? throw new ArgumentNullException(nameof(http));
        _sessionFor = sessionFor ?? throw new ArgumentNullException(nameof(sessionFor));
        _context = context ?? throw new ArgumentNullException(nameof(context));
    }

    /// <summary>Whether this is the administration app's start.</summary>
    public bool AdminApp { get; }

    /// <summary>Where the start is.</summary>
    public StartStep Step { get; private set; } = StartStep.Working;

    /// <summary>The install this profile is connected to; null until one is known.</summary>
    public InstallConnection? Connection { get; private set; }

    /// <summary>What the screen says beside the step: a failure on a step the person acts on, progress
    /// otherwise; null for nothing.</summary>
    public string? Message { get; private set; }

    /// <summary>The sign-in of <see cref="Connection"/>; null until one is known.</summary>
    public IInstallSession? Session { get; private set; }

    /// <summary>Raised when the person may open the app.</summary>
    public event Action? Ready;

    /// <summary>Raised after every change of step or message.</summary>
    public event Action? Changed;

    /// <summary>
    /// What a launch must pass before the app opens. A machine that knows a database opens at once — the
    /// local start, by design — unless the person asked for the connected start (<c>--connect</c>); else
    /// the profile's install is signed in to, or one is connected to first.
    /// </summary>
    public static StartGate Gate(DrayageAppOptions options, bool connect, Func<bool> hasDatabase)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(hasDatabase);
        if (!connect && hasDatabase())
            return StartGate.Skip;
        return InstallConnectionStore.Read(options) is null ? StartGate.Connect : StartGate.SignIn;
    }

    /// <summary>Whether this machine knows a database: a module's connection variable or file, or the
    /// profile's shared connection file (<see cref="DocumentConnection.Resolve"/>).</summary>
    public static bool MachineHasDatabase() =>
        DrayageStorage.StorageModules.Any(module => DocumentConnection.Resolve(module) is not null);

    /// <summary>Starts from what the profile holds: its install, signed in to silently where the token
    /// cache still can; else the address to connect to.</summary>
    public async Task BeginAsync()
    {
        if (InstallConnectionStore.Read(_options) is not { } stored)
        {
            Show(StartStep.Connect, null);
            return;
        }
        await OpenAsync(stored).ConfigureAwait(false);
    }

    /// <summary>Looks the typed address up, keeps the install it answers, and goes on to signing in.</summary>
    public async Task ConnectAsync(string? typed)
    {
        if (Step is StartStep.Working or StartStep.Ready)
            return;
        var text = typed?.Trim() ?? "";
        if (text.Length == 0)
        {
            Show(StartStep.Connect, "Enter your company's BriraBex address.");
            return;
        }
        if (AddressOf(text) is not { } address)
        {
            Show(StartStep.Connect, $"'{text}' is not an address: use a host name such as yourcompany.example (https).");
            return;
        }
        Show(StartStep.Working, $"Looking for BriraBex at {address.Authority}…");
        InstallConnection? found = null;
        string? problem = null;
        try
        {
            using var response = await _http.GetAsync(new Uri(address, LookupPath)).ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.NotFound)
                problem = "no BriraBex install answers there";
            else if (!response.IsSuccessStatusCode)
                problem = $"it answered {(int)response.StatusCode} {response.ReasonPhrase}";
            else
                found = await response.Content.ReadFromJsonAsync<InstallConnection>(InstallConnectionStore.Json).ConfigureAwait(false);
        }
        catch (HttpRequestException e)
        {
            problem = e.Message;
        }
        catch (TaskCanceledException)
        {
            problem = "it did not answer in time";
        }
        catch (Exception e) when (e is JsonException or NotSupportedException)
        {
            problem = "its answer is not a BriraBex install";
        }
        if (found is not null)
        {
            found = found with { Host = string.IsNullOrWhiteSpace(found.Host) ? address.Authority : found.Host };
            problem = Unusable(found);
        }
        else
        {
            problem ??= "its answer is not a BriraBex install";
        }
        if (problem is not null)
        {
            Show(StartStep.Connect, $"Couldn't connect to {text}: {problem}.");
            return;
        }
        InstallConnectionStore.Write(_options, found!);
        await OpenAsync(found!).ConfigureAwait(false);
    }

    /// <summary>Signs the person in through the system browser, then asks the install to let them in.</summary>
    public async Task SignInAsync()
    {
        if (Session is not { } session || Step is StartStep.Working or StartStep.Ready)
            return;
        Show(StartStep.Working, "Finish signing in in your browser.");
        try
        {
            await session.SignInAsync().ConfigureAwait(false);
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            Show(StartStep.SignIn, "Signing in failed: " + e.Message);
            return;
        }
        if (!session.IsSignedIn)
        {
            Show(StartStep.SignIn, session.LastError is { Length: > 0 } error ? "Signing in failed: " + error : "Signing in was cancelled.");
            return;
        }
        await AdmitAsync(session).ConfigureAwait(false);
    }

    /// <summary>Ends the person's session, so another account can sign in; the install stays.</summary>
    public async Task SignOutAsync()
    {
        if (Session is { } session)
        {
            try
            {
                await session.SignOutAsync().ConfigureAwait(false);
            }
            catch (Exception e) when (e is not OutOfMemoryException)
            {
                Show(Connection is null ? StartStep.Connect : StartStep.SignIn, "Signing out failed: " + e.Message);
                return;
            }
        }
        Show(Connection is null ? StartStep.Connect : StartStep.SignIn, null);
    }

    /// <summary>Forgets this profile's install and asks for another address.</summary>
    public Task ChangeInstallAsync()
    {
        InstallConnectionStore.Clear(_options);
        Connection = null;
        Session = null;
        Show(StartStep.Connect, null);
        return Task.CompletedTask;
    }

    private async Task OpenAsync(InstallConnection connection)
    {
        Connection = connection;
        var session = _sessionFor(connection);
        Session = session;
        Show(StartStep.Working, $"Signing in to {connection.Name}…");
        try
        {
            await session.InitializeAsync().ConfigureAwait(false);
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            Show(StartStep.SignIn, $"Couldn't restore your sign-in to {connection.Name}: {e.Message}");
            return;
        }
        if (!session.IsSignedIn)
        {
            Show(StartStep.SignIn, null);
            return;
        }
        await AdmitAsync(session).ConfigureAwait(false);
    }

    /// <summary>Asks the install's platform whether the signed-in person may open this app.</summary>
    private async Task AdmitAsync(IInstallSession session)
    {
        var connection = Connection!;
        if (HostSettingKeys.PlatformAddress(connection.ApiUrl) is not { } api)
        {
            // An install that publishes no platform has nobody to ask: its sign-in is the whole gate.
            Show(StartStep.Ready, null);
            return;
        }
        Show(StartStep.Working, $"Checking your access to {connection.Name}…");
        try
        {
            var token = await session.SilentTokenAsync(CancellationToken.None).ConfigureAwait(false);
            if (token is null)
            {
                Show(StartStep.SignIn, "Your sign-in has run out: sign in again.");
                return;
            }
            using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(api, AdminApp ? AdminAccessPath : AccessPath));
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var response = await _http.SendAsync(request).ConfigureAwait(false);
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            {
                var said = await ErrorOf(response).ConfigureAwait(false);
                Show(StartStep.Refused, $"{session.AccountName ?? "This account"} isn't let into {(AdminApp ? "BriraBex Admin" : "BriraBex")} at {connection.Name}"
                    + (said is null ? "." : ": " + said) + " Ask your administrator, or sign in with another account.");
                return;
            }
            if (!response.IsSuccessStatusCode)
            {
                Show(StartStep.SignIn, $"{connection.Name} couldn't check your access: it answered {(int)response.StatusCode} {response.ReasonPhrase}.");
                return;
            }
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            Show(StartStep.SignIn, $"Couldn't reach {connection.Name} to check your access: {e.Message}");
            return;
        }
        Show(StartStep.Ready, null);
    }

    /// <summary>The sentence a refusal gives as <c>{"error": …}</c>, if any.</summary>
    private static async Task<string?> ErrorOf(HttpResponseMessage response)
    {
        try
        {
            using var body = JsonDocument.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
            return body.RootElement.ValueKind == JsonValueKind.Object
                && body.RootElement.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.String
                ? error.GetString()
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Why a published connection cannot be used, or null: its services must be https (or http
    /// on this machine), so no token leaves the machine in the clear.</summary>
    private static string? Unusable(InstallConnection connection)
    {
        if (!connection.IsComplete)
            return "its answer is not a BriraBex install";
        if (HostSettingKeys.PlatformAddress(connection.DataUrl) is null)
            return $"its data address '{connection.DataUrl}' is not https";
        if (!string.IsNullOrWhiteSpace(connection.ApiUrl) && HostSettingKeys.PlatformAddress(connection.ApiUrl) is null)
            return $"its platform address '{connection.ApiUrl}' is not https";
        return null;
    }

    /// <summary>The base address a typed address names: https unless it says otherwise, and plain http
    /// only to this machine.</summary>
    private static Uri? AddressOf(string text) =>
        HostSettingKeys.PlatformAddress(text.Contains("://", StringComparison.Ordinal) ? text : "https://" + text);

    private void Show(StartStep step, string? message)
    {
        Step = step;
        Message = message;
        var ready = step == StartStep.Ready;
        _context.Post(_ =>
        {
            Changed?.Invoke();
            if (ready)
                Ready?.Invoke();
        }, null);
    }
}
