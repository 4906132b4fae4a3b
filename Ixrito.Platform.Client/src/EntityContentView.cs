using System.Collections.Generic;

namespace Ixrito.Platform.Client
{
    /// <summary>
    /// Mirror of <c>Ixrito.Platform.Api.EntityView</c> (<c>D4</c>): 'null' means the entity is absent
    /// from the saved checkpoint, distinct from a declared entity with zero attributes.
    /// </summary>
    public sealed record EntityContentView(
        string Name,
        int Attributes,
        List<string> Lists,
        string Ownership);
}
