using Ixrito.DataFactory.Application.Alerts;
using Ixrito.DataFactory.Application.Builder;
using Ixrito.DataFactory.Application.Datasets;
using Ixrito.DataFactory.Application.LinkedServices;
using Ixrito.DataFactory.Application.Monitoring;
using Ixrito.DataFactory.Application.Notebooks;
using Ixrito.DataFactory.Application.Pipelines;
using Ixrito.DataFactory.Application.Triggers;

namespace Ixrito.DataFactory.Application;

/// <summary>Startup parameters for the Data Factory application layer.</summary>
public sealed record DataFactoryAppOptions(string DataDir)
{
    /// <summary>The default data root: <c>~/.ixrito/datafactory</c>.</summary>
    public static string DefaultDataDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                     ".ixrito", "datafactory");
}

/// <summary>
/// Every store of the Data Factory, grouped in one record.
/// </summary>
public sealed record DataFactoryStores(
    IPipelineStore Pipelines,
    IPipelineGraphStore Graphs,
    IDatasetStore Datasets,
    ILinkedServiceStore LinkedServices,
    ITriggerStore Triggers,
    IAlertStore Alerts,
    IMonitoringStore Monitoring,
    INotebookStore Notebooks);
