using SkiaSharp;

namespace Ixrito;

/// <summary>
/// Slippy-map raster tiles – OpenStreetMap, French IGN, NASA imagery, anything
/// that serves tiles. It follows the camera rather than the other way round, can
/// tone the picture down to something readable, and sits at reduced opacity over
/// the basemap rather than instead of it.
///
/// What it costs is network, so the rules are loud: tiles are cached in memory
/// and on disk, there is a cap on how many are in flight at once, and nothing is
/// fetched while the layer is off.
/// </summary>
public sealed class RasterTileLayer
{
    /// <summary>
    /// How many tile fetches run at once when the <see cref="ITileSource"/> has
    /// nothing to say.
    /// </summary>
    public const int DefaultMaxConcurrentFetches = 6;

    /// <summary>How many ancestor levels to look for when a tile is not ready.</summary>
    public const int MaxAncestorLevels = 4;

    /// <summary>How long a freshly arrived tile takes to fade in, taken from the theme's motion.</summary>
    public static float FadeSeconds => Theme.Current.Motion.SlowSeconds;

    /// <summary>
    /// How the tiles are shown – see <see cref="RasterTileStyle.Streets"/>.
    /// </summary>
    public RasterTileStyle Style { get; set; } = RasterTileStyle.Streets;

    public bool IsVisible { get; set; } = true;
    public TileMemoryCache Memory { get; set; } = new(256);
    /// <summary>
    /// Replaced on every Reset so that a new source's limit applies. Loads already running hold the
    /// semaphore they captured and release that one.
    /// </summary>
    private SemaphoreSlim _gate = new(DefaultMaxConcurrentFetches, DefaultMaxConcurrentFetches);
    private ITileSource _source = NullTileSource.Instance;
    private float _clock;
    private readonly Dictionary<TileCoord, Request> _pending = new();
    /// <summary>
    /// Cancelled loads stay here until they actually end, so Observed can dispose their image or
    /// read their fault.
    /// </summary>
    private readonly List<Task<SKImage?>> _abandoned = new();
    private readonly Dictionary<TileCoord, float> _arrivedAt = new();
    private readonly HashSet<TileCoord> _missing = new();
    private readonly HashSet<TileCoord> _failed = new();
    private readonly List<TileCoord> _drawn = new();

    /// <summary>
    /// Which of the tiles the map wants were instead drawn from cache one zoom out,
    /// as (wanted, standing-in) pairs. A test seam and nothing more.
    /// </summary>
    private readonly List<(TileCoord Wanted, TileCoord StandIn)> _standIns = new();

    /// <summary>
    /// Where the tiles come from. <c>null</c> means none; a new source starts the
    /// layer over, dropping what the old one fetched.
    /// </summary>
    public ITileSource Source
    {
        get => _source;
        set
        {
            if (value is null) value = NullTileSource.Instance;
            if (ReferenceEquals(value, _source)) return;
            _source = value;
            Reset();
        }
    }

    /// <summary>
    /// Fetching happens only while the layer is wanted AND there is a source at
    /// all. With no source there is no request anywhere, by anything.
    /// </summary>
    public bool IsOn => IsVisible && _source is not NullTileSource;

    public TileDiskCache? DiskCache { get; set; }

    /// <summary>
    /// Clamped to at least one, because a SemaphoreSlim with a maximum count of zero or less throws
    /// when it is created.
    /// </summary>
    public int MaxConcurrentFetches => Math.Max(1, _source.MaxConcurrentFetches);

    public int PendingCount => _pending.Count;

    /// <summary>The tiles the last <see cref="Draw"/> actually put on screen. A test seam.</summary>
    public IReadOnlyList<TileCoord> DrawnTiles => _drawn;

    /// <summary>
    /// Which of the tiles the map wants were drawn, for now, from cache one zoom out –
    /// as (wanted, standing-in) pairs. A test seam and nothing more.
    /// </summary>
    public IReadOnlyList<(TileCoord Wanted, TileCoord StandIn)> StandIns => _standIns;

    public event Action<TileCoord, Exception>? TileFailed;

    /// <summary>
    /// A tile has arrived. The tests count these against
    /// <see cref="PendingCount"/> to see the layer drain without polling.
    /// </summary>
    public event Action<TileCoord>? TileArrived;

    /// <summary>Forget the failures and the missing tiles, so the next <see cref="Draw"/> asks again.</summary>
    public void Retry()
    {
        _failed.Clear();
        _missing.Clear();
    }

    /// <summary>
    /// When the layer is quiet. A test seam – the render loop never blocks on this,
    /// which is the point.
    /// </summary>
    public Task WhenIdleAsync() =>
        Task.WhenAll(_pending.Values.Select(r => r.Task).Concat(_abandoned))
            .ContinueWith(_ => { }, TaskScheduler.Default);

    /// <summary>1 once a tile has been drawn for this long, 0 the instant it arrives.</summary>
    public float FadeOf(TileCoord key)
    {
        // Tiles with no arrival time are drawn in full. These are tiles that arrived synchronously
        // and tiles whose fade has finished.
        if (!_arrivedAt.TryGetValue(key, out float at)) return 1f;
        // A fade time of zero would otherwise divide by zero.
        if (FadeSeconds <= 0f) return 1f;
        return Math.Clamp((_clock - at) / FadeSeconds, 0f, 1f);
    }

    /// <summary>
    /// Which tile zoom a given map zoom asks for. Whole numbers on purpose — a
    /// fractional level is not a tile any server has.
    /// </summary>
    public int TileZoomFor(double mapZoom) =>
        (int)Math.Clamp(Math.Round(mapZoom), Math.Max(0, _source.MinZoom), Math.Max(_source.MinZoom, _source.MaxZoom));

    /// <summary>Advances the fades and collects what finished since last frame.</summary>
    public void Update(float deltaSeconds)
    {
        _clock += deltaSeconds;
        _abandoned.RemoveAll(Observed);

        // Events are raised only after both loops, so a handler that touches the layer never
        // changes these collections while they are being walked.
        List<(TileCoord Key, Exception? Error)>? notify = null;
        foreach ((TileCoord key, Request request) in _pending.ToArray())
        {
            if (!request.Task.IsCompleted) continue;
            _pending.Remove(key);
            request.Cts.Dispose();

            Exception? error = Adopt(key, request.Task, fade: true);
            if (error is not null) (notify ??= new()).Add((key, error));
            else if (Memory.Contains(key)) (notify ??= new()).Add((key, null));
        }

        // A fade that is over needs no bookkeeping.
        foreach (TileCoord key in _arrivedAt.Where(kv => _clock - kv.Value >= FadeSeconds).Select(kv => kv.Key).ToArray())
            _arrivedAt.Remove(key);

        foreach ((TileCoord key, Exception? error) in notify ?? new())
        {
            if (error is null) TileArrived?.Invoke(key);
            else TileFailed?.Invoke(key, error);
        }
    }

    /// <summary>
    /// Draws the tiles the map wants and kicks off the ones it does not have.
    /// </summary>
    public bool Draw(MapView map, SKCanvas canvas)
    {
        _drawn.Clear();
        _standIns.Clear();
        // Off means off: whatever is still in flight is cancelled.
        if (!IsOn)
        {
            CancelAllBut(null);
            return false;
        }

        SKRect bounds = map.Bounds;
        // A view with no area draws nothing but is still on. Nothing is requested, and nothing in
        // flight is cancelled.
        if (bounds.Width <= 0 || bounds.Height <= 0) return true;

        int z = TileZoomFor(map.Zoom);
        // A tile is 256 device px at the whole number, so the fractional zoom is
        // a scale and nothing else — at 8.4 every tile is just a little larger
        // than at 8, and there is no seam to hide.
        double tile = 256d * Math.Pow(2, map.Zoom - z);
        (double cx, double cy) = WebMercator.Project(map.Center, map.Zoom);
        // World pixel coordinates, at map.Zoom, of the view's top-left corner.
        double left = cx - bounds.Width / 2;
        double top = cy - bounds.Height / 2;
        // Tiles per side at this zoom: 4 at zoom 2.
        int n = 1 << z;

        var wanted = new HashSet<TileCoord>();
        RasterTileStyle style = Style;
        using SKColorFilter? filter = style.IsFiltered
            ? SKColorFilter.CreateColorMatrix(style.ColorMatrix())
            : null;
        using var paint = new SKPaint { ColorFilter = filter };
        var sampling = new SKSamplingOptions(SKFilterMode.Linear);
        float opacity = Math.Clamp(style.Opacity, 0f, 1f);

        // Floor rather than truncation, so a view reaching past the left edge gets negative
        // columns and not column 0 twice.
        for (int x = (int)Math.Floor(left / tile); x <= (int)Math.Floor((left + bounds.Width) / tile); x++)
        for (int y = (int)Math.Floor(top / tile); y <= (int)Math.Floor((top + bounds.Height) / tile); y++)
        {
            if (y < 0 || y >= n) continue; // no tile above the pole
            // Columns wrap so the world repeats sideways. With n = 4, column -1 becomes 3. Rows do
            // not wrap.
            var key = new TileCoord(z, ((x % n) + n) % n, y);
            wanted.Add(key);

            // Placed with the unwrapped column, so repeated copies of the world sit side by side.
            SKRect dest = SKRect.Create(
                (float)(bounds.Left + x * tile - left),
                (float)(bounds.Top + y * tile - top),
                (float)tile, (float)tile);

            if (!Memory.TryGet(key, out SKImage? image))
            {
                Ask(key);
                // Ask can finish synchronously and put the tile into the cache, which is why the
                // cache is looked at again.
                if (!Memory.TryGet(key, out image))
                {
                    // Not here yet: an ancestor from cache stands in for it.
                    DrawStandIn(canvas, key, dest, sampling, paint, opacity);
                    continue;
                }
            }

            // The fade is over the opacity, not the colour: a faded tile is the
            // one being drawn, so it has to take the colour filter with it.
            float fade = FadeOf(key);
            // A tile that is only now appearing is shown over whatever it will
            // end up replacing.
            if (fade < 1f) DrawStandIn(canvas, key, dest, sampling, paint, opacity);

            // With opacity 0.6 and fade 0.5 the alpha is round(76.5) = 77.
            paint.Color = SKColors.White.WithAlpha((byte)Math.Round(255 * opacity * fade));
            canvas.DrawImage(image!, dest, sampling, paint);
            _drawn.Add(key);
        }

        // Any request whose tile was not wanted this frame is cancelled. This frees its slot for
        // the tiles now on screen.
        CancelAllBut(wanted);
        return true;
    }

    /// <summary>
    /// Draws the nearest cached ancestor tile that covers the whole wanted tile,
    /// cropped to the bit of it that tile covers.
    /// </summary>
    private void DrawStandIn(SKCanvas canvas, TileCoord key, SKRect dest,
        SKSamplingOptions sampling, SKPaint paint, float opacity)
    {
        for (int up = 1; up <= MaxAncestorLevels; up++)
        {
            int z = key.Z - up;
            if (z < Math.Max(0, _source.MinZoom)) break; // nothing below the root level
            // Shifting right by the level count gives the ancestor: 10/513/300 two levels up is
            // 8/128/75.
            var ancestor = new TileCoord(z, key.X >> up, key.Y >> up);
            if (!Memory.TryGet(ancestor, out SKImage? image)) continue;

            int factor = 1 << up;
            // For a 256 px ancestor two levels up, the crop is 64 px wide and starts at 513 & 3 =
            // 1, that is at 64 px.
            float span = image!.Width / (float)factor;
            var source = SKRect.Create(
                (key.X & (factor - 1)) * span, (key.Y & (factor - 1)) * span, span, span);
            paint.Color = SKColors.White.WithAlpha((byte)Math.Round(255 * opacity));
            canvas.DrawImage(image, source, dest, sampling, paint);
            _standIns.Add((key, ancestor));
            return;
        }
    }

    private void Ask(TileCoord key)
    {
        // Pending, missing and failed tiles are not asked for again until Retry or a new source.
        if (_pending.ContainsKey(key) || _missing.Contains(key) || _failed.Contains(key)) return;
        var cts = new CancellationTokenSource();
        // Copied into locals so the load keeps the source, disk cache and gate it started with,
        // even if they change while it runs.
        ITileSource source = _source;
        TileDiskCache? disk = DiskCache;
        SemaphoreSlim gate = _gate;
        CancellationToken ct = cts.Token;

        // With a disk cache the read and the decode after it run off the
        // caller's thread, so the render loop does not wait on the disk.
        Task<SKImage?> task = disk is not null
            ? Task.Run(() => LoadAsync(source, disk, gate, key, ct), ct)
            : LoadAsync(source, disk, gate, key, ct);

        // Nothing is left pending here. The tile shows at full opacity without a fade, and
        // TileArrived is not raised on this path.
        if (task.IsCompleted) // test sources, or a fail-fast
        {
            cts.Dispose();
            if (Adopt(key, task, fade: false) is { } error)
                TileFailed?.Invoke(key, error);
        }
        else
        {
            _pending[key] = new Request(task, cts);
        }
    }

    /// <summary>Whatever the request came back with, kept when it is not failing.</summary>
    private Exception? Adopt(TileCoord key, Task<SKImage?> task, bool fade)
    {
        // Not recorded as failed or missing, so the tile is asked for again when it is next
        // wanted.
        if (task.IsCanceled) return null; // left the screen — not a failure
        if (task.IsFaulted)
        {
            _failed.Add(key);
            // Unwraps the AggregateException so handlers see the fault that was thrown.
            return task.Exception?.GetBaseException();
        }

        SKImage? image = task.Result;
        if (image is null) { _missing.Add(key); return null; }

        Memory.Add(key, image);
        if (fade) _arrivedAt[key] = _clock;
        return null;
    }

    private static async Task<SKImage?> LoadAsync(
        ITileSource source, TileDiskCache? disk, SemaphoreSlim gate, TileCoord key, CancellationToken ct)
    {
        // Read before taking the gate, so disk hits never use a fetch slot.
        byte[]? bytes = disk?.TryRead(source.Id, key);
        if (bytes is null)
        {
            // Waiting is cancellable, so a request that leaves the screen quits the queue. If it
            // is cancelled here, no slot was taken and none is released.
            await gate.WaitAsync(ct).ConfigureAwait(false);
            try { bytes = await source.FetchAsync(key, ct).ConfigureAwait(false); }
            finally { gate.Release(); }
            // No tile there. Nothing is written to disk, and the layer records the key as missing.
            if (bytes is null) return null;
            disk?.Write(source.Id, key, bytes);
        }

        // A load cancelled during the fetch skips the decode.
        ct.ThrowIfCancellationRequested();
        return Decode(bytes);
    }

    private static SKImage? Decode(byte[] bytes)
    {
        using var bitmap = SKBitmap.Decode(bytes);
        // Bytes that cannot be decoded give null, which the layer records as missing.
        return bitmap is null ? null : SKImage.FromBitmap(bitmap);
    }

    /// <summary>
    /// What left the screen is of no use, so it stops transferring — and no
    /// longer holds one of the slots while the tiles arriving now queue behind it.
    /// The Task is kept until it actually ends; see <see cref="Observed"/>.
    /// </summary>
    private void CancelAllBut(HashSet<TileCoord>? keep)
    {
        // Nothing is in flight, so nothing is cancelled and nothing is handed to the abandoned
        // list.
        if (_pending.Count == 0) return;
        foreach ((TileCoord key, Request request) in _pending.ToArray())
        {
            // Passing null for keep cancels everything.
            if (keep is not null && keep.Contains(key)) continue;
            request.Cts.Cancel();
            request.Cts.Dispose();
            _abandoned.Add(request.Task);
            _pending.Remove(key);
        }
    }

    private void Reset()
    {
        CancelAllBut(null);
        Memory.Clear();
        _arrivedAt.Clear();
        _missing.Clear();
        _failed.Clear();
        _drawn.Clear();
        _standIns.Clear();
        // Every pending request was cancelled above, so the new gate starts with all slots free.
        _gate = new SemaphoreSlim(MaxConcurrentFetches, MaxConcurrentFetches);
    }

    /// <summary>A fetch whose result nobody reads still has to be taken, or a late fault shows up as an unobserved one.</summary>
    private static bool Observed(Task<SKImage?> task)
    {
        if (!task.IsCompleted) return false;
        // An abandoned load that succeeded carries an image nobody will draw. Reading Exception on
        // a failed one marks it observed.
        if (task.IsCompletedSuccessfully) task.Result?.Dispose();
        else _ = task.Exception;
        return true;
    }

    private sealed record Request(Task<SKImage?> Task, CancellationTokenSource Cts);
}

/// <summary>An address in the tile pyramid. <c>Z</c> is the zoom, not the world.</summary>
public readonly record struct TileCoord(int Z, int X, int Y)
{
    /// <summary>
    /// Reads like 8/128/75.
    /// </summary>
    public override string ToString() => $"{Z}/{X}/{Y}";
}
