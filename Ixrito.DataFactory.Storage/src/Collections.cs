namespace Ixrito.DataFactory.Storage;

/// <summary>The collections, one per register.</summary>
public static class Collections
{
    /// <summary>Pipelines.</summary>
    public const string Pipelines = "pipelines";

    /// <summary>Datasets.</summary>
    public const string Datasets = "datasets";

    /// <summary>Linked services.</summary>
    public const string LinkedServices = "linkedServices";

    /// <summary>Triggers.</summary>
    public const string Triggers = "triggers";

    /// <summary>Alerts.</summary>
    public const string Alerts = "alerts";

    /// <summary>Runs.</summary>
    public const string Runs = "runs";

    /// <summary>Notebooks.</summary>
    public const string Notebooks = "notebooks";

    /// <summary>Snippets.</summary>
    public const string Snippets = "snippets";
}
