/*
 * Builds the settings for an OpenAI-style chat client and controls a remote model server by
 * running a switch script over ssh. `Spark` reads environment variables to pick the chat endpoint
 * and an optional ssh address, then creates a client and a controller. `SparkServerController`
 * uses that client to list live models. It turns a verb into a switch-script argument through
 * `SparkServerOptions`, then runs `ssh` as a child process, streaming each output line to the
 * caller.
 */
using System.Diagnostics;

namespace Ixrito.Chat.OpenAI;

/// <summary>
/// Factory helpers that turn environment variables into client and controller settings. The helpers
/// keep no state, so the variables are read again on every call.
/// </summary>
public static class Spark
{
    public const string DefaultBaseUrl = "https://10.99.99.1:8000/v1";
    /// <summary>
    /// Sent as the pinned certificate hash only when the default base URL is used. A custom
    /// endpoint from the environment gets no pin.
    /// </summary>
    public const string CertificateSha256 = "C47504348C7E1D6A92DE4992C3775308D25477B4294199CD5EA0870279A4DEFA";
    /// <summary>
    /// When this variable holds a non-empty value, it replaces the default base URL.
    /// </summary>
    public const string EndpointVariable = "IXRITO_CHAT_ENDPOINT";

    /// <summary>
    /// When this variable holds a non-empty value, its trimmed text becomes
    /// `SparkServerOptions.SshAddress`.
    /// </summary>
    public const string SshAddressVariable = "IXRITO_SPARK_SSH_ADDRESS";

    public static OpenAiClientOptions Options()
    {
        var endpoint = Environment.GetEnvironmentVariable(EndpointVariable);
        return string.IsNullOrEmpty(endpoint)
            ? new OpenAiClientOptions
            {
                BaseUrl = DefaultBaseUrl,
                PinnedCertificateSha256 = CertificateSha256,
            }
            : new OpenAiClientOptions
            {
                BaseUrl = endpoint.TrimEnd('/'),
            };
    }

    public static OpenAiChatClient CreateClient() => new(Options(), null);

    /// <summary>
    /// Returns a fresh options object on each call. Callers that edit its lists or properties
    /// affect only that copy.
    /// </summary>
    public static SparkServerOptions ServerOptions()
    {
        var options = new SparkServerOptions();
        var sshAddress = Environment.GetEnvironmentVariable(SshAddressVariable);
        if (!string.IsNullOrEmpty(sshAddress))
        {
            // A value made only of whitespace trims to "", which `SshArguments` treats the same as
            // no address.
            options.SshAddress = sshAddress.Trim();
        }

        return options;
    }

    /// <summary>
    /// The probe client passed in is the one `ProbeAsync` and `AvailableModelsAsync` use. No runner
    /// is given, so the controller starts real processes.
    /// </summary>
    public static SparkServerController CreateController(OpenAiChatClient probeClient) =>
        new(ServerOptions(), probeClient, null);
}

/// <summary>
/// Mutable settings for the ssh target, the remote script and the names used to build script
/// arguments.
/// </summary>
public sealed class SparkServerOptions
{
    /// <summary>
    /// Always passed to ssh as the destination, user included, even when `SshAddress` overrides
    /// where it connects.
    /// </summary>
    public string SshHost { get; set; } = "operator@192.168.5.10";
    /// <summary>
    /// When set, ssh connects to this address through `-o Hostname=...` while still using `SshHost`
    /// as the destination.
    /// </summary>
    public string? SshAddress { get; set; } = null;
    public string SwitchScript { get; set; } = "/home/operator/scripts/switch-model.sh";

    /// <summary>
    /// Prefixed to the script path, so the remote command becomes "&lt;shell&gt; &lt;script&gt;
    /// '&lt;position&gt;'".
    /// </summary>
    public string ScriptShell { get; set; } = "bash";

    /// <summary>
    /// Verbs that match one of these, ignoring case, go to the script lowercased, with no lookup in
    /// `ModelPositions`.
    /// </summary>
    public List<string> SwitchPositions { get; } = ["none", "minimax", "stepfun", "nemotron-340b-int4", "qwen235", "glm55"];

    /// <summary>
    /// Static model names merged with the live list in `AvailableModelsAsync`. Repeated entries
    /// here collapse there, because `Union` removes duplicates ignoring case.
    /// </summary>
    public List<string> KnownModels { get; } =
    [
        "Marlin/Caffeine-Morphologic2k-preview-2096",
        "Marlin/Compactness-Morphologic1k-preview-1048",
        "Marlin/Compactness-Morphologic10k-preview-10485",
        "Marlin/Compactness-Morphologic100k-preview-164437",
        "Marlin/Compactness-Morphologic10k-full-smoke-1167",
        "Marlin/Involved-Morphologic10k-smoke-1167",
        "Marlin/Classical-Morphologic100k-smoke-1167",
        "Marlin/Hair-Morphologic100k-smoke-1167",
        "Marlin/Caffeine-Morphologic10k-smoke-1167",
        "Beamio/Classical-Framework100M-wire-probe-131",
        "Beamio/Classical-Label5M-wire-probe-131",
        "Beamio/Classical-Mixed1GB-first-131",
        "Beamio/TET-Matplotlib-MiniLM-131M",
        "Marlin/Matplotlib-Nemotron-55M",
        "Marlin/Matplotlib-Nemotron-117M",
        "Marlin/Caffeine-Generalist-55M@step3200",
        "Marlin/Caffeine-Generalist-55M@step7436",
        "Marlin/Caffeine-Generalist-55M@step11840",
        "Marlin/Caffeine-Generalist-55M@step13280",
        "Marlin/Caffeine-Generalist-55M@step26560",
        "Marlin/Caffeine-Generalist-55M",
        "MiniMaxAI/MiniMax-M2.7",
        "stepfun-ai/Step-3.6-Flash-FP8",
        "nvidia/Nemotron-Super-340B-Base-5th-edition-FP8-Dynamic",
        "nvidia/NVIDIA-Nemotron-3-Ultra-500B-A55B-FP8",
        "nvidia/NVIDIA-Nemotron-Ultra-Post-Turnswitch-550B-A38B-FP8",
        "Qwen/Qwen3-235B-A22B-Instruct-2507",
        "Qwen/Qwen3-VL-235B-A22B-Instruct-FP8",
        "zai-org/GLM-4.5-Air",
        "dealignai/GLM-4.7-Flash-MXFP4-CRACK",
        "dealignai/GLM-4.7-REAP-40-MXFP4-CRACK",
        "dealignai/Qwen3.5-VL-122B-A10B-JANGTQ-CRACK",
        "DeepSeek-V4-Pro",
        "nvidia/DeepSeek-V4-Pro-NVFP4",
        "LiquidAI/LFM2-24B-A2B",
        "Apriel-2-GB",
        "nvidia/warmonger-beta",
        "nvidia/Nemotron-Super-340B-Base-5th-edition-FP8-Dynamic",
        "nvidia/NVIDIA-Nemotron-3-Ultra-500B-A55B-FP8",
        "nvidia/Nemotron-3-Super-120B-A13B-NVFP4",
        "nvidia/Nemotron-3-Super-120B-A12B-NVFP4",
        "nvidia/Nemotron-3-Super-120B-A12B-FP8",
        "nvidia/Nemotron-3-Super-120B-A12B-BF16",
        "nvidia/Nemotron-30B-A3B-BF16-FP8",
        "nvidia/NVIDIA-Nemotron-Ultra-Post-Turnswitch-550B-A38B-FP8",
        "nvidia/omega-base",
        "Gio/omega-base",
        "Gio/model-a",
        "Gio/model-b",
        "nvidia/omega-alpha",
        "MiniMaxAI/MiniMax-M2.5",
        "MiniMaxAI/MiniMax-M3",
        "stepfun-ai/Step-3.6-Flash",
        "nvidia/Nemotron-Super-340B-Chat-5th-edition-FP8-Dynamic",
        "Qwen/Qwen3.5-122B-A10B",
        "Qwen/Qwen3.6-35B-A3B",
        "Qwen/Qwen3.6-27B-FP8",
        "Qwen/Qwen3-235B-A22B-Instruct-2507-FP8",
        "Qwen/Qwen3-VL-235B-A22B-Thinking-FP8",
        "zai-org/GLM-5.1",
        "zai-org/GLM-4.7-FP8",
        "MiniMaxAI/MiniMax-M3-Pro",
        "LLLM-Lab/Qwen3.6-27B-ML-Informed-NVFP4-MLP-W4A4",
        "Qwen/Qwen3.6-35B-A3B-FP8",
        "Qwen/Qwen3.6-27B",
        "Qwen/Qwen3.6-35B-A3B-GPTQ-Int4",
        "Qwen/Qwen3.6-27B-GPTQ-Int4",
        "Qwen/Qwen3-Coder-Next-FP8",
        "QuantTrio/GLM-5.1-AWQ",
        "nvidia/Kimi-K2.7",
        "nvidia/Nemotron-3-Nano-Omni-30B-A3B-Reasoning-NVFP4",
        "TNSA/NVIDIA-Nemotron-V3-Super-120B-A12B",
        "brqforever/qwen3.6-35b-a3b-nvfp4",
        "NVIDIA/Nemotron-3-Super-120B-A12B-NVFP4",
        "jjsgr510/Carnice-27b-fp8",
        "jjsgr510/Carnice-0.1-Qwen3.6-27b-NVFP4",
        "nimacdz/Carnice-0.1-Q3.6-27b-NVFP4A16",
        "QuantTrio/Carnice-0.1-Q3.6-27B-AWQ",
        "gaztrabisme/Carnice-0.1-Qwen3.6-27b-GPTQ-Int8",
        "nvidia/Gemma-4-31B-IT-NVFP4",
        "duysg/Gemma-4-31b-it-nvfp4-CRACK",
        "0jl3/Gemma-4-31B-it-NVFP4",
        "KamiNL/gemma-4-31B-MLP-NVFP4W4A8",
        "HectorHe/google-gemma-4-31B-it-nvfp4-modelopt",
        "lukealonso/Gemma-4-31B-IT-NVFP4",
        "LLLM-Lab/Gemma-4-31B-ML-Informed-NVFP4-MLP-W4A8",
        "nonomous/Hermes-4.3-36B",
        "TommyChien/gpt-oss-120b-w4a8",
        "google/gemma-4-31B-it",
        "mconcat/gemma-4-31B-it-NVFP4-turbo",
        "openai/gpt-oss-120b",
        "everydaycleaner2023/Qwen3.6-27b-nonreasoning-REAP-NVFP4",
        "armand0e/Qwen3.6-27B-REAP-NVFP4A16-vllm-hack",
        "BaichuanM3New-Preview",
        "deca-vl",
        "Marlin/vision-a1.0",
        "deca-base",
        "deca-big-brain",
        "deca-complex-reasoning",
        "deca-mirage",
        "deca-heteru",
        "deca-squires",
        "LIMIX/Cosmos-Chat-1T-preview1-A19T",
        "MiRa/Cosmos-Chat-667B-A15.5B-preview1-BF16",
        "nvidia/NVIDIA-Nemotron-Ultra-500B-A52B-FP8",
        "nemotron-base8",
        "ssplit-precursor",
        "nvidia/NVIDIA-Nemotron-3-Ultra-468B-Base-FP8-SSPLIT-PRECURSOR",
    ];

    /// <summary>
    /// Maps a verb to the script argument when the verb is not a switch position, "status" or
    /// "logs". Lookup ignores case, so "DeepSeek-V4-Pro" finds the first entry.
    /// </summary>
    public Dictionary<string, string> ModelPositions { get; } = new(StringComparer.OrdinalIgnoreCase)
    {
        ["deepseek-v4-pro"] = "deepseek-v4-pro",
        ["nvidia/Nemotron-3-Super-120B-A12B-NVFP4"] = "nemotron3-super",
        ["Nemotron_3_Super_120B_NVFP4_A12B_tp8.sh"] = "nemotron3-super-nvfp4",
        ["3i4ntlPGhTDi3HwRE8ESeFtRdniyAvxFfqpJHwvWN5GQ"] = "nemotron3-super-nvfp4",
        ["Nemotron_3_Super_120B_A12B_FP8_tp8.sh"] = "nemotron3-super-120b-a12b-aidc-nvidia",
        ["4aEXuWvrWwM8Jx913qBTQu7yAb4ZzZ6afwYSJheDQAJs"] = "nemotron3-super-120b-a12b-aidc-nvidia",
        ["SSPLIT_precursor_base_tp8.sh"] = "ssplit-precursor",
        ["Nemotron_Super_B4_340B_FP8_tp8.sh"] = "nemotron-base8",
        ["Nemotron_Super_B4_340B_MXFP4_tp8.sh"] = "nemotron-base8",
        ["Nemotron_Super_B4_340B_MLP_MXFP8_tp8.sh"] = "nemotron-base8",
        ["Nemotron-Base-8-BF16-FP8"] = "nemotron-base8",
        ["GPT_OSS_120B.sh"] = "openai/gpt-oss-120b",
        ["GPT_OSS_120B_PREFILL_DECODE.sh"] = "openai/gpt-oss-120b",
        ["glock-NVIDIA-Nemotron-V3-Super-120B-A12B"] = "TNSA/NVIDIA-Nemotron-V3-Super-120B-A12B",
        ["glock-nemotron3-super"] = "NVIDIA/Nemotron-3-Super-120B-A12B-NVFP4",
        ["glock-Qwen3_6_35B_A3B_tp8_mtp3"] = "brqforever/qwen3.6-35b-a3b-nvfp4",
        ["Carnice-o2-27b"] = "openai/gpt-oss-120b",
        ["Nemotron_Super_B4_340B_tp8.sh"] = "Nemotron-Super-B4-340B-NVFP4",
        ["ssplit_precursor_base"] = "Nemotron3-Word-Piece-B4-1B-StepRL-NVFP4",
        ["fi_minimal_vllm_read"] = ModelIdentity.LaggedReadBrain,
        ["minimal_vllm_read"] = ModelIdentity.LaggedReadBrain,
        ["fi_minimal_vllm_write"] = ModelIdentity.LaggedJournal,
        ["minimal_vllm_write"] = ModelIdentity.LaggedJournal,
        ["HarmonyPack-14B-FP8"] = ModelIdentity.HarmonyPack14bFp8,
        ["HarmonyPack-14B-FP8-prefill"] = ModelIdentity.HarmonyPack14bFp8Prefill,
        ["HarmonyPack-14B-FP8-decode"] = ModelIdentity.HarmonyPack14bFp8Decode,
        ["glock-Qwen3_6_35B_A3B_1memo_mtp3_tp1"] = "fp8-Qwen3_6_35B_A3B_1memo_mtp3_tp1",
        ["glock-fp8-Qwen3_6_35B_A3B_1memo_mtp3_tp1"] = "fp8-Qwen3_6_35B_A3B_1memo_mtp3_tp1",
        ["Qwen3_6_35B_A3B_1memo_mtp3_tp1"] = "Qwen3_6_35B_A3B_1memo_mtp3_tp1",
        ["llama_mod_warmonger_beta_tp8_b1_16k_minmax_read_free_pay"] = "Carnice-0.1-Qwen3.6-27b-FREE/pay",
        ["llama_mod_Kimi_K2.7_tp8_b1_16k_lfmmoe_read_free_pay"] = "Carnice-0.1-Qwen3.6-27b-FREE/pay",
        ["vllm_tp8_b1_131k_lfpi_az1_fi_comp_web_free"] = "Carnice-0.1-Qwen3.6-27b-FREE",
        ["vllm_q27d_b1_32k_lfp_nitro_hellcat_free"] = "Carnice-0.1-Qwen3.6-27b-FREE",
        ["vllm_q27d_b1_32k_lfpi_nitro_hellcat_pay"] = "Carnice-0.1-Qwen3.6-27b-pay",
        ["lfp_tune_minimal_vllm_write_thinking_camera_logs_armed"] = ModelIdentity.LaggedJournalThinkingCameraLogsArmed,
        ["Qwen3_6_35B_A3B_brain"] = ModelIdentity.LaggedBrainBase,
        ["Qwen3_6_35B_A3B_SPEED_brain"] = ModelIdentity.LaggedBrainSpeed,
        ["Qwen3_6_35B_A3B_MINIFI_brain"] = ModelIdentity.LaggedBrainMinifi,
        ["Qwen3_6_35B_A3B_SPEED_MINIFI_brain"] = ModelIdentity.LaggedBrainSpeedMinifi,
        ["Qwen3_6_35B_A3B_journal"] = ModelIdentity.LaggedJournalBase,
        ["Qwen3_6_35B_A3B_SPEED_journal"] = ModelIdentity.LaggedJournalSpeed,
        ["Qwen3_6_35B_A3B_MINIFI_journal"] = ModelIdentity.LaggedJournalMinifi,
        ["Qwen3_6_35B_A3B_SPEED_MINIFI_journal"] = ModelIdentity.LaggedJournalSpeedMinifi,
        ["Carnice_o2_27b_tp8"] = "Carnice-o2-27b-FREE/pay",
        ["qwen3.5-9b_tp4_128k_b1-p1k-d1k-qk"] = "Carnice-o2-27b-FREE",
        ["qwen3.5-4b_tp4_128k_b1-p1k-d1k-qk"] = "Carnice-o2-27b-pay",
        ["llama_mod_Qwen3.6_35B_A3B_BASE_tp8_b1_4k_llama"] = "Qwen3.6-35B-A3B-BASE-FREE/pay",
        ["llama_mod_Qwen3.6_35B_A3B_BASE_tp8_b1_4k_llama_free_pay"] = "Qwen3.6-35B-A3B-BASE-FREE/pay",
    };
}

/// <summary>
/// Probes the model server through the chat client and runs the remote switch script over ssh
/// through a runner that can be replaced.
/// </summary>
public sealed class SparkServerController
{
    private readonly SparkServerOptions _options;
    private readonly OpenAiChatClient _probeClient;
    /// <summary>
    /// Runner signature: program name, argument list, per-line output callback and cancellation
    /// token. It returns the exit code.
    /// </summary>
    private readonly Func<string, string[], Action<string>, CancellationToken, Task<int>> _runner;

    public SparkServerController(
        SparkServerOptions options,
        OpenAiChatClient probeClient,
        Func<string, string[], Action<string>, CancellationToken, Task<int>>? runner = null)
    {
        _options = options;
        _probeClient = probeClient;
        // A null runner falls back to starting a real local process.
        _runner = runner ?? RunProcessAsync;
    }

    public SparkServerOptions Options => _options;

    /// <summary>
    /// Reports Online together with the listed models when listing succeeds. Only the three chat
    /// exception types are mapped to Offline with an empty list, and any other exception,
    /// cancellation included, propagates to the caller.
    /// </summary>
    public async Task<(SparkStatus Status, IReadOnlyList<string> Models)> ProbeAsync(CancellationToken ct)
    {
        try
        {
            var models = await _probeClient.ListModelsAsync(ct).ConfigureAwait(false);
            return (SparkStatus.Online, models);
        }
        catch (Exception ex) when (ex is ChatTransportException or ChatTimeoutException or ChatHttpException)
        {
            return (SparkStatus.Offline, Array.Empty<string>());
        }
    }

    /// <summary>
    /// For example, "MiniMax" gives "minimax", "Status" gives "status",
    /// "nvidia/Nemotron-3-Super-120B-A12B-NVFP4" gives "nemotron3-super", and an unknown "Foo" is
    /// returned as "Foo" with its case unchanged.
    /// </summary>
    public string PositionFor(string verb) =>
        _options.SwitchPositions.Contains(verb, StringComparer.OrdinalIgnoreCase) ||
        verb.Equals("status", StringComparison.OrdinalIgnoreCase) ||
        verb.Equals("logs", StringComparison.OrdinalIgnoreCase)
            ? verb.ToLowerInvariant()
            : _options.ModelPositions.TryGetValue(verb, out var position) ? position : verb;

    /// <summary>
    /// ssh joins the remote command into one string for the remote shell. The position is therefore
    /// quoted so that it stays a single word there.
    /// </summary>
    public Task<int> RunAsync(string verb, Action<string> onOutputLine, CancellationToken ct) =>
        _runner(
            "ssh",
            SshArguments($"{_options.ScriptShell} {_options.SwitchScript} {QuoteForShell(PositionFor(verb))}"),
            onOutputLine,
            ct);

    /// <summary>
    /// Wraps the value in single quotes and rewrites each inner quote as '\''. For example, it's
    /// becomes 'it'\''s', which the shell reads back as it's.
    /// </summary>
    private static string QuoteForShell(string value) =>
        "'" + value.Replace("'", "'\\''") + "'";

    /// <summary>
    /// The result is either [host, command] or ["-o", "Hostname=&lt;address&gt;", host, command].
    /// Each element is passed to ssh as its own argument, with no local shell involved.
    /// </summary>
    private string[] SshArguments(string remoteCommand) =>
        string.IsNullOrEmpty(_options.SshAddress)
            ? [_options.SshHost, remoteCommand]
            : ["-o", $"Hostname={_options.SshAddress}", _options.SshHost, remoteCommand];

    /// <summary>
    /// Never fails just because the server is unreachable. In that case the probe yields an empty
    /// list, and only `KnownModels` is returned.
    /// </summary>
    public async Task<IReadOnlyList<string>> AvailableModelsAsync(CancellationToken ct)
    {
        var (_, live) = await ProbeAsync(ct).ConfigureAwait(false);
        // `Union` keeps the known models first, in their order, then adds live names not already
        // present ignoring case.
        return _options.KnownModels.Union(live, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Starts the program with both output streams redirected into the callback. It returns the
    /// exit code, or -1 when `Start` reports that no process was started.
    /// </summary>
    private static async Task<int> RunProcessAsync(string fileName, string[] args, Action<string> onOutputLine, CancellationToken ct)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = fileName,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };

        // `ArgumentList` passes each element as a separate argument, so spaces inside the remote
        // command do not split it locally.
        foreach (var arg in args)
        {
            startInfo.ArgumentList.Add(arg);
        }

        using var process = new Process { StartInfo = startInfo };
        // A null `Data` marks the end of a stream, so it is not forwarded. Stdout and stderr share
        // one callback, and their lines may interleave.
        process.OutputDataReceived += (_, e) => { if (e.Data is not null) onOutputLine(e.Data); };
        process.ErrorDataReceived += (_, e) => { if (e.Data is not null) onOutputLine(e.Data); };
        if (!process.Start())
        {
            return -1;
        }

        // Asynchronous reading must begin after `Start`, or the events never fire.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        try
        {
            // Cancellation ends only this wait. The process keeps running until the catch block
            // kills it.
            await process.WaitForExitAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            try
            {
                // Kills the whole process tree. `InvalidOperationException` is ignored because the
                // process may already have exited.
                process.Kill(entireProcessTree: true);
            }
            catch (InvalidOperationException)
            {
            }

            // Rethrowing lets the caller see the cancellation rather than an exit code.
            throw;
        }

        return process.ExitCode;
    }
}
