using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Ixrito.Markup
{
	// The picker restriction a declared collection row carries: either <c>not already linked</c>, or a
	// clause on the candidate of the form <c>field is set</c> / <c>field is not set</c>.
	public sealed record RecordFormPickerFilter(bool NotLinked, string Field, bool Set)
	{
		// A field clause: <c>name is set</c> or <c>name is not set</c>.
		static readonly Regex IsSet = new(@"^\s*([A-Za-z_][A-Za-z0-9_.]*) is (not )?set\s*$");

		/// <summary>Null for missing text or text that names no picker restriction.</summary>
		public static RecordFormPickerFilter Parse(string text) =>
			text is null ? null
			: text.TrimStart().StartsWith("not already linked", System.StringComparison.Ordinal) ? new(true, null, false)
			: IsSet.Match(text) is { Success: true } m ? new(false, m.Groups[1].Value, !m.Groups[2].Success)
			: null;

		/// <summary>Whether a candidate is offerable: not linked already, or its field set (or not set)
		/// as the clause asks.</summary>
		public bool Passes(object row, string id, IReadOnlySet<string> linked) =>
			NotLinked
				? id is null || !linked.Contains(id)
				: Field is { } field && !(string.IsNullOrWhiteSpace(LookupBox.FieldOf(row, field)) == Set);
	}

	/// <summary>One declared column: everything a collection surface needs of it.</summary>
	public sealed record RecordFormCollectionColumn(
		string Key,
		string Label,
		string Width,
		GridLength Track,
		float Floor,
		bool Right,
		bool Mono,
		string Derive,
		RecordFormCollectionEdit Edit)
	{
		/// <summary>
		/// These sit outside the positional list, so Deconstruct omits them and a positional
		/// construction leaves them null until an initializer or with-expression sets them. Record
		/// equality still compares them.
		/// </summary>
		public string VisibleWhen { get; init; }
		public string RequiredWhen { get; init; }
		/// <summary>
		/// Nothing here keeps a predicate in step with its text, so a with-expression that changes
		/// VisibleWhen or RequiredWhen keeps the old predicate.
		/// </summary>
		public RecordFormPredicate Visibility { get; init; }
		public RecordFormPredicate Requirement { get; init; }
		public string WhenEmpty { get; init; }
	}

	/// <summary>What a cell being actively edited becomes: <c>Control</c> is how it is edited,
	/// <c>Options</c> is its value list when declared, <c>Default</c> its default value, and
	/// <c>Format</c> whatever was said about its formatting.</summary>
	public sealed record RecordFormCollectionEdit(
		string Control,
		RecordFormOptions Options,
		string Default,
		string Format);
	/// <summary>One declared row action: its keycode, its label and glyph, and the predicate, when given,
	/// that decides whether it is enabled.</summary>
	public sealed record RecordFormRowAction(string Act, string Label, string Glyph, string EnabledWhen)
	{
		/// <summary>
		/// Init-only and outside Deconstruct; it stays null unless set, and changing EnabledWhen
		/// with a with-expression leaves it as it was.
		/// </summary>
		public RecordFormPredicate Enabled { get; init; }
	}

	/// <summary>One declared header action: its keycode, label and glyph, and optionally the predicate
	/// that decides whether it is enabled.</summary>
	public sealed record RecordFormHeaderAct(
		string Act,
		string Label,
		string Glyph,
		string EnabledWhen)
	{
		/// <summary>
		/// As for row actions: it starts null and follows EnabledWhen only where set alongside it.
		/// </summary>
		public RecordFormPredicate Enabled { get; init; }
	}
}
