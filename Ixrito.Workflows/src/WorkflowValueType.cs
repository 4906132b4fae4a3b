namespace Ixrito.Workflows;

/// <summary>
/// How a node's <c>value</c> property (and so a set-variable step's variable) is to be read.
/// The file stores the raw text either way; this records the admin's intent so the editor can
/// offer the right control and the step can decode JSON values instead of
/// silently keeping them as strings.
/// </summary>
public enum WorkflowValueType
{
    /// <summary>Plain text — the default when a node has no <c>valueType</c>.</summary>
    Text,

    /// <summary>A number.</summary>
    Number,

    /// <summary><c>true</c> or <c>false</c>.</summary>
    Boolean,

    /// <summary>JSON — an object or array, for another step to read.</summary>
    Json,
}
