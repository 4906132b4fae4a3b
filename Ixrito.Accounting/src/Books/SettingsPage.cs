/*
 * Shows a book's settings as a read-only grid with a fixed note, and optionally a list of
 * permission rows, each a label beside a toggle. Show fills the grid, throws away the previous
 * permission rows and builds new ones from the supplied list, then calls Layout. Flipping a toggle
 * starts SettingsService.SetPermissionAsync and hands the task to Working subscribers. Layout
 * stacks heading, tab strip, grid, note, permission note and rows from the top, and hides rows
 * that would pass the bottom edge.
 */
using Ixrito.Accounting.Application.Books;
using Ixrito.Accounting.Application.Hosting;
using Ixrito.Markup;
using SkiaSharp;


namespace Ixrito.Accounting.Books;


/// <summary>
/// What this book is, how it files and who may do what.
///
/// The header rows are locked: currency, fiscal-year start and country are fixed at creation because
/// every posting already made assumes them. A screen that looked editable would describe a save that
/// could not succeed, so each row is shown locked.
/// </summary>
public sealed class SettingsPage : Panel, ICollapseAware
{
   /// <summary>
   /// Any value of zero or less falls back to the current bounds width, so the default of 0 reports
   /// Bounds.Width.
   /// </summary>
   public float CollapseWidth { get => field > 0f ? field : Bounds.Width; set => field = value; } = 0f;
   /// <summary>
   /// Read from the service on every access, so Show and Layout can each see a different answer if
   /// the service's answer changes.
   /// </summary>
   public bool ShowsPermissions => SettingsService.ShowsPermissionSection(_permissions);
   public IReadOnlyList<ToggleSwitch> PermissionToggles
   {
      // Builds a new array on each call, in the order the rows were added.
      get => [.. _permissionRows.Select(r => r.toggle)];
   }

   const float Pad = 16f, RowHeight = 34f, Gap = 8f, ControlHeight = 28f;

   readonly IAccountingPermissions _permissions;

   readonly SettingsService _service;

   public event Action<Task>? Working;

   /// <summary>
   /// Passes the save task to subscribers without awaiting it, so watching for completion or
   /// failure is left to them.
   /// </summary>
   void Run(Task work)
   {
      Working?.Invoke(work);
   }

   public TabControl Tabs { get; } = new TabControl(); 
   public KeyValueGrid Book { get; } = new KeyValueGrid { IsReadOnly = true };
   readonly TextBlock _heading = new() { FontSize = 18, Bold = true, Text = "Settings" };
   public InfoBar PermissionNote { get; } = new() { Severity = InfoBarSeverity.Informational, IsClosable = false };

   readonly List<(TextBlock label, ToggleSwitch toggle)> _permissionRows = [];

   readonly TextBlock _fixedNote = new() { FontSize = 11.5f };

   const float HeaderHeight = 44f;

   public SettingsPage(SettingsService service, IAccountingPermissions permissions)
   {
      _service = service;
      _permissions = permissions;
      Tabs.Tabs.AddRange([
         new TabItem { Header = "Book", Content = new Panel() },
         new TabItem { Header = "Vocabulary", Content = new Panel()},
         new TabItem {  Header = "Permissions", Content = new Panel() },
      ]);
      _fixedNote.Text = "These were fixed when the book was created. Every posting already made assumes them.";

      Children.Add(_heading);
      Children.Add(Tabs);
      Children.Add(Book);
      Children.Add(_fixedNote);
      Children.Add(PermissionNote);
   }

   public void Show(BookSettings settings, IReadOnlyList<PermissionRow> permissions)
   {
      Book.SetRows([
         new() { Key = "Name", Value = settings.Name, Locked = true },
         new() { Key = "Currency", Value = settings.Currency, Locked = true },
         new() { Key = "Fiscal year starts", Value = settings.FiscalYearStart, Locked = true },
         new() { Key = "Country", Value = settings.Country, Locked = true },
         new() { Key = "Created", Value = settings.CreatedOn.ToString("d MMM yyyy"), Locked = true }]);

      // The old controls must leave Children before the list is cleared, or each call to Show
      // would add another set on top.
      foreach ((TextBlock label, ToggleSwitch toggle) in _permissionRows)
      {
         Children.Remove(label);
         Children.Remove(toggle);
      }
      _permissionRows.Clear();

      if (!ShowsPermissions)
      {
         PermissionNote.Message = "";
         Layout();
         return;
      }

      PermissionNote.Message = "Every action below is checked before it posts. An approval is a document — who, when, and which version they were looking at.";

      foreach (PermissionRow row in permissions)
      {
         TextBlock label = new() { FontSize = 12.5f, Text = $"{row.Action} — {row.Description}" };
         ToggleSwitch toggle = new() { IsOn = row.Granted };
         // Copied into a local so each handler keeps its own row's action.
         string action = row.Action;
         toggle.Toggled += on => Run(_service.SetPermissionAsync(action, on));
         _permissionRows.Add((label, toggle));
         Children.Add(label);
         Children.Add(toggle);
      }

      Layout();
   }

   public override void Layout()
   {
      float w = Bounds.Width;

      // With no usable size every child gets an empty rect, so none draws at a position from an
      // earlier layout.
      if (w <= 0 || Bounds.Height <= 0)
      {
         foreach (UiElement child in Children)
         {
            child.Arrange(SKRect.Empty);
         }
         base.Layout();
         return;
      }

      // 32 is Pad on both sides.
      _heading.Arrange(SKRect.Create(Bounds.Left + Pad, Bounds.Top + Pad, Math.Max(0, w - 32), 24));
      Tabs.Arrange(SKRect.Create(Bounds.Left, Bounds.Top + HeaderHeight, w, 36));

      float x = Bounds.Left + Pad;
      // Capped at 720, the same value as AccountingMetrics.ReadingColumn; at w = 1000 the column
      // is 720, at w = 400 it is 368.
      float columnWidth = Math.Min(720, Math.Max(0, w - 32));
      // Content starts 96 below the top: 44 of header, 36 of tab strip and 16 of padding.
      float y = Bounds.Top + HeaderHeight + 36 + Pad;

      //THE HEADER GRID SIZES ITSELF. ARRANGE IT AT ZERO HEIGHT, LAYOUT INSIDE IT, THEN LET IT REPORT WHAT THE NEXT ROW SHOULD START AT.
      Book.Arrange(SKRect.Create(x, y, columnWidth, 0));
      Book.Layout();
      y += Book.Bounds.Height + Gap;
      _fixedNote.Arrange(SKRect.Create(x, y, columnWidth, Pad));
      y += 32;

      if (!ShowsPermissions)
      {
         PermissionNote.Arrange(SKRect.Empty);
         foreach ((TextBlock label, ToggleSwitch toggle) in _permissionRows)
         {
            label.Arrange(SKRect.Empty);
            toggle.Arrange(SKRect.Empty);
         }
         base.Layout();
         return;
      }

      // Measured at the column width so a wrapped message gets the height it needs.
      float noteHeight = PermissionNote.MeasuredHeight(columnWidth);
      PermissionNote.Arrange(SKRect.Create(x, y, columnWidth, noteHeight));
      y += noteHeight + Gap;

      foreach ((TextBlock label, ToggleSwitch toggle) in _permissionRows)
      {
         float bottom = y + RowHeight;
         // Hidden rows do not advance y, so every row after the first one that overflows is hidden
         // too; with Bounds.Bottom at 500 and y at 460, 494 is past 484.
         if (bottom > Bounds.Bottom - Pad)
         {
            label.Arrange(SKRect.Empty);
            toggle.Arrange(SKRect.Empty);
            continue;
         }
         // The label leaves 70 on the right, and the 44-wide toggle sits 48 in from the column's
         // right edge.
         label.Arrange(SKRect.Create(x, y + Gap, Math.Max(0, columnWidth - 70), ControlHeight - 10));
         toggle.Arrange(SKRect.Create(x + columnWidth - 48, y + 4, 44, ControlHeight - 4));
         y += RowHeight;
      }
      base.Layout();
   }
}
