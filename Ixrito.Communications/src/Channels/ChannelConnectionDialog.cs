/*
 * Edits one channel's outbound and inbound connection in a two-column dialog. The constructor
 * fills a private Body panel from the given connection. Save reads the form back over the current
 * Connection, passes it and any typed passwords to ChannelService, and on success replaces
 * Connection, refills the form and raises Saved. Test asks the service to connect with the
 * channel's stored connection and writes the returned lines into the transcript. Both end in Show,
 * which opens the notice and re-runs layout, because the notice and transcript change how tall the
 * body wants to be.
 */
using Ixrito.Application;
using Ixrito.Communications.Application.Channels;
using SkiaSharp;

namespace Ixrito.Communications.Channels;

/// <summary>
/// A channel's connection: sending (SMTP) on the left, receiving (IMAP or POP3) on the right.
/// Save validates and stores through <see cref="ChannelService.SaveConnectionAsync"/>; Test
/// connects with what is saved (<see cref="ChannelService.TestAsync"/>) and shows the transcript.
/// </summary>
/// <remarks>
/// A password box left empty keeps the stored credential. Polling is on while "Poll every" is
/// above zero seconds.
/// </remarks>
public sealed class ChannelConnectionDialog : Dialog
{
    private readonly ChannelService _service;
    private readonly PendingWork _pending;
    private readonly Channel _channel;
    /// <summary>
    /// Holds every field and does all placement; the public field properties below only pass
    /// through to it.
    /// </summary>
    private readonly Body _body;

    /// <summary>Raised with the stored connection after a save.</summary>
    public event Action<ChannelConnection>? Saved;

    public Button CloseButton { get; }
    public Button TestButton { get; }
    public Button SaveButton { get; }

    /// <summary>The connection as last loaded or saved.</summary>
    public ChannelConnection Connection { get; private set; }

    /// <summary>The last notice's title and message, or null before any.</summary>
    public (string Title, string Message)? Notice => _body.Notice.IsOpen ? (_body.Notice.Title, _body.Notice.Message) : null;

    /// <summary>The last test's transcript lines, joined.</summary>
    public string Transcript => _body.Transcript.Text;

    /// <summary>The form's fields, for the host and for tests.</summary>
    public TextBox OutHost => _body.OutHost;
    public TextBox OutPort => _body.OutPort;
    public ComboBox OutEncryption => _body.OutEncryption;
    public TextBox OutUser => _body.OutUser;
    public PasswordBox OutPassword => _body.OutPassword;
    public TextBox EnvelopeFrom => _body.EnvelopeFrom;
    public ComboBox InProtocol => _body.InProtocol;
    public TextBox InHost => _body.InHost;
    public TextBox InPort => _body.InPort;
    public ComboBox InEncryption => _body.InEncryption;
    public TextBox Mailbox => _body.Mailbox;
    public PasswordBox InPassword => _body.InPassword;
    public TextBox Folder => _body.Folder;
    public TextBox PollSeconds => _body.PollSeconds;
    public ComboBox AfterFetchBox => _body.AfterFetch;

    public ChannelConnectionDialog(ChannelService service, PendingWork pending, Channel channel, ChannelConnection connection)
    {
        _service = service ?? throw new ArgumentNullException(nameof(service));
        _pending = pending ?? throw new ArgumentNullException(nameof(pending));
        _channel = channel ?? throw new ArgumentNullException(nameof(channel));
        Connection = connection ?? throw new ArgumentNullException(nameof(connection));
        _body = new Body(service);
        // Filled before Content is set, so the form shows the given connection from the first
        // layout on.
        _body.Fill(connection);

        Width = 760;
        Title = "Configure " + channel.Name;
        Content = _body;

        CloseButton = new Button { Text = "Close", Variant = ButtonVariant.Secondary };
        TestButton = new Button { Text = "Test connection", Variant = ButtonVariant.Secondary };
        SaveButton = new Button { Text = "Save", Variant = ButtonVariant.Primary };
        CloseButton.Clicked += Close;
        // A click handler cannot await, so the Task from TestAsync or SaveAsync is handed to
        // PendingWork.Track instead of being dropped.
        TestButton.Clicked += () => _pending.Track(TestAsync());
        SaveButton.Clicked += () => _pending.Track(SaveAsync());
        Buttons.Add(CloseButton);
        Buttons.Add(TestButton);
        Buttons.Add(SaveButton);
    }

    /// <summary>Stores the form, or says which fields stop it.</summary>
    public async Task<ConnectionSaveResult> SaveAsync(CancellationToken ct = default)
    {
        // Read overlays the form on the current Connection, so values the form does not show keep
        // what was loaded or last saved.
        var edit = _body.Read(Connection);
        // Only a non-empty password box is sent as a new password; an empty one is sent as null.
        var result = await _service.SaveConnectionAsync(_channel.Id, edit,
            _body.OutPassword.Text.Length == 0 ? null : _body.OutPassword.Text,
            _body.InPassword.Text.Length == 0 ? null : _body.InPassword.Text, ct).ConfigureAwait(false);
        if (!result.Saved)
        {
            // Each refusal becomes one "Field: Message" line, so two refused fields give a
            // two-line notice; Connection and the form stay as they were.
            Show(InfoBarSeverity.Error, "That will not save",
                string.Join("\n", result.Errors.Select(e => e.Field + ": " + e.Message)));
            return result;
        }

        Connection = result.Connection;
        // Refilling from the stored result shows what the service kept and empties both password
        // boxes again, since Fill clears them.
        _body.Fill(Connection);
        Show(InfoBarSeverity.Success, "Saved", "Test connection connects with what is saved.");
        // Raised after the refill, so a handler that reads Connection sees the saved value.
        Saved?.Invoke(Connection);
        return result;
    }

    /// <summary>Connects with the saved connection and shows what was said.</summary>
    public async Task<ConnectionTestResult> TestAsync(CancellationToken ct = default)
    {
        // Only the channel id is passed, so edits not yet saved are not part of the test.
        var result = await _service.TestAsync(_channel.Id, ct).ConfigureAwait(false);
        _body.Transcript.Text = string.Join("\n", result.Lines);
        // The title is "Test " plus the verdict; the message is the error when there is one,
        // otherwise result.At in local time as HH:mm:ss.
        Show(result.Passed ? InfoBarSeverity.Success : InfoBarSeverity.Error, "Test " + result.Verdict,
            result.Error ?? $"Connected at {result.At.ToLocalTime():HH:mm:ss}.");
        return result;
    }

    private void Show(InfoBarSeverity severity, string title, string message)
    {
        _body.Notice.Severity = severity;
        _body.Notice.Title = title;
        _body.Notice.Message = message;
        _body.Notice.IsOpen = true;
        // The notice and transcript are height the dialog has to give back.
        Layout();
    }

    /// <summary>
    /// Lays out the labelled fields as a left (sending) and right (receiving) column, with the
    /// caveat, notice and transcript below them, and converts between the form and
    /// ChannelConnection records.
    /// </summary>
    private sealed class Body : Panel, IDialogContent
    {
        /// <summary>
        /// Layout sizes shared by Place, FieldsHeight, PreferredHeight and Layout; FieldH plus Gap
        /// is the pitch of one row.
        /// </summary>
        private const float LabelW = 110, FieldH = 28, Gap = 6, HeadH = 20, ColumnGap = 24;

        /// <summary>
        /// The encryption combos' indexes are cast straight to and from Encryption, which lines up
        /// while the enum's values run 0, 1, 2 in declaration order.
        /// </summary>
        private static readonly string[] Encryptions = Enum.GetNames<Encryption>();

        internal readonly TextBox OutHost = new() { Placeholder = "smtp.example.com" };
        internal readonly TextBox OutPort = new();
        internal readonly ComboBox OutEncryption = new();
        internal readonly TextBox OutUser = new() { Placeholder = "(no sign-in)" };
        internal readonly PasswordBox OutPassword = new();
        internal readonly TextBox EnvelopeFrom = new() { Placeholder = "comms@example.com" };

        internal readonly ComboBox InProtocol = new();
        internal readonly TextBox InHost = new() { Placeholder = "imap.example.com" };
        internal readonly TextBox InPort = new();
        internal readonly ComboBox InEncryption = new();
        internal readonly TextBox Mailbox = new() { Placeholder = "replies@example.com" };
        internal readonly PasswordBox InPassword = new();
        internal readonly TextBox Folder = new() { Placeholder = "INBOX" };
        internal readonly TextBox PollSeconds = new();
        internal readonly ComboBox AfterFetch = new();
        /// <summary>
        /// Shows InboundRules' remark for the chosen protocol and after-fetch choice, or nothing
        /// when it has none.
        /// </summary>
        internal readonly TextBlock Caveat = new() { FontSize = 11.5f };

        /// <summary>
        /// Starts closed, which is why the dialog's Notice property is null until Show first opens
        /// it.
        /// </summary>
        internal readonly InfoBar Notice = new() { IsClosable = false, IsOpen = false, WrapMessage = true };
        internal readonly TextBlock Transcript = new() { FontSize = 11.5f, Selectable = true };

        private readonly ChannelService _service;
        private readonly List<(TextBlock Label, UiElement Field)> _left = [];
        private readonly List<(TextBlock Label, UiElement Field)> _right = [];
        private readonly TextBlock _sending = new() { FontSize = 12.5f, Bold = true, Text = "Sending (SMTP)" };
        private readonly TextBlock _receiving = new() { FontSize = 12.5f, Bold = true, Text = "Receiving" };
        /// <summary>
        /// The inbound settings last shown; the protocol switch reads the form over it under its
        /// old protocol.
        /// </summary>
        private Inbound? _inbound;
        /// <summary>
        /// True while ShowInbound writes the controls, so the SelectionChanged handlers ignore
        /// changes made by code rather than by the user.
        /// </summary>
        private bool _filling;

        public Body(ChannelService service)
        {
            _service = service;
            OutEncryption.Items.AddRange(Encryptions);
            InEncryption.Items.AddRange(Encryptions);
            // The combo's order is InboundProtocol's.
            InProtocol.Items.AddRange(["IMAP", "POP3"]);
            // Switching protocol moves the port and the after-fetch choice with it.
            InProtocol.SelectionChanged += index =>
            {
                // A negative index means no selection; nothing is switched before the first fill
                // either.
                if (_filling || _inbound is null || index < 0) return;
                // The form is read under the protocol it was filled for, then switched.
                ShowInbound(InboundRules.Switch(ReadInbound(_inbound, _inbound.Protocol), (InboundProtocol)index));
            };
            // Changing the after-fetch choice alters no other field, only the caveat text.
            AfterFetch.SelectionChanged += _ => { if (!_filling && _inbound is not null) ShowCaveat(); };

            Children.Add(_sending);
            Children.Add(_receiving);
            Row(_left, "Host", OutHost);
            Row(_left, "Port", OutPort);
            Row(_left, "Encryption", OutEncryption);
            Row(_left, "User", OutUser);
            Row(_left, "Password", OutPassword);
            Row(_left, "Envelope from", EnvelopeFrom);
            Row(_right, "Protocol", InProtocol);
            Row(_right, "Host", InHost);
            Row(_right, "Port", InPort);
            Row(_right, "Encryption", InEncryption);
            Row(_right, "Mailbox", Mailbox);
            Row(_right, "Password", InPassword);
            Row(_right, "Folder", Folder);
            Row(_right, "Poll every (s)", PollSeconds);
            Row(_right, "After fetch", AfterFetch);
            Children.Add(Caveat);
            Children.Add(Notice);
            Children.Add(Transcript);
        }

        /// <summary>
        /// Each label and field goes into a column list, which Place walks for position, and into
        /// Children.
        /// </summary>
        private void Row(List<(TextBlock, UiElement)> column, string label, UiElement field)
        {
            var text = new TextBlock { FontSize = 12.5f, Text = label };
            column.Add((text, field));
            Children.Add(text);
            Children.Add(field);
        }

        internal void Fill(ChannelConnection connection)
        {
            // Both Out and In are required here; a null part throws on its first member access.
            var o = connection.Out!;
            OutHost.Text = o.Host;
            // Written in the invariant culture because Number parses in it, so the port reads back
            // unchanged.
            OutPort.Text = o.Port.ToString(System.Globalization.CultureInfo.InvariantCulture);
            OutEncryption.SelectedIndex = (int)o.Encryption;
            OutUser.Text = o.User;
            EnvelopeFrom.Text = o.EnvelopeFrom;
            // The box is set from the service's CredentialView of the stored secret and hint, not
            // from the secret itself.
            Password(OutPassword, _service.Credential(o.Secret, o.SecretHint));
            ShowInbound(connection.In!);
            Password(InPassword, _service.Credential(connection.In!.Secret, connection.In.SecretHint));
        }

        /// <summary>The stored value is never shown: the box is empty, its placeholder the hint,
        /// and it is off where the host cannot hold a credential.</summary>
        private static void Password(PasswordBox box, CredentialView view)
        {
            box.Text = "";
            // A replaceable credential shows its display text as the placeholder; otherwise the
            // refusal text shows and the box is disabled.
            box.Placeholder = view.CanReplace ? view.Display : view.Refusal;
            box.IsEnabled = view.CanReplace;
        }

        private void ShowInbound(Inbound inbound)
        {
            _filling = true;
            try
            {
                _inbound = inbound;
                // Any SelectionChanged raised by these assignments is ignored by the handlers
                // because _filling is set.
                InProtocol.SelectedIndex = (int)inbound.Protocol;
                InHost.Text = inbound.Host;
                InPort.Text = inbound.Port.ToString(System.Globalization.CultureInfo.InvariantCulture);
                InEncryption.SelectedIndex = (int)inbound.Encryption;
                Mailbox.Text = inbound.Mailbox ?? "";
                Folder.Text = inbound.Folder;
                // Folder stays editable only for protocols where InboundRules says a folder
                // applies.
                Folder.IsEnabled = InboundRules.FolderApplies(inbound.Protocol);
                // Whole seconds only: a 90.7-second interval shows as 90, and saving without a
                // change stores 90.
                PollSeconds.Text = ((int)inbound.Poll.TotalSeconds).ToString(System.Globalization.CultureInfo.InvariantCulture);
                // Cleared and refilled because each protocol offers its own after-fetch choices.
                AfterFetch.Items.Clear();
                var options = InboundRules.AfterFetchOptions(inbound.Protocol);
                AfterFetch.Items.AddRange(options.Select(a => a.ToString()));
                // When the stored choice is not offered for this protocol, IndexOf gives -1 and
                // the first option is selected instead.
                AfterFetch.SelectedIndex = Math.Max(0, options.ToList().IndexOf(inbound.AfterFetch));
            }
            finally
            {
                // Cleared in finally so a failing write cannot leave both selection handlers muted
                // for good.
                _filling = false;
            }
            // Run after the flag is cleared, from the controls as they now stand.
            ShowCaveat();
        }

        private void ShowCaveat()
        {
            // No selection counts as the first protocol, the one at index 0.
            var protocol = (InboundProtocol)Math.Max(0, InProtocol.SelectedIndex);
            Caveat.Text = InboundRules.Caveat(protocol, SelectedAfterFetch(protocol)) ?? "";
        }

        private Application.Channels.AfterFetch SelectedAfterFetch(InboundProtocol protocol)
        {
            var options = InboundRules.AfterFetchOptions(protocol);
            // The clamp turns no selection (-1) into the first option and keeps a stale index
            // inside the current protocol's list.
            return options[Math.Clamp(AfterFetch.SelectedIndex, 0, options.Count - 1)];
        }

        /// <summary>The form as a connection; what the form does not show is kept from
        /// <paramref name="current"/>. A port or interval that is not a number is read as one
        /// the service's validation refuses.</summary>
        internal ChannelConnection Read(ChannelConnection current) =>
            current with
            {
                Out = current.Out! with
                {
                    // Text fields are trimmed, so a host typed with a trailing space is stored
                    // without it.
                    Host = OutHost.Text.Trim(),
                    Port = Number(OutPort.Text, 0),
                    Encryption = (Encryption)Math.Max(0, OutEncryption.SelectedIndex),
                    User = OutUser.Text.Trim(),
                    EnvelopeFrom = EnvelopeFrom.Text.Trim(),
                },
                In = ReadInbound(current.In!, (InboundProtocol)Math.Max(0, InProtocol.SelectedIndex)),
            };

        /// <summary>
        /// The protocol is a parameter, not read from the combo, so the switch handler can read the
        /// form under the protocol it was filled for; AfterFetch is looked up in that protocol's
        /// list.
        /// </summary>
        private Inbound ReadInbound(Inbound current, InboundProtocol protocol)
        {
            return current with
            {
                Protocol = protocol,
                Host = InHost.Text.Trim(),
                Port = Number(InPort.Text, 0),
                Encryption = (Encryption)Math.Max(0, InEncryption.SelectedIndex),
                Mailbox = Mailbox.Text.Trim(),
                Folder = Folder.Text.Trim(),
                Poll = TimeSpan.FromSeconds(Number(PollSeconds.Text, -1)),
                AfterFetch = SelectedAfterFetch(protocol),
            };
        }

        /// <summary>
        /// Surrounding spaces are ignored and a sign is allowed; anything else unparsable gives the
        /// fallback, so "abc" as the poll interval becomes -1 seconds.
        /// </summary>
        private static int Number(string text, int otherwise) =>
            int.TryParse(text.Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var n) ? n : otherwise;

        /// <summary>
        /// Before the first arrange Bounds.Width is 0, so a width of 728 is assumed: (728 - 24) / 2
        /// gives columns of 352.
        /// </summary>
        private float ColumnWidth => ((Bounds.Width > 0 ? Bounds.Width : 728) - ColumnGap) / 2;

        /// <summary>
        /// Header, gap, the longer column's rows and 18 for the caveat line: with 9 receiving rows
        /// that is 20 + 6 + 9 × 34 + 18 = 350.
        /// </summary>
        private float FieldsHeight => HeadH + Gap + Math.Max(_left.Count, _right.Count) * (FieldH + Gap) + 18;

        public float PreferredHeight
        {
            get
            {
                var width = Bounds.Width > 0 ? Bounds.Width : 728;
                var height = FieldsHeight;
                // The notice is measured at the same width it will be arranged at.
                if (Notice.IsOpen) height += Gap + Notice.MeasuredHeight(width);
                // Estimated as lines × 11.5 × 1.4 plus 8: a three-line transcript adds 6 + 48.3 +
                // 8 = 62.3.
                if (Transcript.Text.Length > 0) height += Gap + (Transcript.Text.Count(c => c == '\n') + 1) * 11.5f * 1.4f + 8;
                return height;
            }
        }

        public override void Layout()
        {
            var x = Bounds.Left;
            var y = Bounds.Top;
            var w = ColumnWidth;
            _sending.Arrange(SKRect.Create(x, y, w, HeadH));
            _receiving.Arrange(SKRect.Create(x + w + ColumnGap, y, w, HeadH));
            Place(_left, x, y + HeadH + Gap, w);
            var bottom = Place(_right, x + w + ColumnGap, y + HeadH + Gap, w);
            // Sits under the last receiving row, in the 18 reserved at the end of FieldsHeight.
            Caveat.Arrange(SKRect.Create(x + w + ColumnGap, bottom, w, 18));
            // Advancing by FieldsHeight rather than by either column's bottom keeps the lower
            // section at the same place whichever column is longer.
            y += FieldsHeight;
            if (Notice.IsOpen)
            {
                var h = Notice.MeasuredHeight(Bounds.Width);
                Notice.Arrange(SKRect.Create(x, y + Gap, Bounds.Width, h));
                y += Gap + h;
            }
            else Notice.Arrange(default);
            // The transcript takes whatever height is left down to Bounds.Bottom, never less than
            // zero, and an empty rectangle while it has no text.
            Transcript.Arrange(Transcript.Text.Length > 0 ? SKRect.Create(x, y + Gap, Bounds.Width, Math.Max(0, Bounds.Bottom - y - Gap)) : default);
            base.Layout();
        }

        private static float Place(List<(TextBlock Label, UiElement Field)> rows, float x, float y, float w)
        {
            foreach (var (label, field) in rows)
            {
                // The 16-high label sits 6 below the row top, inside the 28-high field beside it.
                label.Arrange(SKRect.Create(x, y + 6, LabelW, 16));
                field.Arrange(SKRect.Create(x + LabelW, y, w - LabelW, FieldH));
                y += FieldH + Gap;
            }
            return y;
        }
    }
}
