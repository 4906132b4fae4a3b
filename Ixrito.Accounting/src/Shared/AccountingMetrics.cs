namespace Ixrito.Accounting.Shared;


/// <summary>
/// Widths that mean the same thing on every accounting page.
///
/// Each page used to carry its own copy of these, and two editors on the same window could have a
/// different idea of where its column ended. A rule that has to be kept in step with another file is
/// not a rule — it is a search for spaces.
/// </summary>
public static class AccountingMetrics
{
   /// <summary>
   /// The widest a column of prose, a summary or a field group is allowed to be.
   ///
   /// Past this a line of text outruns the eye and the work looks sparse rather than open. It is about
   /// 72 characters of UI 10.5, which is where reading stops being effortless.
   /// </summary>
   public const float ReadingColumn = 720;

   /// <summary>
   /// Where a grid's two columns are allowed to appear.
   ///
   /// This is a lower bound, not the target: a column must be at least this wide. The useful width is
   /// <c>(width - gap) / 2</c>, measured by <c>CanFold</c>, so a wider window gives the same two
   /// columns a little more room rather than a wall of prose.
   /// </summary>
   [Obsolete(
      "Use FormSectionGrid.ColumnsIn(containerWidth). 640 produced 292px columns.")]
   public const float TwoColumnFold = 640;

   /// <summary>
   /// The body column of a dialog that carries a form or a picker.
   ///
   /// This corresponds to <c>IxritoMetrics.DialogWidth</c> in the UI library and once had a different
   /// value in each editor. A single source of truth is the only thing keeping the posting dialog and its
   /// account picker the same width.
   /// </summary>
   /// <remarks>
   /// Dialogs are sized by body column plus the shell padding, not by an arbitrary pixel total. 688 is the dialog
   /// body Settings was designed to occupy; 752 is the resulting outer width. The token remains 720 because existing
   /// dialog code already receives that value as its requested total, and the dialog applies its 32dp padding inside
   /// it rather than adding a second 64dp allowance. Keeping the constant and the dialog's arithmetic together is the
   /// point: Settings and Posting must not drift into two interpretations of the same width again.
   ///
   /// This was 620, or 460 before the accounting components were added. Both were too small for the
   /// transaction dialog once it carried an account picker and figures: the page wrapped instead of
   /// resizing, and the picker overlapped the fields beside it. It is the maximum, not the default —
   /// every dialog still arranges itself to its content.
   /// </remarks>
   public const float WideDialog = 752;
   /// <summary>
   /// The body a wide dialog was designed to give: 752 outer width less 32 of padding on each side.
   /// </summary>
   public const float WideDialogBody = 688;
   /// <summary>
   /// The total existing dialog code asks for; the dialog puts its padding inside this figure
   /// rather than adding it on top.
   /// </summary>
   public const float WideDialogToken = 720;

   /// <summary>
   /// The width of a dialog whose body is a single short field, such as asking for one name.
   /// </summary>
   public const float StandardDialogWidth = 420;

   /// <summary>
   /// The usable column of a small dialog. Named separately so that "the dialog is 440 wide" is a
   /// sentence you can search for, not the coincidence that 420 + 2×10 happened to be 440 when this
   /// was written.
   ///
   /// The ten is the dialog padding. Widening the dialog now <b>widens this column by the same
   /// amount</b> rather than widening a frame around a fixed field. A field must never have to carry
   /// the dialog's padding.
   /// </summary>
   public const float StandardDialog = StandardDialogWidth + 2 * 10;

   /// <summary>
   /// A money column, wide enough for 8 digits, the sign, a separator and the 4dp a debit can carry
   /// beside it.
   ///
   /// Was ColWidth elsewhere.
   /// </summary>
   public const float MoneyColumn = 110;

   /// <summary>
   /// The height of a page footer strip.
   ///
   /// Was FootStrip elsewhere.
   /// </summary>
   public const float FootStrip = 34;
}
