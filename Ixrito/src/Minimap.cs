using System.ComponentModel;
using SkiaSharp;

namespace Ixrito;

/// <summary>A zoomed-out rendering of a document as weighted runs — no text, only the shape (leading indentation and content width per line) — so an editor can show structure at a glance. Lines the host hides are skipped.</summary>
public class Minimap : UiElement
{
	private string _text = "";
	private readonly List<(int Indent, int Length)> _lines = [];

	/// <summary>The document to condense.</summary>
	[Description("The document to condense.")]
	public string Text { get => _text; set { if (_text == value) return; _text = value ?? ""; Measure(); } }

	/// <summary>Height of one line's bar, including its gap.</summary>
	[Description("Height of one line's bar, including its gap.")]
	public float LineHeight { get; set; } = 3f;

	/// <summary>Width of one character's worth of bar.</summary>
	[Description("Width of one character's worth of bar.")]
	public float CharWidth { get; set; } = 1.1f;

	/// <summary>Lines the host has hidden from view. Hiding is a view concern, not document content; when empty or null, every line draws.</summary>
	public IReadOnlySet<int>? HiddenLines { get; set; }

	/// <summary>The lines this minimap draws: the document lines <see cref="HiddenLines"/> does not hide. Entries are indices into <see cref="Text"/>'s lines, not positions in this filtered list.</summary>
	public IReadOnlyList<int> DrawnLines
	{
		get
		{
			var visible = new List<int>(_lines.Count);
			for (var line = 0; line < _lines.Count; line++)
				if (HiddenLines?.Contains(line) != true) visible.Add(line);
			return visible;
		}
	}

	/// <summary>The number of lines <see cref="DrawnLines"/> lists.</summary>
	public int DrawnLineCount => DrawnLines.Count;

	private void Measure()
	{
		_lines.Clear();
		// Only '\n' splits lines; a trailing '\r' is dropped by TrimEnd, so CRLF text measures the
		// same.
		foreach (var line in _text.Split('\n'))
		{
			var indent = 0;
			while (indent < line.Length && line[indent] == ' ') indent++;
			// A line holding only spaces gives indent equal to its full length and a length of 0,
			// so it draws no bar.
			_lines.Add((indent, Math.Max(0, line.TrimEnd().Length - indent)));
		}
	}

	protected override void OnDraw(SKCanvas canvas)
	{
		if (_lines.Count == 0 || Bounds.Width <= 0) return;
		var theme = Theme.Current;
		using var bar = new SKPaint { IsAntialias = false, Color = theme.Color.TextMuted.WithAlpha(90) };
		var y = Bounds.Top;
		// Hidden lines take no vertical space; the next drawn line moves up into their place.
		foreach (var line in DrawnLines)
		{
			if (y >= Bounds.Bottom) break;
			var (indent, length) = _lines[line];
			if (length > 0)
			{
				var x = Bounds.Left + indent * CharWidth;
				// The bar is clipped at the right edge; a line that starts past the edge has width
				// at or below 0 and is skipped.
				var width = Math.Min(Bounds.Right, x + length * CharWidth) - x;
				// The last pixel of LineHeight is the gap, with at least 1 pixel of bar; at 3 the
				// bar is 2 high.
				if (width > 0) canvas.DrawRect(new SKRect(x, y, x + width, y + Math.Max(1, LineHeight - 1)), bar);
			}
			y += LineHeight;
		}
	}
}
