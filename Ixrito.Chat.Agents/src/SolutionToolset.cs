using System.Text;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;

namespace Ixrito.Chat.Agents;

/// <summary>
/// The solution's tools, listed once when the server starts. AITool is this library's, so the
/// client's tools become AgentTools at the boundary rather than being passed through, each with
/// the approval question it asks.
/// </summary>
public sealed class SolutionToolset : IAsyncDisposable
{
    private readonly McpClient _client;

    private SolutionToolset(McpClient client, IReadOnlyList<AgentTool> tools, string solutionPath)
    {
        _client = client;
        Tools = tools;
        SolutionPath = solutionPath;
    }

    public IReadOnlyList<AgentTool> Tools { get; }

    public string SolutionPath { get; }

    public static async Task<SolutionToolset> ConnectAsync(
        string serverDll, string solutionPath, CancellationToken ct = default)
    {
        // The server is started as a child process over stdio, given the solution path on its
        // command line, so one client serves exactly one solution.
        var client = await McpClient.CreateAsync(
            new StdioClientTransport(new StdioClientTransportOptions
            {
                Name = "ixrito-mcp",
                Command = "dotnet",
                Arguments = new List<string> { serverDll, "--solution", solutionPath },
            }),
            cancellationToken: ct).ConfigureAwait(false);

        // Probe before listing tools: a server that failed to open the solution still starts and
        // advertises tools, so the failure only shows when a tool is called.
        IList<McpClientTool> advertised;
        try
        {
            var probe = await client.CallToolAsync("describe_solution", new Dictionary<string, object?>(),
                cancellationToken: ct).ConfigureAwait(false);
            if (probe.IsError == true)
            {
                // The error text is whatever text blocks the tool returned; with no content the
                // message still throws, just with an empty reason.
                var why = string.Join(" ", probe.Content?.OfType<TextContentBlock>().Select(c => c.Text) ?? Array.Empty<string>());
                throw new InvalidOperationException(
                    $"ixrito-mcp did not open '{solutionPath}': {why} " +
                    $"(pass the .solution.json file, not the folder)");
            }
            advertised = await client.ListToolsAsync(cancellationToken: ct).ConfigureAwait(false);
        }
        catch
        {
            // The client is disposed here because the caller never receives it on failure, and the
            // server process would otherwise outlive the exception.
            await client.DisposeAsync().ConfigureAwait(false);
            throw;
        }
        var tools = new List<AgentTool>();
        foreach (var tool in advertised)
        {
            // The toolset is bound to this solution; the tool that opens another is left out.
            if (tool.Name == "open_solution")
                continue;
            // The approval question comes from the tool's own hints; a tool with no annotations
            // has null hints and so asks as an ordinary edit.
            tools.Add(AgentTool.FromFunction(tool, ApprovalFor(tool.Name,
                tool.ProtocolTool.Annotations?.ReadOnlyHint,
                tool.ProtocolTool.Annotations?.DestructiveHint)));
        }
        return new SolutionToolset(client, tools, solutionPath);
    }

    /// <summary>
    /// Why a tool asks. A read-only tool needs no approval; everything else asks, and a
    /// destructive one says so.
    /// </summary>
    internal static string? ApprovalFor(string name, bool? readOnlyHint, bool? destructiveHint)
    {
        // Only an explicit true counts as read-only; a missing hint means the tool asks.
        if (readOnlyHint == true)
            return null;
        // The DESTRUCTIVE marker is what UnattendedPolicyApproves looks for, so changing this
        // wording changes what unattended runs refuse.
        return destructiveHint == true
            ? $"DESTRUCTIVE edit to the solution — allow {name}?"
            : $"Edit the solution — allow {name}?";
    }

    /// <summary>
    /// The policy for a run with nobody to ask: ordinary edits go ahead, destructive ones are refused.
    /// </summary>
    public static bool UnattendedPolicyApproves(string question) =>
        !question.Contains("DESTRUCTIVE", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A form is "Forms/X.form.json" in the solution. A bare name like "Hello" becomes
    /// "Forms/Hello.form.json"; a path or a file name is passed as given.
    /// </summary>
    public static string NormalizeFormPath(string form) =>
        form.Contains('/') || form.EndsWith(".form.json", StringComparison.OrdinalIgnoreCase)
            ? form
            : $"Forms/{form}.form.json";

    /// <summary>
    /// The form, rendered — bytes the caller puts on screen. Null when the tool could not
    /// open it: a bubble with no form beside it is still an answer.
    /// </summary>
    public async Task<byte[]?> RenderFormAsync(string form, CancellationToken ct = default)
    {
        try
        {
            var result = await _client.CallToolAsync("render_form",
                new Dictionary<string, object?> { ["path"] = NormalizeFormPath(form) },
                cancellationToken: ct).ConfigureAwait(false);
            foreach (var block in result.Content)
                if (block is ImageContentBlock image)
                {
                    // Bytes that already start with the PNG signature are the image; anything
                    // else is base64 text of one.
                    var raw = image.Data.ToArray();
                    // The check reads only the first two signature bytes and needs more than four
                    // bytes in all; anything else is decoded as UTF-8 base64 text, and text that
                    // is not base64 throws and ends in the catch below.
                    return raw.Length > 4 && raw[0] == 0x89 && raw[1] == 0x50   // \x89PNG
                        ? raw
                        : Convert.FromBase64String(Encoding.UTF8.GetString(raw));
                }
            // A result with no image block, including an error result that only has text, yields
            // null rather than an exception.
            return null;
        }
        catch (Exception)
        {
            // Cancellation is swallowed here too, so a cancelled render also comes back as null.
            return null; // never fails the reply — the caller renders without it
        }
    }

    public ValueTask DisposeAsync() => _client.DisposeAsync();
}
