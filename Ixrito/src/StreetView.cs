using SkiaSharp;

namespace Ixrito;

/// <summary>
/// A first-person, street-level view: the camera stands in the world and looks along a bearing-and-pitch
/// direction, and every building footprint around it is raised into a prism as tall as its height. Roads
/// and parcel outlines lie flat on the ground. The host sets <see cref="Camera"/> and the footprints;
/// dragging, the wheel, the keys and the corner buttons move the eye.
/// </summary>
public class StreetView : UiElement {

    /// <summary>How many degrees the pitch/bearing change per pixel dragged.</summary>
    public const float DegreesPerPixel = 0.25f;

    /// <summary>How many metres the eye moves per wheel notch.</summary>
    public const float MetresPerWheelStep = 6f;

    /// <summary>The pitch limit for the street view.</summary>
    public const double MaxPitch = 90d;

    /// <summary>The maximum distance above ground for the street view eye.</summary>
    public const double MaxEyeMetres = 600d;

    /// <summary>The near clip plane, in metres — a wall nearer than this is simply not drawn.</summary>
    private const double NearMetres = 1.5;

    /// <summary>Where the horizon sits in a level view, as a fraction of the view's height from its top;
    /// pitching the eye down moves it up from there.</summary>
    private const float HorizonFraction = 0.46f;

    public StreetCamera Camera { get; set; }
        = new(new GeoPoint(25.7712, -80.1605), 85, 1.7, 70, 400, 0);

    /// <summary>The buildings around the camera, each raised to its height; set by the host.</summary>
    public List<StreetBuilding> Buildings { get; } = [];

    /// <summary>What lies flat on the ground around the camera: road lines, drawn open, and parcel
    /// outlines, drawn closed.</summary>
    public List<IReadOnlyList<GeoPoint>> Roads { get; } = [];

    public List<IReadOnlyList<GeoPoint>> Parcels { get; } = [];

    /// <summary>The note under the nearest building: its address and occupancy, set by the host.</summary>
    [System.ComponentModel.Description("The nearest building's address and occupancy, anchored under the view; the host sets it.")]
    public string? Label { get; set; }

    /// <summary>Where the eye looks, in degrees clockwise from north, kept within 0 to 360. Q / E,
    /// Shift + arrows and the corner buttons change it.</summary>
    [System.ComponentModel.Description("Where the eye looks, in degrees clockwise from north. Q / E, Shift + arrows and the corner buttons change it; the compass needle shows it.")]
    public double Bearing {
        get => Camera.Bearing;
        // The double modulo keeps negative values in range. For example, -30 % 360 is -30, adding
        // 360 gives 330, and 330 % 360 stays 330.
        set => Camera = Camera with { Bearing = ((value % 360d) + 360d) % 360d };
    }

    /// <summary>Degrees the eye looks DOWN from level: 0 is along the street, <see cref="MaxPitch"/> straight down.
    /// With a raised <see cref="EyeMetres"/> this is a bird's-eye view.</summary>
    [System.ComponentModel.Description("Degrees the eye looks DOWN from level: 0 is along the street, 90 is straight down. With a raised eye this is the bird's-eye view.")]
    public double Pitch {
        get => Camera.Pitch;
        set => Camera = Camera with { Pitch = Math.Clamp(value, 0, MaxPitch) };
    }

    /// <summary>How high the eye is, in metres above the ground: 1.7 on the street, up to
    /// <see cref="MaxEyeMetres"/> for a bird's-eye view; the wheel changes it.</summary>
    [System.ComponentModel.Description("How high the eye is, in metres: 1.7 on the street, hundreds for a bird's eye. The wheel changes it.")]
    public double EyeMetres {
        get => Camera.EyeMetres;
        set => Camera = Camera with { EyeMetres = Math.Clamp(value, 1.7, MaxEyeMetres) };
    }

    /// <summary>Scales every stroke the view draws — walls, roofs, roads, lot lines, the horizon — from the
    /// hairline at 1, kept between <see cref="MinLineWeight"/> and <see cref="MaxLineWeight"/>.</summary>
    [System.ComponentModel.Description("Scales every stroke — walls, roofs, roads, lot lines, the horizon — from the hairline at 1; a quarter to 4, because past that an outline is a smear.")]
    public float LineWeight {
        get;
        set => field = Math.Clamp(value, MinLineWeight, MaxLineWeight);
    } = 1f;

    public const float MinLineWeight = 0.25f;
    public const float MaxLineWeight = 4f;

    /// <summary>
    /// The ids of the buildings the last frame actually drew — those ahead of the near plane and within
    /// <see cref="StreetCamera.FarMetres"/>, farthest first. A building whose centre is behind the near
    /// plane is left out.
    /// </summary>
    public IReadOnlyList<string> DrawnBuildings { get; private set; } = [];

    public event Action? ViewChanged;

    /// <summary>
    /// The view must take focus to receive the Q, E, N and arrow keys.
    /// </summary>
    public StreetView() => IsFocusable = true;

    /// <summary>The left corner button: turns the view counter-clockwise, like Q.</summary>
    private SKRect ButtonBounds(int index) => SKRect.Create(Bounds.Left + ButtonMargin + index * (ButtonSize + ButtonGap), Bounds.Top + ButtonMargin, ButtonSize, ButtonSize);
    public SKRect RotateCounterclockwiseButton => ButtonBounds(0);

    /// <summary>The middle button — a small compass with a needle pointing where north is (also N): a click
    /// turns the view back to face north.</summary>
    public SKRect NorthButton => ButtonBounds(1);

    /// <summary>The right button: turns the view clockwise by <see cref="RotateStepDegrees"/>, like E.</summary>
    public SKRect RotateClockwiseButton => ButtonBounds(2);

    /// <summary>The size, gap and margin of the corner buttons, in pixels.</summary>
    private const float ButtonSize = 26f, ButtonGap = 6f, ButtonMargin = 10f;
    public const double RotateStepDegrees = 15;

    /// <summary>Whether Q or E is held; while it is, moving the pointer turns the view, and key repeats do
    /// not turn it again.</summary>
    private bool _rotateKeyHeld;

    /// <summary>How far, in pixels, the pointer must travel from the press to count as a drag.</summary>
    private const double GrabRadius = 3f;

    /// <summary>Where the current press began; null when no drag is possible.</summary>
    private SKPoint? _pressAt;

    /// <summary>Where the pointer was at the last drag step; each move is measured from it.</summary>
    private SKPoint _lastDrag;

    /// <summary>Whether the pointer has moved past the drag threshold; until then the press may still be a plain click.</summary>
    private bool _dragging;

    /// <summary>Whether this is looking around ONLY — the right button, or a drag with Alt held — which
    /// turns and tilts; a plain left drag pans.</summary>
    private bool _looking;

    /// <summary>Which corner button the press landed on: -1 counter-clockwise, 1 clockwise, 2 north, 0 none.</summary>
    private int _pressedButton;

    /// <summary>The pointer's last place in the view — kept on every move, so a held Q or E can turn the view
    /// by how far the pointer moved.</summary>
    private SKPoint? _lastPointer;

    protected internal override void OnPointerDown(PointerEvent e) {
        if (e.Button == PointerButton.Middle) return;
        // Only a left press can land on a corner button. A right or Alt press over a button starts
        // a look instead.
        _pressedButton =
            e.Button == PointerButton.Left
                ? RotateCounterclockwiseButton.Contains(e.Position) ? -1
                    : RotateClockwiseButton.Contains(e.Position) ? 1
                    : NorthButton.Contains(e.Position) ? 2 : 0
                : 0;
        // A press on a button leaves _pressAt null, so moving the pointer afterwards never drags.
        if (_pressedButton != 0) return;
        _looking = e.Button == PointerButton.Right || e.Modifiers.HasFlag(KeyModifiers.Alt);
        _pressAt = e.Position;
        // The first drag step is measured from the press: a press is not a move, so the view stands still
        // until the pointer is dragged.
        _lastDrag = e.Position;
        _dragging = false; // a fresh drag begins; the last one's threshold is forgotten
    }

    protected internal override void OnPointerMove(PointerEvent e) {
        // The previous position is read before it is overwritten; a held Q or E turns by the
        // difference between the two.
        var at = _lastPointer;
        _lastPointer = e.Position;
        // This applies only when no button is down. A drag with Q or E held still pans or looks.
        if (_rotateKeyHeld && _pressAt is null) {
            // With Q or E held and no button down, moving the pointer sideways turns the view.
            if (at is { } from) Rotate((e.Position.X - from.X) * DegreesPerPixel);
            return;
        }
        if (_pressAt is null) return; // no press, or a press on a corner button, never drags
        // Once the threshold is passed, dragging stays on until release, even if the pointer comes
        // back within the radius.
        if (!_dragging && SKPoint.Distance(e.Position, _pressAt.Value) >= GrabRadius) _dragging = true;
        if (!_dragging) return; // still within the threshold

        // Looking turns the bearing (horizontal drag) and tilts the pitch (vertical drag). A plain drag pans
        // the eye over the ground instead: sideways is sideways, up is farther.
        float dx = e.Position.X - _lastDrag.X, dy = e.Position.Y - _lastDrag.Y;
        if (_looking) {
            // Looking turns about the eye itself, unlike the buttons and keys, which pivot about
            // the ground spot.
            Turn(dx * DegreesPerPixel);
            Tilt(dy * DegreesPerPixel);
        } else {
            // dx is negated so the ground follows the pointer: dragging right slides the eye left.
            // A downward drag (positive dy) moves the eye forward.
            Pan(-dx * PanMetresPerPixel, dy * PanMetresPerPixel);
        }

        // Each step is measured from the previous one, so the motion is not counted twice.
        _lastDrag = e.Position;
        Cursor = CursorType.Hand;
    }

    protected internal override void OnPointerUp(PointerEvent e) {
        // The pressed button is read before the state is reset, and the reset happens whatever the
        // pointer was over.
        int pressed = _pressedButton;
        _pressedButton = 0;
        _pressAt = null;
        _dragging = false;
        Cursor = CursorType.Arrow;
        // A corner button fires only when released over the same button it was pressed on.
        if (pressed == -1 && RotateCounterclockwiseButton.Contains(e.Position)) Rotate(-15);
        if (pressed == 1 && RotateClockwiseButton.Contains(e.Position)) Rotate(RotateStepDegrees);
        if (pressed == 2 && NorthButton.Contains(e.Position)) FaceNorth();
    }

    protected internal override bool OnKeyDown(KeyEvent e) {
        switch (e.Key) {
            // The held flag swallows key repeats until OnKeyUp clears it.
            case Key.Q: if (!_rotateKeyHeld) { _rotateKeyHeld = true; Rotate(-15); } return true; // counter-clockwise, once per press
            case Key.E: if (!_rotateKeyHeld) { _rotateKeyHeld = true; Rotate(RotateStepDegrees); } return true; // clockwise, once per press
            case Key.Left when e.Shift: Rotate(-15); return true; // Shift + Left: counter-clockwise, the way Q turns
            case Key.Right when e.Shift: Rotate(RotateStepDegrees); return true; // Shift + Right: clockwise, the way E turns
            case Key.N: FaceNorth(); return true; // the middle button: face north
            default: return false;
        }
    }

    protected internal override void OnPointerLeave() {
            _pressAt = null; // the press, the drag and the pointer are all forgotten the moment the
        _dragging = false;          // pointer goes — no drag continues from somewhere already left
        _lastPointer = null;
    }

    /// <summary>
    /// The wheel raises or lowers the eye by a step that grows with its height; with Control held it walks
    /// the eye forward or back along the bearing instead.
    /// </summary>
    protected internal override bool OnScroll(float delta, float horizontalDelta, KeyModifiers modifiers) {
        if (delta == 0) return false;

        // Clamping to one notch keeps a fast or high-resolution wheel delta from taking a larger
        // step.
        float notch = Math.Clamp(delta, -1, 1);
        // The steps grow with height. For example, at 100 m up a notch walks 20 m or rises 10 m.
        // At 1.7 m they fall to the floors of 6 m and 2 m.
        if (modifiers.HasFlag(KeyModifiers.Control)) Walk(notch * Math.Max(6, Camera.EyeMetres * 0.2)); // Ctrl turns the step into a walk along the bearing.
        else Rise(notch * Math.Max(2, Camera.EyeMetres * 0.10));
        return true;
    }

    /// <summary>Releasing Q or E lets the next press turn the view again and stops pointer moves from
    /// turning it.</summary>
    protected internal override void OnKeyUp(KeyEvent e) {
        if (e.Key is Key.E or Key.Q) _rotateKeyHeld = false;
    }

    /// <summary>Turns the view about the eye itself by the given number of degrees, either way.</summary>
    public void Turn(double degrees) {
        // This uses the same wrap as the Bearing setter, so turning left past north lands near
        // 360, not below 0.
        Camera = Camera with { Bearing = ((Camera.Bearing + degrees) % 360 + 360) % 360 };
        ViewChanged?.Invoke();
    }

    /// <summary>Turns the view about the ground spot it is looking at. When the eye is raised and pitched
    /// down, that spot lies along the bearing at the eye's height over the tangent of the pitch (kept between
    /// 1 metre and <see cref="StreetCamera.FarMetres"/>); the bearing turns and the eye is put back the same
    /// distance behind the spot, so it stays in view. Level or near the ground, it is a plain
    /// <see cref="Turn"/>.</summary>
    public void Rotate(double degrees) {
        // Below 5° of pitch or 3 m of height the aimed-at ground spot would be too far off to
        // pivot about.
        if (Camera.Pitch < 5 || Camera.EyeMetres < 3) { Turn(degrees); return; } // level: a plain turn.
        // This is the ground distance to the spot on the line of sight. For example, an eye 100 m
        // up at pitch 45 gives 100 m. At pitch 90, tan is huge and the distance clamps to 1, so
        // the turn is almost about the eye itself.
        double distance = Math.Clamp(Camera.EyeMetres / Math.Tan(Camera.Pitch * Math.PI / 180), 1, Camera.FarMetres);
        double aim = Camera.Bearing * Math.PI / 180;
        // This finds the ground spot the eye looks at, which stays fixed through the turn.
        GeoPoint held = Offset(Camera.At, distance * Math.Sin(aim), distance * Math.Cos(aim));
        double turned = (Camera.Bearing + degrees) * Math.PI / 180;
        // The eye is put back the same distance behind the held spot, against the new bearing, so
        // the spot stays at the same place on screen.
        Camera = Camera with { Bearing = ((Camera.Bearing + degrees) % 360 + 360) % 360, At = Offset(held, -distance * Math.Sin(turned), -distance * Math.Cos(turned)) };
        ViewChanged?.Invoke();
    }

    /// <summary>Turns the view back to face north — what the middle button does — the same way
    /// <see cref="Rotate"/> turns it.</summary>
    public void FaceNorth() => Rotate(-Camera.Bearing);

    /// <summary>Looks down (positive) or up (negative) the given number of degrees, kept between level and
    /// <see cref="MaxPitch"/>.</summary>
    public void Tilt(double degrees) {
        Camera = Camera with { Pitch = Math.Clamp(Camera.Pitch + degrees, 0, MaxPitch) };
        ViewChanged?.Invoke();
    }

    /// <summary>Lifts or lowers the eye the given number of metres, kept between 1.7 and
    /// <see cref="MaxEyeMetres"/>.</summary>
    public void Rise(double metres) {
        Camera = Camera with { EyeMetres = Math.Clamp(Camera.EyeMetres + metres, 1.7, MaxEyeMetres) };
        ViewChanged?.Invoke();
    }

    /// <summary>Slides the eye over the ground: <paramref name="rightMetres"/> to the right of the bearing and
    /// <paramref name="forwardMetres"/> along it, at the same height.</summary>
    public void Pan(double rightMetres, double forwardMetres) {
        double heading = Camera.Bearing * Math.PI / 180; // Clockwise from north, the way the compass needle points
        // This turns (right, forward) into (east, north). For example, at bearing 90 (facing
        // east), forward 10 gives east 10 and north 0, while right 10 gives east 0 and north -10.
        double east = rightMetres * Math.Cos(heading) + forwardMetres * Math.Sin(heading);
        double north = -rightMetres * Math.Sin(heading) + forwardMetres * Math.Cos(heading);
        Camera = Camera with { At = Offset(Camera.At, east, north) };
        ViewChanged?.Invoke();
    }

    /// <summary>How many ground metres one pixel of a pan drag travels: the distance along the line of sight
    /// to the ground (the pitch taken as at least 10º, the distance kept between 20 metres and
    /// <see cref="StreetCamera.FarMetres"/>) divided by the view's half-width focal length.</summary>
    public double PanMetresPerPixel {
        get {
            // Math.Max(1, …) keeps the focal length above zero before the view has a width. For
            // example, a width of 800 with a 90° field gives 400.
            double halfFov = Math.Max(1, Bounds.Width / 2f) / Math.Tan(Camera.FieldOfViewDegrees * Math.PI / 360);
            double depression = Math.Max(Camera.Pitch, 10) * Math.PI / 180;
            // For example, an eye 100 m up at pitch 45 gives a span of 141 m, which is 0.35 m per
            // pixel at halfFov 400. On the street, 1.7 m at the 10° floor is about 9.8 m, raised
            // to 20 m, which is 0.05 m per pixel.
            double span = Math.Clamp(Camera.EyeMetres / Math.Sin(depression), 20, Camera.FarMetres);
            return span / halfFov;
        }
    }

    /// <summary>Walks the eye along the bearing — the wheel's step with <c>Control</c>: forward with a
    /// positive amount, back with a negative one.</summary>
    public void Walk(double metres) {
        double heading = Camera.Bearing * Math.PI / 180;
        double east = metres * Math.Sin(heading), north = metres * Math.Cos(heading);
        Camera = Camera with { At = Offset(Camera.At, east, north) };
        ViewChanged?.Invoke();
    }

    /// <summary>The point <c>eastMetres</c> east and <c>northMetres</c> north of a point, by the small-distance
    /// approximation that is close enough over the few hundred metres around the camera.</summary>
    public static GeoPoint Offset(GeoPoint from, double eastMetres, double northMetres)
        => new GeoPoint(from.Latitude + northMetres / 110_540, from.Longitude + eastMetres / (111_320 * Math.Cos(from.Latitude * Math.PI / 180)));

    /// <summary>Metres east and north of the camera a point stands, by the same small-distance approximation.</summary>
    public (double East, double North) Local(GeoPoint p)
        => ((p.Longitude - Camera.At.Longitude) * 111_320 * Math.Cos(Camera.At.Latitude * Math.PI / 180),
            (p.Latitude - Camera.At.Latitude) * 110_540);

    /// <summary>A point in camera space — sideways, depth along the line of sight and up — at <paramref name="up"/>
    /// metres above the ground, turned by the bearing and tilted by the pitch.</summary>
    private (double Side, double Depth, double Up) ToCamera(GeoPoint p, double up) {
        var (east, north) = Local(p);
        double heading = Camera.Bearing * Math.PI / 180;
        // This rotates (east, north) into the bearing's frame: depth is the distance along the
        // bearing, and side is the distance to its right.
        double side = east * Math.Cos(heading) - north * Math.Sin(heading);
        double depth = east * Math.Sin(heading) + north * Math.Cos(heading);
        double height = up - Camera.EyeMetres;
        double pitch = Camera.Pitch * Math.PI / 180;
        // This tilts the bearing-turned point by the pitch about the sideways axis. Depth runs
        // along the line of sight and Up is across it. For example, at pitch 90 with the eye 100 m
        // up, a ground point straight below has depth 0 and height -100, so it comes out at depth
        // 100 and up 0, dead centre.
        return (side, depth * Math.Cos(pitch) - height * Math.Sin(pitch), height * Math.Cos(pitch) + depth * Math.Sin(pitch));
    }

    /// <summary>The height on screen of the horizon: <see cref="HorizonFraction"/> of the way down a level view,
    /// raised as the eye pitches down.</summary>
    private float HorizonY() {
        double halfFov = Bounds.Width / 2f / Math.Tan(Camera.FieldOfViewDegrees * Math.PI / 360);
        // A level line of sight reaches the horizon at HorizonFraction of the height. Looking down
        // by the pitch raises it by halfFov·tan(pitch). For example, an 800 px wide view with a
        // 90° field has halfFov 400, and at pitch 10 the horizon moves up about 70 px. Near 90 it
        // goes far above the view.
        return (float)(Bounds.Top + Bounds.Height * HorizonFraction - halfFov * Math.Tan(Camera.Pitch * Math.PI / 180));
    }

    /// <summary>A camera-space point projected onto the screen: sideways from the centre line and up from the
    /// level horizon, both shrinking with depth.</summary>
    public SKPoint Project((double Side, double Depth, double Up) c) {
        double halfFov = Bounds.Width / 2f / Math.Tan(Camera.FieldOfViewDegrees * Math.PI / 360);
        // The scale divides by depth, so only points already clipped to depth ≥ NearMetres are
        // passed in here. DrawGround and DrawPolygon both clip before they project.
        double scale = halfFov / c.Depth;
        return new SKPoint(
            (float)(Bounds.MidX + c.Side * scale),
            (float)(Bounds.Top + Bounds.Height * HorizonFraction - c.Up * scale));
    }

    /// <summary>Whether a point on the ground stands ahead of the camera, between the near clip and
    /// <see cref="StreetCamera.FarMetres"/>.</summary>
    public bool IsAhead(GeoPoint p) {
        var c = ToCamera(p, 0);
        return c.Depth >= NearMetres && c.Depth <= Camera.FarMetres;
    }

    protected override void OnDraw(SKCanvas canvas) {
        var theme = Theme.Current;
        // Save here pairs with the Restore at the end of the method, so the clip set below never
        // reaches whatever the host draws after this view.
        canvas.Save();
        canvas.ClipRect(Bounds); // a wall close to the near plane projects to a very long line;
                                 // the clip keeps it inside the view.
        using var background = new SKPaint { Color = theme.Color.AppBackground, IsAntialias = true, Style = SKPaintStyle.Fill };
        canvas.DrawRect(Bounds, background);

        float w = LineWeight;
        using var wall = new SKPaint { Color = theme.Color.Border, IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = w };
        using var lot = new SKPaint { Color = theme.Color.Border.WithAlpha(90), IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = w };
        using var road = new SKPaint { Color = theme.Color.Border, IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 1.3f * w };
        using var roof = new SKPaint { Color = theme.Color.TextDisabled, IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = w };
        using var hiddenWall = new SKPaint
        {
            Color = theme.Color.Border, IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = w,
            PathEffect = SKPathEffect.CreateDash([4 * w, 3 * w], 0),
        };
        float horizonY = HorizonY();
        // The horizon line is drawn only when it falls inside the view. A steep pitch puts it
        // above the top.
        if (horizonY > Bounds.Top && horizonY < Bounds.Bottom)
            canvas.DrawLine(Bounds.Left, horizonY, Bounds.Right, horizonY, wall);
        // The land first, so the buildings drawn after it cover it; the lot lines are lighter, and the
        // roads go over them.
        foreach (var parcel in Parcels) DrawGround(canvas, parcel, close: true, lot);
        foreach (var road_ in Roads) DrawGround(canvas, road_, close: false, road);

        var drawn = new List<string>();
        // Distance returns -1 for a centre behind the near plane, so the > 0 test drops those
        // buildings. Farthest first, so nearer buildings paint over farther ones.
        foreach (var b in Buildings.Select(b => (Building: b, Distance: Distance(b.Ring))).Where(x => x.Distance > 0 && x.Distance <= Camera.FarMetres).OrderByDescending(x => x.Distance))
        {
            // A building with no height is still counted as drawn if its dashed footprint lands in
            // the view.
            if (b.Building.HeightMetres is not { } height) { if (DrawGround(canvas, b.Building.Ring, close: true, hiddenWall, background)) drawn.Add(b.Building.Id); continue; } // No known height: the footprint is still drawn, dashed, on the ground.
            var ring = b.Building.Ring;
            bool any = false;
            var faces = new List<(double Depth, List<(double Side, double Depth, double Up)> Corners)>();
            for (int i = 0; i < ring.Count; i++) // one wall per edge, drawn farthest first so nearer walls cover it
            {
                var a0 = ring[i];
                var b1 = ring[(i + 1) % ring.Count];
                var face = new List<(double Side, double Depth, double Up)> { ToCamera(a0, 0), ToCamera(b1, 0), ToCamera(b1, height), ToCamera(a0, height) };
                // Each wall is ordered by the mean depth of its four corners. This is a painter's
                // order and can misorder walls of very different sizes.
                faces.Add((face.Average(q => q.Depth), face));
            }
            // |= is used so that every face is drawn. Short-circuit || would skip faces once one
            // had landed.
            foreach (var (_, on) in faces.OrderByDescending(f => f.Depth)) any |= DrawPolygon(canvas, on, background, wall);
            var top = ring.Select(p => ToCamera(p, height)).ToList();
            // The roof is filled with the background colour, so walls behind it are hidden.
            any |= DrawPolygon(canvas, top, background, roof); // The roof, AFTER the walls, so it covers them.
            if (any) drawn.Add(b.Building.Id);
        }
        DrawnBuildings = drawn;
        DrawButtons(canvas, theme, wall);

        using var mono = theme.Typography.MonoFont(11);
        using var label = new SKPaint { Color = theme.Color.TextMuted, IsAntialias = true };
        // The % 360 keeps a bearing that rounds up to 360, such as 359.6, reading as 000. The
        // longer text appears once the eye is tilted or raised off the street.
        string compass = Camera.Pitch > 0.5 || Camera.EyeMetres > 2
            ? $"looking {(int)Math.Round(Camera.Bearing) % 360:000}° · down {Camera.Pitch:0}° · {Camera.EyeMetres:0} m up"
            : $"looking {(int)Math.Round(Camera.Bearing) % 360:000}°";
        // The compass text is right-aligned, ButtonMargin in from the right edge, by measuring it
        // first.
        canvas.DrawText(compass, Bounds.Right - ButtonMargin - mono.MeasureText(compass, null), Bounds.Top + 18, SKTextAlign.Left, mono, label);

        if (Label is { Length: > 0 } note)
        {
            using var font = theme.Typography.Font(12);
            using var ink = new SKPaint { Color = theme.Color.Text, IsAntialias = true };
            using var plate = new SKPaint { Color = theme.Color.AppBackground, IsAntialias = true, Style = SKPaintStyle.Fill };
            float width = font.MeasureText(note, null) + 12;
            // The label plate sits 30 px up from the bottom, and its width follows the measured
            // text plus 6 px of padding on each side.
            var rect = SKRect.Create(Bounds.Left + ButtonMargin, Bounds.Bottom - 30, width, 20);
            canvas.DrawRoundRect(rect, 3, 3, plate);
            canvas.DrawRoundRect(rect, 3, 3, wall);
            canvas.DrawText(note, rect.Left + 6, rect.Bottom - 6, SKTextAlign.Left, font, ink);
        }

        canvas.Restore();
    }

    /// <summary>
    /// The three corner buttons: rotate counter-clockwise, the north compass, rotate clockwise.
    /// </summary>
    private void DrawButtons(SKCanvas canvas, ThemeData theme, SKPaint border) {
        using var fill = new SKPaint { Color = theme.Color.Surface, IsAntialias = true, Style = SKPaintStyle.Fill };
        using var ink = new SKPaint { Color = theme.Color.Accent, IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 2, StrokeCap = SKStrokeCap.Round };
        for (int i = 0; i < 3; i++) {
            var b = ButtonBounds(i);
            canvas.DrawRoundRect(b, 6, 6, fill);
            canvas.DrawRoundRect(b, 6, 6, border);
            if (i != 1)
            {
                var picture = SKRect.Create(b.MidX - 9, b.MidY - 9, 18, 18); // the glyph, centred in the button
                canvas.Save();
                // The glyph is mirrored about the button's centre line: move there, flip x, and
                // move back.
                if (i == 2) { canvas.Translate(b.MidX, 0); canvas.Scale(-1, 1); canvas.Translate(-b.MidX, 0); } // The clockwise button is the counter-clockwise glyph mirrored.
                IconRenderer.Draw(canvas, IconGlyph.Replay, picture, theme.Color.Text, 1.6f);
                canvas.Restore();
            }
            else
            { // The compass: a needle pointing where north is in the view, and
                // a small N in the corner.
                var hub = new SKPoint(b.MidX, b.MidY + 1);
                // The needle turns against the bearing. Facing east (90°), north lies to the left,
                // so the needle points left.
                double heading = -Camera.Bearing * Math.PI / 180;
                var tip = new SKPoint(hub.X + (float)(Math.Sin(heading) * 7), hub.Y - (float)(Math.Cos(heading) * 7));
                var tail = new SKPoint(hub.X - (float)(Math.Sin(heading) * 5), hub.Y + (float)(Math.Cos(heading) * 5));
                canvas.DrawLine(tail, tip, ink);
                canvas.DrawCircle(hub, 1.5f, ink);
                using var letter = theme.Typography.Font(8);
                using var lettering = new SKPaint { Color = theme.Color.Text, IsAntialias = true };
                string n = "N";
                canvas.DrawText(n, b.Right - 3 - letter.MeasureText(n, null), b.Top + 9, SKTextAlign.Left, letter, lettering);
            }
        }
    }

    /// <summary>The ground distance, in metres, from the camera to the centre of a footprint, or -1 when that
    /// centre is nearer than the near plane (or behind the camera), so the building is not drawn.</summary>
    private double Distance(IReadOnlyList<GeoPoint> ring) {
        var centre = new GeoPoint(ring.Average(p => p.Latitude), ring.Average(p => p.Longitude));
        var c = ToCamera(centre, 0);
        // This distance is flat on the ground and takes no account of the building's height.
        return c.Depth < NearMetres ? -1 : Math.Sqrt(c.Side * c.Side + c.Depth * c.Depth);
    }

    /// <summary>
    /// A footprint (closed) or line (open) at ground height, each segment clipped to the near plane; returns
    /// whether anything was drawn.
    /// </summary>
    private bool DrawGround(SKCanvas canvas, IReadOnlyList<GeoPoint> points, bool close, SKPaint stroke, SKPaint? fill = null) {
        var screen = points.Select(p => ToCamera(p, 0)).ToList();
        if (close) return DrawPolygon(canvas, screen, fill, stroke);
        bool any = false;
        for (int i = 0; i + 1 < screen.Count; i++)
        {
            var (side, d0, up0) = screen[i];
            var (p1, d1, up1) = screen[i + 1];
            // A segment wholly behind the near plane is skipped.
            if (d0 < NearMetres && d1 < NearMetres) continue;
            // This moves the behind point toward the ahead one until its depth reaches the near
            // plane. For example, with d0 = 0.5 and d1 = 3.5, t is 2/3, so the depth becomes 3.5 -
            // 2 = 1.5.
            if (d0 < NearMetres) (side, d0, up0) = Lerp((p1, d1, up1), (side, d0, up0), (d1 - NearMetres) / (d1 - d0));
            if (d1 < NearMetres) (p1, d1, up1) = Lerp((side, d0, up0), (p1, d1, up1), (d0 - NearMetres) / (d0 - d1));
            var a = Project((side, d0, up0));
            var b = Project((p1, d1, up1));
            canvas.DrawLine(a, b, stroke);
            any = true;
        }
        return any;
    }

    /// <summary>Fills and outlines a camera-space polygon, clipped to the near plane; returns whether any of
    /// it landed in the view.</summary>
    private bool DrawPolygon(SKCanvas canvas, IReadOnlyList<(double Side, double Depth, double Up)> polygon, SKPaint? fill, SKPaint stroke) {
        var clipped = new List<(double Side, double Depth, double Up)>();
        for (int i = 0; i < polygon.Count; i++)
        {
            var a = polygon[i];
            var b = polygon[(i + 1) % polygon.Count];
            bool aIn = a.Depth >= NearMetres, bIn = b.Depth >= NearMetres;
            if (aIn) clipped.Add(a);
            // An edge crossing the near plane gains a vertex where depth equals NearMetres. For
            // example, with depths 0.5 and 3.5, t is 1/3 and the new depth is 1.5.
            if (aIn != bIn) clipped.Add(Lerp(a, b, (NearMetres - a.Depth) / (b.Depth - a.Depth)));
        }
        // With fewer than three vertices left there is no area to fill, and a wall behind the eye
        // ends here.
        if (clipped.Count < 3) return false;

        using var path = new SKPath();
        path.MoveTo(Project(clipped[0]));
        for (int i = 1; i < clipped.Count; i++) path.LineTo(Project(clipped[i]));
        path.Close();
        // Only the bounding box is tested, so a polygon whose box touches the view still counts as
        // drawn.
        if (!path.Bounds.IntersectsWith(Bounds)) return false; // Wholly outside the view — left unpainted.
        if (fill != null) canvas.DrawPath(path, fill);
        canvas.DrawPath(path, stroke);
        return true;
    }

    private static (double Side, double Depth, double Up) Lerp((double Side, double Depth, double Up) a, (double Side, double Depth, double Up) b, double t)
        => (a.Side + (b.Side - a.Side) * t, a.Depth + (b.Depth - a.Depth) * t, a.Up + (b.Up - a.Up) * t);
}
