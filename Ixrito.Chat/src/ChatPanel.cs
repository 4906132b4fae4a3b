using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SkiaSharp;
using Ixrito;

namespace Ixrito.Chat;

/// <summary>
/// One conversation pane: a header with the model chip, the mode and the linked folders, the
/// transcript (user bubbles, markdown replies, an activity block per reply that used tools, and
/// approval cards), and the composer with its ribbon [Dictate] [+ Add] [Stage] and Send.
/// The pane owns no backend: <see cref="Streamer"/> answers a request, <see cref="ModelSource"/>
/// lists the models, and the host records what <see cref="MessageCompleted"/> reports.
/// Streamed deltas arrive on a worker and reach the controls only through a locked buffer the UI
/// thread drains on its next update.
/// </summary>
public class ChatPanel : Panel, IDictationSurface
{
    private const float HeaderHeight = 40f;
    private const float RibbonHeight = 30f;
    private const float ComposerMinHeight = 64f;
    private const float ComposerMaxHeight = 180f;
    private const float SendSize = 36f;
    private const float Pad = 16f;
    private const float Gap = 8f;

    private readonly Label _title;
    private readonly Button _modelChip;
    private readonly Button _modeChip;
    private readonly Button _foldersChip;
    private readonly ScrollView _scroll;
    private readonly StackPanel _messages;
    private readonly TextBlock _empty;
    private readonly TextArea _composer;
    private readonly Button _send;
    private readonly HoldButton _dictate;
    private readonly Button _attach;
    private readonly Button _stage;
    private readonly Label _slashHint;
    private readonly MonoLine _budget;

    private readonly List<ChatMessage> _transcript = new();
    private readonly List<ChatImage> _pendingImages = new();
    private readonly List<string> _pendingTexts = new();
    private readonly HashSet<string> _approvedTools = new(StringComparer.Ordinal);
    private readonly object _gate = new();
    private readonly List<ChatDelta> _pending = new();
    private readonly List<string> _knownModels = new();
    private string? _streamError;
    private bool _streamEnded;
    private bool _streaming;
    private CancellationTokenSource? _run;
    private MessageView? _reply;
    private DictationState _dictationState;
    private string? _dictationNotice;
    private bool _scrollToEnd;
    private string _lastRequest = "";
    private bool _debug;
    private float _fontScale = 1f;
    private ChatDensity _density = ChatDensity.Comfortable;
    private IReadOnlyList<(string Path, bool Write)> _shownFolders = Array.Empty<(string, bool)>();

    public ChatPanel()
    {
        _title = new Label { Text = "New chat", FontSize = 14, Bold = true };
        _modelChip = Chip("pick a model", IconGlyph.Sparkle);
        _modelChip.TrailingGlyph = IconGlyph.ChevronDown;
        _modelChip.Tooltip = "The model this conversation is sent to";
        _modelChip.Clicked += OpenModelMenu;
        _modeChip = Chip("mode: manual", IconGlyph.None);
        _modeChip.Tooltip = "Manual asks before every write; Auto acts; Plan proposes";
        _modeChip.Clicked += OpenModeMenu;
        _foldersChip = Chip("", IconGlyph.Folder);
        _foldersChip.Tooltip = "Folders linked to this chat";
        _foldersChip.Clicked += OpenFoldersMenu;

        _messages = new StackPanel { Spacing = _density.MessageSpacing, Padding = Pad, AutoSize = true, StretchCross = true };
        _scroll = new ScrollView { Content = _messages };
        _empty = new TextBlock
        {
            Text = "Ask anything — replies render as markdown, and every tool an agent uses is narrated here.",
            FontSize = 12,
            Color = Theme.Current.Color.TextDisabled,
            TextAlignment = Alignment.Center,
        };

        _composer = new TextArea { Placeholder = "Ask anything…", FontSize = 13, WordWrap = true };
        // Enter sends; Shift+Enter is a line break.
        _composer.KeyFilter = e =>
        {
            if (e.Key != Key.Enter || e.Shift) return false;
            Send();
            return true;
        };
        _composer.TextChanged += _ => ApplySlashHint();
        _send = new Button { Glyph = IconGlyph.ArrowUp, Variant = ButtonVariant.Primary, Tooltip = "Send (Enter)" };
        _send.Clicked += () =>
        {
            // While a reply streams the button is Stop.
            if (_streaming) Stop();
            else Send();
        };
        _dictate = new HoldButton
        {
            Text = "Dictate",
            Glyph = IconGlyph.Mic,
            Variant = ButtonVariant.Ghost,
            FontSize = 11.5f,
            GlyphSize = 14,
            CornerRadius = 6,
            Tooltip = "Hold to talk; let go to transcribe",
        };
        _dictate.Pressed += () => { _dictationNotice = null; DictationPressed?.Invoke(); };
        _dictate.Released += () => DictationReleased?.Invoke();
        _attach = new Button { Text = "Add", Glyph = IconGlyph.Paperclip, Variant = ButtonVariant.Ghost, FontSize = 11.5f, GlyphSize = 14, CornerRadius = 6 };
        _attach.Tooltip = "Attach a file to the next message";
        _attach.Clicked += () => AttachRequested?.Invoke();
        _stage = new Button { Text = "Stage", Glyph = IconGlyph.Clock, Variant = ButtonVariant.Ghost, FontSize = 11.5f, GlyphSize = 14, CornerRadius = 6 };
        _stage.Tooltip = "Park the draft for later, or bring a parked one back";
        _stage.Clicked += StageOrRestore;
        _slashHint = new Label { FontSize = 11, Color = Theme.Current.Color.TextMuted };
        _budget = new MonoLine { FontSize = 10.5f, Color = Theme.Current.Color.TextDisabled };

        foreach (UiElement child in new UiElement[] { _title, _modelChip, _modeChip, _foldersChip, _scroll, _empty, _composer, _send, _dictate, _attach, _stage, _slashHint, _budget })
            Children.Add(child);
    }

    // ---- what the host sets ---------------------------------------------------------------

    /// <summary>The model requests are sent to.</summary>
    public string Model
    {
        get => _model;
        set
        {
            _model = value ?? "";
            _modelChip.Text = _model.Length > 0 ? _model : "pick a model";
        }
    }
    private string _model = "";

    /// <summary>The system turn every request starts with; empty sends none.</summary>
    public string SystemPrompt { get; set; } = "";

    /// <summary>How the pane's agent acts: Manual, Auto or Plan.</summary>
    public ChatInteractionMode Mode
    {
        get => _mode;
        set
        {
            _mode = value;
            _modeChip.Text = "mode: " + value.ToString().ToLowerInvariant();
        }
    }
    private ChatInteractionMode _mode = ChatInteractionMode.Manual;

    /// <summary>Answers one request as a stream of deltas. Null: the pane says there is no model to send to.</summary>
    public Func<ChatRequest, CancellationToken, IAsyncEnumerable<ChatDelta>>? Streamer { get; set; }

    /// <summary>Lists the models the pane's account serves; <see cref="Connect"/> calls it.</summary>
    public Func<CancellationToken, Task<IReadOnlyList<string>>>? ModelSource { get; set; }

    /// <summary>The slash commands the host adds; typing <c>/name</c> and sending runs one instead of a model call.</summary>
    public List<ChatCommand> Commands { get; } = new();

    /// <summary>A message joined the transcript: the user's as it is sent, the assistant's once its stream ends.</summary>
    public event Action<ChatMessage>? MessageCompleted;

    /// <summary>The pane started background work (a stream, a model listing) the host should track.</summary>
    public event Action<Task>? Working;

    /// <summary>The folders linked to this conversation, as (path, write); they are named in every request's instructions.</summary>
    public Func<IReadOnlyList<(string Path, bool Write)>>? LinkedFolders { get; set; }

    /// <summary>The user unlinked a folder from the folders chip.</summary>
    public event Action<string>? UnlinkFolderRequested;

    /// <summary>The Add button was clicked; the host picks a file and hands it to <see cref="Attach"/>.</summary>
    public event Action? AttachRequested;

    /// <summary>Where parked drafts are kept; null hides the Stage button.</summary>
    public IStagedPromptStore? StagedPrompts { get; set; }

    /// <summary>Scales the transcript's and composer's type.</summary>
    public float FontScale
    {
        get => _fontScale;
        set
        {
            _fontScale = value <= 0 ? 1f : value;
            _composer.FontSize = 13 * _fontScale;
            foreach (var view in _messages.Children.OfType<MessageView>()) view.Apply(this);
        }
    }

    /// <summary>The transcript column's widest width; null lets it fill the pane.</summary>
    public float? ReadingWidth { get; set; }

    /// <summary>The transcript's vertical rhythm.</summary>
    public ChatDensity Density
    {
        get => _density;
        set
        {
            _density = value ?? ChatDensity.Comfortable;
            _messages.Spacing = _density.MessageSpacing;
            foreach (var view in _messages.Children.OfType<MessageView>()) view.Apply(this);
        }
    }

    /// <summary>Whether a reply's activity block stays open while its tools run.</summary>
    public bool ExpandActivityWhileRunning { get; set; } = true;

    /// <summary>No animation in the transcript.</summary>
    public bool ReduceMotion { get; set; }

    /// <summary>Approvals asked for read-only tools are granted without asking.</summary>
    public bool AutoApproveReadOnly { get; set; }

    /// <summary>A tool approved once in this conversation is not asked about again.</summary>
    public bool RememberApprovals { get; set; }

    /// <summary>Whether the hold-to-talk Dictate button shows in the ribbon.</summary>
    [Description("Show the hold-to-talk Dictate button in the composer ribbon.")]
    public bool ShowDictateButton { get; set; } = true;

    /// <summary>The composer's placeholder.</summary>
    public string Placeholder { get; set; } = "Ask anything…";

    /// <summary>Whether the conversation is stored, so folders can be linked to it.</summary>
    public bool HasSavedSession { get; set; }

    /// <summary>The pane's title line.</summary>
    public string Title
    {
        get => _title.Text;
        set => _title.Text = string.IsNullOrEmpty(value) ? "New chat" : value;
    }

    // ---- what the host reads ---------------------------------------------------------------

    /// <summary>The conversation so far, oldest first.</summary>
    public IReadOnlyList<ChatMessage> Transcript => _transcript;

    /// <summary>The models the last listing returned.</summary>
    public IReadOnlyList<string> KnownModels => _knownModels;

    /// <summary>Whether a reply is streaming.</summary>
    public bool IsStreaming => _streaming;

    /// <summary>The composer.</summary>
    public TextArea ComposerForTest => _composer;

    public Button SendButtonForTest => _send;
    public Button ModelChipForTest => _modelChip;
    public HoldButton DictateButtonForTest => _dictate;
    public IReadOnlyList<UiElement> MessageViewsForTest => _messages.Children;

    /// <summary>The text of the reply being streamed, or of the last reply.</summary>
    public string ReplyTextForTest => _reply?.Text ?? "";

    /// <summary>Drains streamed deltas now, for tests.</summary>
    public void PumpForTest() => Drain();

    // ---- models ----------------------------------------------------------------------------

    /// <summary>Lists the models the account serves (tracked through <see cref="Working"/>). A pane
    /// with no model chosen takes the first one listed.</summary>
    public void Connect()
    {
        if (ModelSource is not { } source) return;
        var listing = ListModelsAsync(source);
        Working?.Invoke(listing);
    }

    private async Task ListModelsAsync(Func<CancellationToken, Task<IReadOnlyList<string>>> source)
    {
        IReadOnlyList<string> models;
        try
        {
            models = await source(CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            lock (_gate) _listingError = e.Message;
            return;
        }
        lock (_gate) _listed = models;
    }
    private IReadOnlyList<string>? _listed;
    private string? _listingError;

    /// <summary>The model picker's entries: the pane's model first, then every listed model once.</summary>
    public IReadOnlyList<string> BuildModelList()
    {
        var list = new List<string>();
        if (Model.Length > 0) list.Add(Model);
        foreach (var model in _knownModels)
            if (!list.Contains(model, StringComparer.Ordinal)) list.Add(model);
        return list;
    }

    private void OpenModelMenu()
    {
        if (Scene is not { } scene) return;
        var items = new List<MenuItem>();
        foreach (var model in BuildModelList())
        {
            var chosen = model;
            var item = new MenuItem { Text = (chosen == Model ? "● " : "") + chosen };
            item.Clicked += () => Model = chosen;
            items.Add(item);
        }
        if (items.Count == 0) items.Add(new MenuItem { Text = _listingNote ?? "No models listed yet", IsEnabled = false });
        var refresh = new MenuItem { Text = "Refresh the list" };
        refresh.Clicked += Connect;
        items.Add(refresh);
        scene.OpenContextMenu(items, new SKPoint(_modelChip.Bounds.Left, _modelChip.Bounds.Bottom + 4));
    }
    private string? _listingNote;

    private void OpenModeMenu()
    {
        if (Scene is not { } scene) return;
        var items = new List<MenuItem>();
        foreach (var mode in new[] { ChatInteractionMode.Manual, ChatInteractionMode.Auto, ChatInteractionMode.Plan })
        {
            var chosen = mode;
            var item = new MenuItem { Text = (chosen == Mode ? "● " : "") + chosen };
            item.Clicked += () => Mode = chosen;
            items.Add(item);
        }
        scene.OpenContextMenu(items, new SKPoint(_modeChip.Bounds.Left, _modeChip.Bounds.Bottom + 4));
    }

    private void OpenFoldersMenu()
    {
        if (Scene is not { } scene) return;
        var items = new List<MenuItem>();
        foreach (var (path, write) in _shownFolders)
        {
            var folder = path;
            var item = new MenuItem { Text = $"Unlink {LinkedFolderName(folder)}{(write ? " (write)" : "")}" };
            item.Clicked += () => UnlinkFolderRequested?.Invoke(folder);
            items.Add(item);
        }
        var manage = Commands.FirstOrDefault(c => c.Name == "folders");
        if (manage != null)
        {
            var item = new MenuItem { Text = "Link folders…" };
            item.Clicked += manage.Execute;
            items.Add(item);
        }
        if (items.Count > 0)
            scene.OpenContextMenu(items, new SKPoint(_foldersChip.Bounds.Left, _foldersChip.Bounds.Bottom + 4));
    }

    private static string LinkedFolderName(string path) =>
        Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)) is { Length: > 0 } name ? name : path;

    // ---- the transcript --------------------------------------------------------------------

    /// <summary>Replaces the conversation (an empty list is a new chat). A reply still streaming is stopped.</summary>
    public void LoadTranscript(IReadOnlyList<ChatMessage> transcript)
    {
        Stop();
        Drain();
        _transcript.Clear();
        _messages.Children.Clear();
        _approvedTools.Clear();
        _reply = null;
        foreach (var message in transcript)
        {
            _transcript.Add(message);
            // A stored system turn is the instructions of its time, not part of the reading.
            if (message.Role == ChatRole.System) continue;
            _messages.Children.Add(new MessageView(this, message));
        }
        _scrollToEnd = true;
    }

    /// <summary>Attaches an image to the next message.</summary>
    public void Attach(ChatImage image)
    {
        _pendingImages.Add(image);
        ApplyAttachCount();
    }

    /// <summary>Attaches a text file to the next message: it travels as a fenced block after the prompt.</summary>
    public void Attach(string name, string text)
    {
        _pendingTexts.Add($"Attached file `{name}`:\n```\n{text}\n```");
        ApplyAttachCount();
    }

    private void ApplyAttachCount()
    {
        int count = _pendingImages.Count + _pendingTexts.Count;
        _attach.Text = count == 0 ? "Add" : $"Add · {count}";
    }

    /// <summary>Sends the composer's text.</summary>
    public void Send() => Send(_composer.Text);

    /// <summary>
    /// Sends <paramref name="text"/>: a slash command the pane knows runs instead; anything else
    /// joins the transcript and streams a reply from <see cref="Streamer"/>. Blank text with nothing
    /// attached, or a send while a reply still streams, does nothing.
    /// </summary>
    public void Send(string text)
    {
        text = (text ?? "").Trim();
        if (_streaming) return;
        if (text.Length == 0 && _pendingImages.Count == 0 && _pendingTexts.Count == 0) return;
        if (text.StartsWith('/') && RunCommand(text))
        {
            _composer.Text = "";
            return;
        }

        var body = _pendingTexts.Count == 0 ? text : string.Join("\n\n", new[] { text }.Concat(_pendingTexts).Where(t => t.Length > 0));
        var user = new ChatMessage(ChatRole.User, body, _pendingImages.Count == 0 ? null : _pendingImages.ToList());
        _pendingImages.Clear();
        _pendingTexts.Clear();
        ApplyAttachCount();
        _composer.Text = "";
        _transcript.Add(user);
        _messages.Children.Add(new MessageView(this, user));
        MessageCompleted?.Invoke(user);
        _scrollToEnd = true;

        _reply = new MessageView(this, new ChatMessage(ChatRole.Assistant, ""));
        _reply.Streaming = true;
        _messages.Children.Add(_reply);
        if (Streamer is not { } streamer)
        {
            _reply.Streaming = false;
            _reply.Notice = "No model to send to — pick an account in Settings.";
            _reply = null;
            return;
        }
        if (Model.Length == 0)
        {
            _reply.Streaming = false;
            _reply.Notice = "No model chosen — pick one from the model chip above.";
            _reply = null;
            return;
        }

        var request = new ChatRequest(Model, RequestMessages());
        _lastRequest = string.Join("\n", request.Messages.Select(m => $"[{m.Role}] {m.Text}"));
        _run = new CancellationTokenSource();
        _streaming = true;
        _streamEnded = false;
        _streamError = null;
        _send.Glyph = IconGlyph.Stop;
        _send.Tooltip = "Stop";
        var streaming = StreamAsync(streamer, request, _run.Token);
        Working?.Invoke(streaming);
    }

    /// <summary>The request's turns: the system turn (instructions plus the linked folders), then the conversation.</summary>
    private IReadOnlyList<ChatMessage> RequestMessages()
    {
        var messages = new List<ChatMessage>();
        var system = SystemPrompt;
        var folders = LinkedFolders?.Invoke() ?? Array.Empty<(string, bool)>();
        if (folders.Count > 0)
            system = (system.Length > 0 ? system + "\n\n" : "") + "Folders linked to this chat:\n"
                + string.Join("\n", folders.Select(f => $"- {f.Path} ({(f.Write ? "read and write" : "read only")})"));
        if (system.Length > 0) messages.Add(new ChatMessage(ChatRole.System, system));
        messages.AddRange(_transcript.Where(m => m.Role != ChatRole.System));
        return messages;
    }

    private async Task StreamAsync(Func<ChatRequest, CancellationToken, IAsyncEnumerable<ChatDelta>> streamer,
        ChatRequest request, CancellationToken ct)
    {
        try
        {
            await foreach (var delta in streamer(request, ct).WithCancellation(ct).ConfigureAwait(false))
                lock (_gate) _pending.Add(delta);
        }
        catch (OperationCanceledException)
        {
            // A stop keeps what arrived so far.
        }
        catch (Exception e)
        {
            lock (_gate) _streamError = e.Message;
        }
        finally
        {
            lock (_gate) _streamEnded = true;
        }
    }

    /// <summary>Stops the reply that is streaming; what arrived so far stays.</summary>
    public void Stop()
    {
        _run?.Cancel();
    }

    /// <summary>Runs a slash command named by <paramref name="text"/>; false when no command matches.</summary>
    private bool RunCommand(string text)
    {
        var name = text[1..].Split(' ', 2)[0];
        if (Commands.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.Ordinal)) is { } command)
        {
            command.Execute();
            return true;
        }
        switch (name)
        {
            case "clear":
                LoadTranscript(Array.Empty<ChatMessage>());
                return true;
            case "models":
                OpenModelMenu();
                return true;
            case "debug":
                _debug = !_debug;
                var note = new MessageView(this, new ChatMessage(ChatRole.Assistant, ""))
                {
                    Notice = _debug
                        ? "Debug on — the last request:\n" + (_lastRequest.Length > 0 ? _lastRequest : "(none yet)")
                        : "Debug off.",
                };
                _messages.Children.Add(note);
                _scrollToEnd = true;
                return true;
        }
        // Anything else — /iterate, /workflow — is the streamer's to route.
        return false;
    }

    private void ApplySlashHint()
    {
        var text = _composer.Text;
        if (!text.StartsWith('/') || text.Contains(' ') || text.Contains('\n'))
        {
            _slashHint.Text = "";
            return;
        }
        var names = SlashCommands.All.Select(c => c.Name)
            .Concat(Commands.Select(c => "/" + c.Name))
            .Distinct()
            .Where(n => n.StartsWith(text, StringComparison.Ordinal));
        _slashHint.Text = string.Join("  ", names);
    }

    // ---- staged prompts --------------------------------------------------------------------

    private void StageOrRestore()
    {
        if (StagedPrompts is not { } store) return;
        var staged = store.Load().ToList();
        var draft = _composer.Text.Trim();
        if (draft.Length > 0)
        {
            // A draft is parked and the composer freed.
            staged.Add(draft);
            store.Save(staged);
            _composer.Text = "";
            return;
        }
        if (Scene is not { } scene || staged.Count == 0) return;
        var items = new List<MenuItem>();
        for (int i = 0; i < staged.Count; i++)
        {
            var index = i;
            var line = staged[i].Replace('\n', ' ');
            var item = new MenuItem { Text = line.Length > 60 ? line[..59] + "…" : line };
            item.Clicked += () =>
            {
                // Restoring takes the prompt off the list.
                var current = store.Load().ToList();
                if (index >= current.Count) return;
                _composer.Text = current[index];
                current.RemoveAt(index);
                store.Save(current);
            };
            items.Add(item);
        }
        scene.OpenContextMenu(items, new SKPoint(_stage.Bounds.Left, _stage.Bounds.Top - 4));
    }

    // ---- dictation -------------------------------------------------------------------------

    /// <summary>The held Dictate button went down.</summary>
    public event Action? DictationPressed;

    /// <summary>The Dictate button came up.</summary>
    public event Action? DictationReleased;

    /// <summary>The dictation state the ribbon shows.</summary>
    public DictationState DictationState => _dictationState;

    public void ShowDictation(DictationState state) => _dictationState = state;

    public void ShowDictationNotice(string notice)
    {
        _dictationNotice = notice;
        _dictationState = DictationState.Idle;
    }

    /// <summary>The transcript landed: it joins the composer after a space, and sends when <paramref name="send"/> is set.</summary>
    public void AcceptDictation(string text, bool send)
    {
        _dictationState = DictationState.Idle;
        _dictationNotice = null;
        var current = _composer.Text;
        _composer.Text = current.Length == 0 || current.EndsWith(' ') || current.EndsWith('\n')
            ? current + text
            : current + " " + text;
        if (send) Send();
    }

    // ---- the frame -------------------------------------------------------------------------

    public override void Update(float deltaSeconds)
    {
        Drain();
        base.Update(deltaSeconds);
    }

    /// <summary>Folds what the worker posted into the controls, on the UI thread.</summary>
    private void Drain()
    {
        ChatDelta[] batch;
        bool ended;
        string? error;
        IReadOnlyList<string>? listed;
        string? listingError;
        lock (_gate)
        {
            batch = _pending.ToArray();
            _pending.Clear();
            ended = _streamEnded;
            _streamEnded = false;
            error = _streamError;
            _streamError = null;
            listed = _listed;
            _listed = null;
            listingError = _listingError;
            _listingError = null;
        }
        if (listed != null)
        {
            _knownModels.Clear();
            _knownModels.AddRange(listed);
            _listingNote = null;
            if (Model.Length == 0 && _knownModels.Count > 0) Model = _knownModels[0];
        }
        if (listingError != null) _listingNote = "Models could not be listed: " + listingError;
        if (_reply is { } reply)
        {
            foreach (var delta in batch)
            {
                if (delta.TextDelta is { Length: > 0 } text) reply.Append(text);
                if (delta.Tool is { } tool) reply.Tool(tool);
                if (delta.Approval is { } approval) Ask(reply, approval);
            }
            if (batch.Length > 0) _scrollToEnd = true;
        }
        if (ended) Finish(error);
    }

    private void Ask(MessageView reply, ChatApproval approval)
    {
        var tool = ToolOf(approval.Question);
        // A read-only tool is granted without asking when the setting says so, and a tool
        // approved earlier in this conversation when approvals are remembered.
        if ((AutoApproveReadOnly && tool != null && ChatToolPolicy.IsReadOnly(tool))
            || (RememberApprovals && tool != null && _approvedTools.Contains(tool)))
        {
            approval.Approve();
            return;
        }
        reply.AskApproval(approval, approved =>
        {
            if (approved && tool != null) _approvedTools.Add(tool);
        });
    }

    /// <summary>The tool an approval question names: its text ends "(tool_name arguments)".</summary>
    private static string? ToolOf(string question)
    {
        var open = question.LastIndexOf(" (", StringComparison.Ordinal);
        if (open < 0 || !question.EndsWith(')')) return null;
        var inner = question[(open + 2)..^1];
        var name = inner.Split(' ', 2)[0];
        return name.Length > 0 ? name : null;
    }

    private void Finish(string? error)
    {
        _streaming = false;
        _send.Glyph = IconGlyph.ArrowUp;
        _send.Tooltip = "Send (Enter)";
        _run?.Dispose();
        _run = null;
        if (_reply is not { } reply) return;
        _reply = null;
        reply.Streaming = false;
        if (error != null) reply.Notice = "The model did not answer: " + error;
        // An empty reply (a failure before any text) is not part of the conversation.
        if (reply.Text.Length == 0) return;
        var message = new ChatMessage(ChatRole.Assistant, reply.Text);
        _transcript.Add(message);
        MessageCompleted?.Invoke(message);
    }

    public override void Layout()
    {
        var theme = Theme.Current;
        float left = Bounds.Left + Pad, right = Bounds.Right - Pad;
        float width = Math.Max(0, right - left);

        // Header: the title left, the chips right to left.
        _title.ArrangeExact(SKRect.Create(left, Bounds.Top + 10, Math.Max(0, width / 2), 20));
        _shownFolders = LinkedFolders?.Invoke() ?? Array.Empty<(string, bool)>();
        _foldersChip.Text = _shownFolders.Count == 1 ? LinkedFolderName(_shownFolders[0].Path) : $"{_shownFolders.Count} folders";
        float x = right;
        foreach (var chip in new[] { _modelChip, _modeChip, _foldersChip })
        {
            bool shown = chip != _foldersChip || _shownFolders.Count > 0;
            if (!shown) { chip.ArrangeExact(SKRect.Empty); continue; }
            float w = chip.MeasuredWidth;
            x -= w;
            chip.ArrangeExact(SKRect.Create(x, Bounds.Top + 6, w, 28));
            x -= Gap;
        }

        // Composer: grows with its lines, between the minimum and maximum heights.
        int lines = Math.Max(1, _composer.Text.Count(c => c == '\n') + 1);
        float composerH = Math.Clamp(28 + lines * 18 * _fontScale, ComposerMinHeight, ComposerMaxHeight);
        float column = ReadingWidth is { } reading && reading > 0 ? Math.Min(width, reading) : width;
        float colX = Bounds.Left + (Bounds.Width - column) / 2;
        float ribbonTop = Bounds.Bottom - Pad - RibbonHeight;
        float composerTop = ribbonTop - Gap - composerH;
        _composer.Placeholder = _dictationState switch
        {
            DictationState.Listening => "Listening — let go to transcribe",
            DictationState.Transcribing => "Transcribing…",
            _ => _dictationNotice ?? Placeholder,
        };
        _composer.ArrangeExact(SKRect.Create(colX, composerTop, Math.Max(0, column - SendSize - Gap), composerH));
        _send.ArrangeExact(SKRect.Create(colX + column - SendSize, composerTop + composerH - SendSize, SendSize, SendSize));

        // Ribbon under the composer: Dictate, Add and Stage left, the hint and the budget right.
        _dictate.Text = _dictationState switch
        {
            DictationState.Listening => "Listening…",
            DictationState.Transcribing => "Transcribing…",
            _ => "Dictate",
        };
        _dictate.IsEnabled = _dictationState != DictationState.Transcribing;
        _dictate.TextColor = _dictationState == DictationState.Listening ? theme.Color.Accent : null;
        float rx = colX;
        foreach (var button in new Button[] { _dictate, _attach, _stage })
        {
            bool shown = button == _dictate ? ShowDictateButton : button == _stage ? StagedPrompts != null : true;
            if (!shown) { button.ArrangeExact(SKRect.Empty); continue; }
            float w = button.MeasuredWidth;
            button.ArrangeExact(SKRect.Create(rx, ribbonTop, w, RibbonHeight));
            rx += w + Gap;
        }
        _budget.Text = _transcript.Count == 0 ? "" : $"~{EstimateTokens()} tokens";
        using (var mono = theme.Typography.MonoFont(_budget.FontSize))
        {
            float bw = mono.MeasureText(_budget.Text) + 4;
            _budget.ArrangeExact(SKRect.Create(colX + column - bw, ribbonTop, bw, RibbonHeight));
            _slashHint.ArrangeExact(SKRect.Create(rx + Gap, ribbonTop + 7, Math.Max(0, colX + column - bw - Gap - rx - Gap), 16));
        }

        // Transcript between header and composer; its column follows the reading width.
        var transcriptRect = SKRect.Create(Bounds.Left, Bounds.Top + HeaderHeight, Bounds.Width, Math.Max(0, composerTop - Gap - Bounds.Top - HeaderHeight));
        _messages.PaddingHorizontal = Math.Max(Pad, (Bounds.Width - column) / 2);
        _scroll.ArrangeExact(transcriptRect);
        bool empty = _messages.Children.Count == 0;
        _empty.ArrangeExact(empty ? SKRect.Create(colX, transcriptRect.MidY - 10, column, 20) : SKRect.Empty);
        if (_scrollToEnd)
        {
            _scroll.ScrollOffset = float.MaxValue / 4;
            _scrollToEnd = false;
        }
        base.Layout();
    }

    /// <summary>A rough token count of the conversation: four characters a token.</summary>
    private int EstimateTokens() => (SystemPrompt.Length + _transcript.Sum(m => m.Text.Length)) / 4;

    protected override SKColor ResolveBackground(ThemeData theme) => Background ?? theme.Color.AppBackground;

    private static Button Chip(string text, IconGlyph glyph) => new()
    {
        Text = text,
        Glyph = glyph,
        Variant = ButtonVariant.Ghost,
        FontSize = 11.5f,
        GlyphSize = 14,
        ContentPadding = 10,
        CornerRadius = 6,
    };

    /// <summary>
    /// One turn in the transcript: the user's bubble, or the assistant's markdown with its activity
    /// block (one task per tool call) and any approval card. A notice line carries what went wrong.
    /// </summary>
    private sealed class MessageView : Panel
    {
        private readonly ChatRole _role;
        private readonly Panel? _bubble;
        private readonly TextBlock? _question;
        private readonly MarkdownView? _reply;
        private readonly TextBlock _notice;
        private readonly TextBlock _images;
        private ChatActivityBlock? _activity;
        private readonly List<ChatActivityTask> _tasks = new();
        private readonly List<byte[]> _toolImages = new();
        private ApprovalCard? _approval;
        private readonly ChatPanel _owner;
        private string _text;

        public MessageView(ChatPanel owner, ChatMessage message)
        {
            _owner = owner;
            _role = message.Role;
            _text = message.Text;
            _notice = new TextBlock { FontSize = 11.5f };
            _images = new TextBlock { FontSize = 11 };
            if (_role == ChatRole.User)
            {
                _question = new TextBlock { Text = message.Text, FontSize = 13, Selectable = true };
                _bubble = new Panel { CornerRadius = 10 };
                _bubble.Children.Add(_question);
                Children.Add(_bubble);
            }
            else
            {
                _reply = new MarkdownView { Markdown = message.Text, FontSize = 13, Selectable = true };
                Children.Add(_reply);
            }
            if (message.Images is { Count: > 0 } images)
                _images.Text = images.Count == 1 ? "1 image attached" : $"{images.Count} images attached";
            Children.Add(_images);
            Children.Add(_notice);
            Apply(owner);
        }

        public string Text => _text;

        public bool Streaming { get; set; }

        public string Notice
        {
            get => _notice.Text;
            set => _notice.Text = value ?? "";
        }

        public void Apply(ChatPanel owner)
        {
            var scale = owner._fontScale;
            var density = owner._density;
            if (_question != null) _question.FontSize = 13 * scale;
            if (_reply != null)
            {
                _reply.FontSize = 13 * scale;
                _reply.LineHeight = density.LineHeight;
                _reply.ParagraphSpacing = density.ParagraphSpacing;
                _reply.ListItemSpacing = density.ListItemSpacing;
            }
        }

        public void Append(string text)
        {
            _text += text;
            if (_reply != null) _reply.Markdown = _text;
        }

        /// <summary>A tool event: a start opens a task, a completion or failure settles the open one of that name.</summary>
        public void Tool(ChatToolEvent tool)
        {
            if (_activity == null)
            {
                _activity = new ChatActivityBlock
                {
                    ExpandWhileRunning = _owner.ExpandActivityWhileRunning,
                    ReduceMotion = _owner.ReduceMotion,
                };
                _activity.ToggleRequested += () => _activity.Expanded = !_activity.Expanded;
                _activity.BeginRun("Working");
                Children.Insert(0, _activity);
            }
            var label = tool.Detail.Length > 0 ? $"{tool.Name} — {tool.Detail}" : tool.Name;
            if (tool.Phase == ChatToolPhase.Started)
            {
                _tasks.Add(new ChatActivityTask(label, 1, 0, false));
            }
            else
            {
                // Settles the latest open task of this tool; one with no start is added settled.
                var open = _tasks.FindLastIndex(t => !t.Done && t.Name.StartsWith(tool.Name, StringComparison.Ordinal));
                var settled = new ChatActivityTask(label, 1, 0, true, tool.Phase == ChatToolPhase.Failed);
                if (open >= 0) _tasks[open] = settled; else _tasks.Add(settled);
            }
            if (tool.ImagePng is { } png) _toolImages.Add(png);
            _activity.SetTasks(_tasks.ToArray());
            _activity.ToolUses = _tasks.Count;
            _activity.LiveLine = tool.Phase == ChatToolPhase.Started ? "running " + tool.Name : "";
            _images.Text = _toolImages.Count == 0 ? _images.Text
                : _toolImages.Count == 1 ? "1 image rendered by a tool" : $"{_toolImages.Count} images rendered by tools";
        }

        public void AskApproval(ChatApproval approval, Action<bool> decided)
        {
            if (_approval != null) Children.Remove(_approval);
            _approval = new ApprovalCard(approval, decided);
            Children.Add(_approval);
        }

        public override void Update(float deltaSeconds)
        {
            // The activity block settles when the reply does.
            if (!Streaming && _activity is { IsRunning: true } activity)
            {
                bool failed = _tasks.Any(t => t.Failed);
                activity.EndRun(failed ? "Worked · with a failure" : "Worked", failed, false);
            }
            base.Update(deltaSeconds);
        }

        public override void Layout()
        {
            var theme = Theme.Current;
            float x = Bounds.Left, width = Math.Max(0, Bounds.Width);
            float y = Bounds.Top;
            if (_activity != null)
            {
                _activity.ArrangeExact(SKRect.Create(x, y, width, Math.Max(40, _activity.SizeRequest.Height)));
                _activity.Layout();
                y = _activity.Bounds.Bottom + 8;
            }
            if (_bubble != null && _question != null)
            {
                // The user's bubble sits at the right, as wide as its text (capped).
                _bubble.Background = theme.Color.Accent.WithAlpha(36);
                _question.Color = theme.Color.Text;
                using var font = theme.Typography.Font(_question.FontSize);
                var longest = _question.Text.Split('\n').Select(l => font.MeasureText(l)).DefaultIfEmpty(0).Max();
                var bubbleWidth = Math.Min(width * 0.85f, longest + 28);
                var inner = Math.Max(0, bubbleWidth - 28);
                _question.ArrangeExact(SKRect.Create(0, 0, inner, 0));
                _question.Layout();
                var innerHeight = Math.Max(_question.FontSize * 1.4f, _question.Bounds.Height);
                _bubble.ArrangeExact(SKRect.Create(x + width - bubbleWidth, y, bubbleWidth, innerHeight + 20));
                _question.ArrangeExact(SKRect.Create(_bubble.Bounds.Left + 14, _bubble.Bounds.Top + 10, inner, innerHeight));
                y = _bubble.Bounds.Bottom;
            }
            if (_reply != null)
            {
                var showsText = _text.Length > 0 || Streaming;
                _reply.ArrangeExact(showsText ? SKRect.Create(x, y, width, Math.Max(20, _reply.SizeRequest.Height)) : SKRect.Empty);
                if (showsText)
                {
                    _reply.Layout();
                    y = _reply.Bounds.Bottom;
                }
            }
            foreach (var line in new[] { _images, _notice })
            {
                if (line.Text.Length == 0) { line.ArrangeExact(SKRect.Empty); continue; }
                line.Color = line == _notice ? theme.Color.StatusWarnText : theme.Color.TextMuted;
                line.ArrangeExact(SKRect.Create(x, y + 4, width, 0));
                line.Layout();
                y = line.Bounds.Bottom;
            }
            if (_approval != null)
            {
                _approval.ArrangeExact(SKRect.Create(x, y + 8, width, ApprovalCard.Height));
                y = _approval.Bounds.Bottom;
            }
            // A reply still waiting for its first token keeps one line's room.
            if (Streaming && y - Bounds.Top < 20) y = Bounds.Top + 20;
            SelfSize(SKRect.Create(Bounds.Left, Bounds.Top, Bounds.Width, Math.Max(1, y - Bounds.Top)));
            // The children were placed above; their own layouts run once more at their final seats.
            foreach (var child in Children) if (child != _activity && child != _reply && child != _bubble) child.Layout();
            _bubble?.Layout();
        }

        protected override void OnDraw(SKCanvas canvas)
        {
            base.OnDraw(canvas);
            // A reply still waiting for its first token shows three dots.
            if (!Streaming || _text.Length > 0 || _reply == null) return;
            using var dot = new SKPaint { Color = Theme.Current.Color.TextMuted, IsAntialias = true };
            for (int i = 0; i < 3; i++)
                canvas.DrawCircle(Bounds.Left + 6 + i * 10, Bounds.Top + 10, 3, dot);
        }
    }

    /// <summary>A tool call waiting on the user: its question, Allow and Deny. Deciding settles the
    /// approval the call awaits, and the card then says what was decided.</summary>
    private sealed class ApprovalCard : Panel
    {
        public const float Height = 72f;
        private readonly TextBlock _question;
        private readonly Button _allow;
        private readonly Button _deny;
        private readonly ChatApproval _approval;

        public ApprovalCard(ChatApproval approval, Action<bool> decided)
        {
            _approval = approval;
            CornerRadius = 8;
            _question = new TextBlock { Text = approval.Question, FontSize = 12 };
            _allow = new Button { Text = "Allow", Variant = ButtonVariant.Primary, FontSize = 12 };
            _deny = new Button { Text = "Deny", Variant = ButtonVariant.Secondary, FontSize = 12 };
            _allow.Clicked += () => { approval.Approve(); decided(true); };
            _deny.Clicked += () => { approval.Deny(); decided(false); };
            Children.Add(_question);
            Children.Add(_allow);
            Children.Add(_deny);
        }

        protected override SKColor ResolveBackground(ThemeData theme) => theme.Color.Surface;

        public override void Layout()
        {
            var decided = _approval.Decided;
            _question.Text = decided is null ? _approval.Question
                : (decided.Value ? "Allowed — " : "Denied — ") + _approval.Question;
            _question.Color = Theme.Current.Color.Text;
            _question.ArrangeExact(SKRect.Create(Bounds.Left + 12, Bounds.Top + 8, Math.Max(0, Bounds.Width - 24), 32));
            bool open = decided is null;
            _allow.ArrangeExact(open ? SKRect.Create(Bounds.Right - 12 - 80, Bounds.Bottom - 36, 80, 28) : SKRect.Empty);
            _deny.ArrangeExact(open ? SKRect.Create(Bounds.Right - 12 - 80 - 8 - 70, Bounds.Bottom - 36, 70, 28) : SKRect.Empty);
            base.Layout();
        }
    }
}
