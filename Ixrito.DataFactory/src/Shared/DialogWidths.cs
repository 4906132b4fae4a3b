namespace Ixrito.DataFactory.Shared;

/// <summary>
/// Dialog widths, kept in one place so the confirm/edit surfaces stay consistent across
/// the sample and read as one product.
///
/// Two banded widths, nothing finer. Standard for everyday create/confirm/edit/pick;
/// Proposal for the diff/reconcile surfaces, which lean on monospace columns and need
/// the air or they read as a wall of text.
/// </summary>
public static class DialogWidths
{
    /// <summary>Everyday create/confirm/edit/pick.</summary>
    public const float Standard = 440f;

    /// <summary>Diff, reconcile and preview: monospace columns stay aligned and the dialog
    /// earns its width.</summary>
    public const float Proposal = 560f;
}
