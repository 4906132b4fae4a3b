/*
 * Settings panel that lists schema settings as rows, filters them with a search box and passes
 * edits back to the caller. The row view writes to the shared store, and each edit then fires Save
 * and refreshes the rows so they show the store's current values. Typing a search or replacing the
 * supplied editor factory rebuilds the row list from the schema. The ForTest members drive these
 * same paths without user input.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SkiaSharp;

namespace Ixrito.Settings;

public sealed class SettingsEditor : Panel
{
	private readonly SettingsSchema _schema;

	private readonly SettingsStore _store;

	private readonly TextBlock _title = new TextBlock
	{
		Text = "Settings",
		FontSize = 15f,
		IsHitTestVisible = false
	};

	private readonly TextBox _search = new TextBox
	{
		FontSize = 12.5f,
		Placeholder = "Search settings"
	};

	private readonly Button _close = new Button
	{
		Text = "Done",
		FontSize = 11.5f,
		Variant = ButtonVariant.Toggle
	};

	private readonly SettingsRows _rows;

	private readonly ScrollView _scroller;

	/// <summary>
	/// The row view gets this factory on every rebuild, and assigning it through the property
	/// rebuilds at once.
	/// </summary>
	private System.Func<SettingDefinition, UiElement>? _suppliedEditor;

	public Action? Save;

	public Action? Closed;

	public Action<string>? Invoked;

	public System.Func<SettingDefinition, UiElement>? SuppliedEditor
	{
		get
		{
			return _suppliedEditor;
		}
		set
		{
			_suppliedEditor = value;
			Rebuild();
		}
	}

	public SettingsEditor()
		: this(new SettingsSchema())
	{
	}

	/// <summary>
	/// The parameterless constructor ends here, with an empty schema and a store built over that
	/// same schema.
	/// </summary>
	private SettingsEditor(SettingsSchema schema)
		: this(schema, new SettingsStore(schema))
	{
	}

	public SettingsEditor(SettingsSchema schema, SettingsStore store)
	{
		_schema = schema;
		_store = store;
		_rows = new SettingsRows(store)
		{
			Edited = delegate
			{
				OnEdited();
			},
			Invoked = delegate(string id)
			{
				Invoked?.Invoke(id);
			}
		};
		_scroller = new ScrollView
		{
			Content = _rows,
			ContentInsetRight = 12f
		};
		Children.Add(_title);
		Children.Add(_search);
		Children.Add(_close);
		Children.Add(_scroller);
		_search.TextChanged += delegate
		{
			Rebuild();
		};
		_close.Clicked += delegate
		{
			Closed?.Invoke();
		};
		Rebuild();
	}

	public UiElement? ControlForTest(string id)
	{
		return _rows.ControlFor(id);
	}

	public Button? ResetForTest(string id)
	{
		return _rows.ResetFor(id);
	}

	public IReadOnlyList<string> VisibleIdsForTest()
	{
		return _rows.Ids;
	}

	public void SearchForTest(string query)
	{
		_search.Text = query;
	}

	public void SetForTest(string id, object? value)
	{
		_store.Set(id, value, SettingsStore.Layer.User);
		Save?.Invoke();
		RefreshRows();
	}

	private void Rebuild()
	{
		// Returns without work while the row view does not exist yet.
		if (_rows == null)
		{
			return;
		}
		// A blank or whitespace-only query shows every definition; otherwise "  font " becomes
		// "font" and matches any id or description containing it, in any case.
		string query = _search.Text.Trim();
		_rows.SuppliedEditor = _suppliedEditor;
		_rows.Show(_schema.All.Where(def => query.Length == 0 || def.Id.Contains(query, StringComparison.OrdinalIgnoreCase) || def.Description.Contains(query, StringComparison.OrdinalIgnoreCase)));
	}

	private void OnEdited()
	{
		// Save runs before the rows re-read the store.
		Save?.Invoke();
		RefreshRows();
	}

	private void RefreshRows()
	{
		_rows.Refresh();
	}

	protected override SKColor ResolveBackground(ThemeData theme)
	{
		return base.Background ?? theme.Color.Surface;
	}

	public override void Layout()
	{
		_title.ArrangeExact(SKRect.Create(base.Bounds.Left + 14f, base.Bounds.Top + 14f, 200f, 22f));
		_close.ArrangeExact(SKRect.Create(base.Bounds.Right - 14f - 64f, base.Bounds.Top + 14f, 64f, 26f));
		float searchTop = base.Bounds.Top + 14f + 30f;
		_search.ArrangeExact(SKRect.Create(base.Bounds.Left + 14f, searchTop, base.Bounds.Width - 28f, 28f));
		// With a top of 0 and a height of 400, the search box spans 44 to 72, the scroller starts
		// at 80 and gets 400 - 14 - 80 = 306; short panels clamp its height to zero.
		float scrollerTop = searchTop + 28f + 8f;
		_scroller.ArrangeExact(SKRect.Create(base.Bounds.Left + 14f, scrollerTop, base.Bounds.Width - 28f, Math.Max(0f, base.Bounds.Bottom - 14f - scrollerTop)));
		base.Layout();
	}
}
