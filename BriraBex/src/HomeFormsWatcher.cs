/*
 * Watches a folder for form and animation JSON files and debounces changes per path: each relevant
 * filesystem event restarts that path's one-shot timer, and only after the path stays quiet for
 * 120 ms is the callback posted onto the frame dispatcher. Events flow only after Start, which may
 * run once. Dispose stops the watcher and the timers. A lock guards the pending map and the
 * disposed flag, which watcher threads, timer callbacks and Dispose share.
 */
using Ixrito;

namespace BriraBex;

/// <summary>
/// Watches a folder's forms and assets, and reports each touched file on the app's loop once its changes settle.
/// </summary>
public sealed class HomeFormsWatcher : IDisposable
{
    /// <summary>How long a file must stay quiet before its change is reported.</summary>
    public const int DebounceMilliseconds = 120;

    private readonly string _folder;
    private readonly Action<string> _onTouched;
    private FileSystemWatcher? _watcher;
    private FrameDispatcher? _dispatcher;
    private bool _disposed;
    /// <summary>
    /// Guards _pending and _disposed against the watcher's event threads, the timer callbacks and
    /// Dispose running at once.
    /// </summary>
    private readonly object _gate = new();
    // One timer per touched path, restarted on every further touch.
    private readonly Dictionary<string, Timer> _pending = new(StringComparer.OrdinalIgnoreCase);

    public HomeFormsWatcher(string folder, Action<string> onTouched)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(folder);
        ArgumentNullException.ThrowIfNull(onTouched);
        _folder = folder;
        _onTouched = onTouched;
    }

    /// <summary>The folder being watched.</summary>
    public string Folder => _folder;

    /// <summary>Whether <see cref="Start"/> has begun watching.</summary>
    public bool IsRunning => _watcher is not null;

    /// <summary>Begin watching; reports are posted onto <paramref name="dispatcher"/>.</summary>
    public void Start(FrameDispatcher dispatcher)
    {
        ArgumentNullException.ThrowIfNull(dispatcher);
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_watcher is not null)
        {
            throw new InvalidOperationException("HomeFormsWatcher is already started.");
        }
        // Creating the folder first lets a missing folder be watched, since FileSystemWatcher
        // rejects a directory that does not exist.
        Directory.CreateDirectory(_folder);
        _dispatcher = dispatcher;
        _watcher = new FileSystemWatcher(_folder, HomeForms.WatchPattern)
        {
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
        };
        _watcher.Changed += OnTouched;
        _watcher.Created += OnTouched;
        _watcher.Deleted += OnTouched;
        _watcher.Renamed += OnRenamed;
        _watcher.EnableRaisingEvents = true;
    }

    private void OnTouched(object sender, FileSystemEventArgs e) => Touch(e.FullPath);

    private void OnRenamed(object sender, RenamedEventArgs e)
    {
        // Both names are reported and filtered separately, so renaming a.form.json to a.txt
        // reports only the old path as gone.
        Touch(e.OldFullPath);
        Touch(e.FullPath);
    }

    private void Touch(string path)
    {
        // The *.json watch pattern also matches other JSON files; this drops any that are neither
        // forms nor animation assets.
        if (!HomeForms.IsWatched(path))
        {
            return;
        }
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }
            if (!_pending.TryGetValue(path, out var timer))
            {
                // The timer is created disarmed and armed by Change below. Touches at 0 and 100 ms
                // re-arm it, so the path is reported once, at about 220 ms.
                timer = new Timer(state => Elapsed((string)state!), path, Timeout.Infinite, Timeout.Infinite);
                _pending[path] = timer;
            }
            timer.Change(DebounceMilliseconds, Timeout.Infinite);
        }
    }

    private void Elapsed(string path)
    {
        FrameDispatcher? dispatcher;
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }
            dispatcher = _dispatcher;
        }
        // Posting moves the callback off the timer's thread-pool thread and onto the app's loop.
        dispatcher?.Post(_ => _onTouched(path), null);
    }

    public void Dispose()
    {
        List<Timer> timers;
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            // The timers are copied under the lock and disposed after it is released. A timer that
            // fires later sees _disposed and posts nothing.
            timers = _pending.Values.ToList();
            _pending.Clear();
        }
        _watcher?.Dispose();
        _watcher = null;
        foreach (var timer in timers)
        {
            timer.Dispose();
        }
    }
}
