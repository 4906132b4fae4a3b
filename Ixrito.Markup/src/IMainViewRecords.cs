using Ixrito.Reveal;

namespace Ixrito.Markup;

/// <summary>
/// Where a <see cref="MasterList"/> meets its rows: the one host-side seam of the declarative
/// main view (CXM-115/116). The view names the row <i>shape</i> — line one, line two, a
/// key-value block, its actions, the search placeholder — and the rows arrive as the host's
/// own objects, read here cell by cell, with nothing about a row leaking into ixrito: no row
/// type, no member names, no tokens. Member defaults mean "the engine's fixture": the patch's
/// main view renders true in any host that answers nothing (the reserved-field defaults,
/// CXM-100), and the views around it keep asking <see cref="IHostValues"/> for themselves.
/// </summary>
/// <remarks>
/// Cells are text on purpose: the view presents values, never arithmetic — a count cell arrives
/// already formatted ("3").
/// </remarks>
public interface IMainViewRecords
{
	/// <summary>The row's value for one of the view's own <c>Field:</c>/<c>List:</c> names, or
	/// <c>null</c> when the host has none — a <i>missing</i> value, not an empty one. What the
	/// name selects is the host's business.</summary>
	string? Cell(object row, string key);

	/// <summary>Whether the row survives the search-box filter — the host decides how, conjunctive
	/// or disjunctive, which fields, with what normalization; an empty search passes every row.</summary>
	bool Matches(object row, string search);

	/// <summary>One of the cross-row counts (<c>{forms}</c>, the filter footer's <c>{shown} of
	/// {total} shown</c>) over exactly the rows a master is already given — each master reports
	/// what it sees, nothing aggregates above the list. <c>null</c> when the host has no answer.</summary>
	string? Derived(string token, IReadOnlyList<object> rows);

	/// <summary>A one-line summary of the row, or <c>null</c> when the host has none.</summary>
	string? Summary(object row);

	/// <summary>One pair's value. Default: <see cref="Cell"/> by key, then the declared literal.</summary>
	string? Pair(object row, MainViewPair pair) => pair.Key is { } key ? Cell(row, key) : pair.Literal;

	/// <summary>The row's status text, when the host keeps one the view has no cell form for.
	/// <c>null</c>, the default, leaves the view's own badges in place (CXM-115/116).</summary>
	string? Status(object row) => null;

	/// <summary>The human word an action carries when the host speaks of it otherwise than the
	/// engine's label (<see cref="MainViewAction.Label"/>) — an apply's "Acknowledge", a remove's
	/// "Close" (CXM-130). The default keeps the engine's own label.</summary>
	string? ActionLabel(object row, MainViewAction action) => action.Label;

	/// <summary>One composite section's rows, one consumer descriptor per entry, for the composite
	/// shapes. Each outer entry is one row of the mini-list; each inner text is a cell of it.
	/// Default: none — such sections keep the patch's own body, the engine cannot invent member
	/// cells (CXM-100).</summary>
	IReadOnlyList<IReadOnlyList<string>> SectionRows(object row, MainViewSection section) =>
		Array.Empty<IReadOnlyList<string>>();

	/// <summary>One text section's already-combined lines, for the plain-text masters
	/// (<c>{statement}</c>, <c>{issues}</c>, <c>{notifications}</c>); each entry becomes its own
	/// line, an empty one a blank gap (CXM-119/118). Default: none, as for
	/// <see cref="SectionRows"/>.</summary>
	IReadOnlyList<string> SectionLines(object row, MainViewSection section) => [];

	/// <summary>Whether a row carries the row checkbox, for the shapes that draw one per row
	/// (CXM-115/116). Default: every row is tickable.</summary>
	bool CanTick(object row) => true;

	/// <summary>Whether a row takes the bulk action <paramref name="action"/> (a patch action name,
	/// CXM-116). Default: every action takes every row.</summary>
	bool CanBulk(object row, string action) => true;

	/// <summary>Why an action is refused for a row, or <c>null</c>, the default, when the row takes it.</summary>
	string? Refusal(object row, MainViewAction action) => null;

	/// <summary>The tone a row's toned cell wears for <paramref name="key"/>; <c>null</c>, the
	/// default, leaves every cell with its patched classes unadorned (CXM-130).</summary>
	StatusTone? Tone(object row, string key) => null;

	/// <summary>Whether the row genuinely lacks the named member (CXM-119). Default: false, the
	/// row always answers as given.</summary>
	bool Lacks(object row, string field) => false;

	/// <summary>The sum over the ticked rows, or <c>null</c>, the default, when the host has none (CXM-116).</summary>
	string? TickedSum(IReadOnlyList<object> ticked) => null;
}
