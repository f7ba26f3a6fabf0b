// Stand-in for the platform's UI thread, which these machines lack: one dispatcher on the thread
// that runs the commands, with its queue, delayed work, timers and the animation ticker.
using Microsoft.Maui.Animations;
using Microsoft.Maui.Dispatching;

namespace HeadlessHost;

public sealed class HeadlessDispatcher : IDispatcher, IDispatcherProvider
{
    readonly int _thread = Environment.CurrentManagedThreadId;
    readonly object _gate = new();
    readonly List<(DateTime Due, long Order, Action Action)> _queue = new();
    readonly AutoResetEvent _wake = new(false);
    long _order;

    public bool IsDispatchRequired => Environment.CurrentManagedThreadId != _thread;

    /// <summary>
    /// Gives this dispatcher on every thread, whereas MAUI gives null on a thread that has no
    /// dispatcher.
    /// </summary>
    public IDispatcher? GetForCurrentThread() => this;

    public bool Dispatch(Action action) => DispatchDelayed(TimeSpan.Zero, action);

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        lock (_gate) _queue.Add((DateTime.UtcNow + delay, _order++, action));
        _wake.Set();
        return true;
    }

    public IDispatcherTimer CreateTimer() => new Timer(this);

    /// Runs everything that is due now, including work that the work itself queues.
    public void RunPending() => RunUntil(DateTime.UtcNow);

    /// Runs the queue and the timers for the given time, as the platform's loop would.
    public void Run(TimeSpan time)
    {
        var end = DateTime.UtcNow + time;
        while (true)
        {
            RunUntil(DateTime.UtcNow);
            var now = DateTime.UtcNow;
            if (now >= end) return;
            DateTime next;
            lock (_gate) next = _queue.Count == 0 ? end : _queue.Min(q => q.Due);
            var wait = (next < end ? next : end) - now;
            if (wait > TimeSpan.Zero) _wake.WaitOne(wait);
        }
    }

    void RunUntil(DateTime until)
    {
        for (int guard = 0; guard < 10000; guard++)
        {
            Action action;
            lock (_gate)
            {
                int at = -1;
                for (int i = 0; i < _queue.Count; i++)
                    if (_queue[i].Due <= until && (at < 0 || _queue[i].Due < _queue[at].Due
                        || _queue[i].Due == _queue[at].Due && _queue[i].Order < _queue[at].Order))
                        at = i;
                if (at < 0) return;
                action = _queue[at].Action;
                _queue.RemoveAt(at);
            }
            // An exception is printed and the loop goes on, where on a platform UI thread an
            // unhandled exception ends the app.
            try { action(); }
            catch (Exception ex) { Console.WriteLine("error: " + ex.Message); }
        }
    }

    sealed class Timer : IDispatcherTimer
    {
        readonly HeadlessDispatcher _owner;
        long _run;

        public Timer(HeadlessDispatcher owner) => _owner = owner;

        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning { get; private set; }
        public event EventHandler? Tick;

        public void Start()
        {
            if (IsRunning) return;
            IsRunning = true;
            Schedule(++_run);
        }

        public void Stop()
        {
            IsRunning = false;
            _run++;
        }

        void Schedule(long run) => _owner.DispatchDelayed(Interval, () =>
        {
            if (!IsRunning || run != _run) return;
            if (!IsRepeating) IsRunning = false;
            else Schedule(run);
            Tick?.Invoke(this, EventArgs.Empty);
        });
    }
}

/// Async continuations of the UI thread come back to it, as on a real platform.
public sealed class HeadlessSynchronizationContext : SynchronizationContext
{
    readonly HeadlessDispatcher _dispatcher;

    public HeadlessSynchronizationContext(HeadlessDispatcher dispatcher) => _dispatcher = dispatcher;

    public override void Post(SendOrPostCallback d, object? state) => _dispatcher.Dispatch(() => d(state));

    public override void Send(SendOrPostCallback d, object? state)
    {
        // From another thread this queues the callback and returns before it runs, unlike
        // SynchronizationContext.Send, which runs it synchronously.
        if (_dispatcher.IsDispatchRequired) _dispatcher.Dispatch(() => d(state));
        else d(state);
    }

    public override SynchronizationContext CreateCopy() => this;
}

/// The animation clock, ticking on the UI thread at 60 frames a second.
public sealed class HeadlessTicker : ITicker
{
    readonly IDispatcherTimer _timer;

    public HeadlessTicker(HeadlessDispatcher dispatcher)
    {
        _timer = dispatcher.CreateTimer();
        _timer.Interval = TimeSpan.FromMilliseconds(16);
        _timer.Tick += (_, _) => Fire?.Invoke();
    }

    public bool IsRunning => _timer.IsRunning;
    public bool SystemEnabled => true;
    public int MaxFps { get; set; } = 60;
    public Action? Fire { get; set; }
    public void Start() => _timer.Start();
    public void Stop() => _timer.Stop();
}
