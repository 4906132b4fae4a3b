namespace Ixrito.Markup;

/// <summary>
/// The standardized sample answers (CXM-101), now one host among many rather than the engine's
/// only answer: a patch still lifts into a tree that reads true, but a consumer opts in with
/// <c>--host sample</c> (the CLI) or a caller handing the engine this host directly. Its shapes
/// are the server's fixture shapes; the strings are the decisions in CXM-040.
/// </summary>
public sealed class SampleHostValues : IHostValues
{
    /// <summary>The process-wide instance, for hosts that want a stateless default.</summary>
    public static SampleHostValues Instance { get; } = new SampleHostValues();

    /// <summary>Every token the sample answers, for the CLI's host listing.</summary>
    public static IReadOnlyCollection<string> Tokens => Values.Keys;

    /// <summary>The structured answers — crumbs, commands, status — keyed by token.</summary>
    static readonly Dictionary<string, object> Shapes = new(StringComparer.Ordinal)
    {
        ["{form.breadcrumb}"] = new HostCrumb[]
        {
            new HostCrumb("Entities", null),
            new HostCrumb("Order", null),
            new HostCrumb("Forms", null),
            new HostCrumb("order-main", null),
        },
        ["{entity.commands.header}"] = new HostCommand[]
        {
            new HostCommand("sendReminders", "Send reminders", "Mail", true),
            new HostCommand("export", "Export", "Upload", true),
        },
        ["{entity.commands.footer}"] = new HostCommand[]
        {
            new HostCommand("createInvoice", "Create invoice", "Document", true),
            new HostCommand("duplicate", "Duplicate", "Copy", true),
        },
        ["{entity.status}"] = new HostStatus("open", "Open",
        [
            new HostTransition("closed", "Close"),
            new HostTransition("cancelled", "Cancel"),
        ]),
    };

    /// <summary>The text answers, keyed by token.</summary>
    static readonly Dictionary<string, string> Values = new(StringComparer.Ordinal)
    {
        ["{form.breadcrumb}"] = "Entities › Order › Forms › order-main",
        ["{form.title}"] = "order-main",
        ["{form.subtitle}"] = "forms/order-main.form.json",
        ["{form.dirty}"] = "no changes",
        ["{form.state}"] = "Customized",
        ["{form.saveHint}"] = "Saves to orders · nothing posts",
        ["{form.tabs}"] = "Order · Lines · Shipping",
        ["{form.activeTab}"] = "Order",
        ["{form.record}"] = "Order #10248",
        ["{entity.displayName}"] = "Order",
        ["{entity.plural}"] = "Orders",
        ["{entity.commands.header}"] = "Send reminders · Export",
        ["{entity.commands.footer}"] = "Create invoice · Duplicate",
        ["{entity.status}"] = "Open",
        ["{entity.statusTransitions}"] = "Close · Cancel",
        ["{view.title}"] = "Order · Forms",
        ["{view.counts}"] = "3 forms · 1 generated",
        ["{view.selection}"] = "order-main",
        ["{view.list}"] = "Order · Customer · Product · Invoice",
        ["{view.filters}"] = "All · Generated · Customized · Unlisted",
        ["{view.search}"] = "Search forms",
        ["{view.footStrip}"] = "3 of 3 shown",
        ["{view.ticks}"] = "2",
        ["{dialog.title}"] = "Edit property",
        ["{dialog.action}"] = "Save",
        ["{owned.cancel}"] = "Cancel",
        ["{owned.save}"] = "Save",
        ["{owned.edit}"] = "Edit",
        ["{owned.delete}"] = "Delete",
    };

    /// <inheritdoc />
    public object? Resolve(string token) => Shapes.GetValueOrDefault(token) ?? Values.GetValueOrDefault(token);
}
