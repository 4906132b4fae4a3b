/*
 * Bundles the shell, four page objects, a keyed page lookup and a PendingWork value into one
 * record that callers build once, copy with `with` and split apart by deconstruction.
 */
using System.Collections.Generic;
using Ixrito.Application;
using Ixrito.Communications.Channels;
using Ixrito.Communications.Dashboard;
using Ixrito.Communications.MessageLog;
using Ixrito.Communications.Reporting;
using Ixrito.Settings;
using Microsoft.Extensions.DependencyInjection;
using SkiaSharp;

namespace Ixrito.Communications;

/// <summary>
/// Being a record, two instances are equal when all seven properties are equal under each type's
/// default equality.
/// </summary>
public sealed record CommunicationsApp
{
    /// <summary>
    /// Stores each argument as given, without null checks.
    /// </summary>
    public CommunicationsApp(
        CommunicationsShell Shell,
        OverviewPage Overview,
        MessageLogPage MessageLog,
        ChannelsPage Channels,
        ReportingPage Reporting,
        IReadOnlyDictionary<string, UiElement> Pages,
        PendingWork Pending)
    {
        this.Shell = Shell;
        this.Overview = Overview;
        this.MessageLog = MessageLog;
        this.Channels = Channels;
        this.Reporting = Reporting;
        this.Pages = Pages;
        this.Pending = Pending;
    }

    /// <summary>
    /// Init-only setters mean values change only at construction or through a `with` copy.
    /// </summary>
    public CommunicationsShell Shell { get; init; }
    public OverviewPage Overview { get; init; }
    public MessageLogPage MessageLog { get; init; }
    public ChannelsPage Channels { get; init; }
    public ReportingPage Reporting { get; init; }
    public IReadOnlyDictionary<string, UiElement> Pages { get; init; }
    public PendingWork Pending { get; init; }

    /// <summary>
    /// Outputs follow the constructor's order, so `var (shell, overview, log, channels, reporting,
    /// pages, pending) = app;` returns the values passed in.
    /// </summary>
    public void Deconstruct(
        out CommunicationsShell Shell,
        out OverviewPage Overview,
        out MessageLogPage MessageLog,
        out ChannelsPage Channels,
        out ReportingPage Reporting,
        out IReadOnlyDictionary<string, UiElement> Pages,
        out PendingWork Pending)
    {
        Shell = this.Shell;
        Overview = this.Overview;
        MessageLog = this.MessageLog;
        Channels = this.Channels;
        Reporting = this.Reporting;
        Pages = this.Pages;
        Pending = this.Pending;
    }
}
