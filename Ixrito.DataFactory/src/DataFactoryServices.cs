/*
 * A record that holds the ten application services as init-only properties; the constructor stores
 * each argument, and Deconstruct hands them back in the same order, so callers can unpack all ten
 * with one positional pattern. Because it is a record, value equality and `with` copies cover
 * every one of the ten properties.
 */
using Ixrito.DataFactory.Application.Alerts;
using Ixrito.DataFactory.Application.Builder;
using Ixrito.DataFactory.Application.Datasets;
using Ixrito.DataFactory.Application.Home;
using Ixrito.DataFactory.Application.LinkedServices;
using Ixrito.DataFactory.Application.Monitoring;
using Ixrito.DataFactory.Application.Notebooks;
using Ixrito.DataFactory.Application.Pipelines;
using Ixrito.DataFactory.Application.Triggers;

namespace Ixrito.DataFactory;

/// <summary>
/// The Data Factory's application surface in one place: every facade the pages speak,
/// composed once at startup. Distinct from <see cref="DataFactoryApp"/> — this record
/// carries the services, that one carries the element tree.
/// </summary>
public sealed record DataFactoryServices
{
    /// <summary>
    /// No argument is checked, so a null passed here is stored as is and only surfaces when a page
    /// calls that service.
    /// </summary>
    public DataFactoryServices(
        PipelineService Pipelines,
        PipelineGraphService Graphs,
        DatasetService Datasets,
        LinkedServiceService LinkedServices,
        TriggerService Triggers,
        AlertService Alerts,
        MonitoringService Monitoring,
        HomeService Home,
        NotebookService Notebooks,
        RunLauncher Runs)
    {
        this.Pipelines = Pipelines;
        this.Graphs = Graphs;
        this.Datasets = Datasets;
        this.LinkedServices = LinkedServices;
        this.Triggers = Triggers;
        this.Alerts = Alerts;
        this.Monitoring = Monitoring;
        this.Home = Home;
        this.Notebooks = Notebooks;
        this.Runs = Runs;
    }

    /// <summary>
    /// Init-only, so after construction a property changes only in a copy: `services with { Runs =
    /// other }` yields a new record that differs just in Runs.
    /// </summary>
    public PipelineService Pipelines { get; init; }
    public PipelineGraphService Graphs { get; init; }
    public DatasetService Datasets { get; init; }
    public LinkedServiceService LinkedServices { get; init; }
    public TriggerService Triggers { get; init; }
    public AlertService Alerts { get; init; }
    public MonitoringService Monitoring { get; init; }
    public HomeService Home { get; init; }
    public NotebookService Notebooks { get; init; }

    /// <summary>The run launcher.</summary>
    public RunLauncher Runs { get; init; }

    /// <summary>
    /// The out parameters follow the constructor's order, so `var (p, g, d, l, t, a, m, h, n, r) =
    /// services;` puts Pipelines in p and Runs in r; adding a service means extending both lists in
    /// the same position.
    /// </summary>
    public void Deconstruct(
        out PipelineService Pipelines,
        out PipelineGraphService Graphs,
        out DatasetService Datasets,
        out LinkedServiceService LinkedServices,
        out TriggerService Triggers,
        out AlertService Alerts,
        out MonitoringService Monitoring,
        out HomeService Home,
        out NotebookService Notebooks,
        out RunLauncher Runs)
    {
        Pipelines = this.Pipelines;
        Graphs = this.Graphs;
        Datasets = this.Datasets;
        LinkedServices = this.LinkedServices;
        Triggers = this.Triggers;
        Alerts = this.Alerts;
        Monitoring = this.Monitoring;
        Home = this.Home;
        Notebooks = this.Notebooks;
        Runs = this.Runs;
    }
}
