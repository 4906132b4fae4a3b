namespace Ixrito.Drayage.Application;

/// <summary>
/// Which uniqueness rule a steamship line's save collided with — the same
/// organization, or the same SCAC. The front end sees the validation fault
/// (409); this is how it tells the two apart without reading the server's
/// prose, which it only ever spells in English.
/// </summary>
public enum ShippingLineConflict { Organization, Scac }

/// <summary>What each <see cref="ShippingLineConflict"/> says when it is raised.</summary>
public static class ShippingLineConflicts
{
    extension(ShippingLineConflict conflict)
    {
        /// <summary>The conflict in words: the message a <see cref="ShippingLineConflictException"/> carries.</summary>
        public string Message => conflict == ShippingLineConflict.Scac
            ? "Another shipping line already holds that SCAC. A SCAC names one line."
            : ShippingLineService.AlreadyALine;
    }
}
