using Ixrito.Application;
using Ixrito.Chat.Application;
using SkiaSharp;

namespace Ixrito.Chat.Composition;

/// <summary>A running chat program: the live root, its message fiber, and its navigation.</summary>
/// <param name="Scene">the declared form; reloads re-materialise its root in place.</param>
/// <param name="Shell">the live <see cref="ChatAppShell"/> inside it.</param>
/// <param name="Work">the fiber every message rides — the host's drain target.</param>
/// <param name="DataDir">the resolved chat directory.</param>
/// <param name="Dispatcher">the frame dispatcher the uplink kicks — the same one the views publish into.</param>
/// <param name="Title">the signature's title as the page HEAD declared it.</param>
/// <param name="Toolset">the session's built toolset; a reload disposes the old one.</param>
public sealed record ChatApp(
	Ixrito.UiScene Scene,
	ChatAppShell Shell,
	PendingWork Work,
	string DataDir,
	FrameDispatcher Dispatcher,
	string Title,
	IAsyncDisposable Toolset)
{
	/// <summary>Re-materialise this running instance from the signature's form — a reload.</summary>
	public Action Reload { get; init; } = () => { };

	/// <summary>Fit the root to the host's frame — called on every host resize.</summary>
	public void Resize(float w, float h)
	{
		// The root is pinned at the origin and sized to the whole host frame, so it always fills
		// the window rather than keeping an earlier offset.
		Shell.Bounds = SKRect.Create(0, 0, w, h);
		// Bounds are assigned first so that this layout pass runs against the new size; it runs on
		// every host resize.
		Shell.Layout();
	}
}
