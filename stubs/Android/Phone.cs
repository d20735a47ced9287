// Stand-in for the phone itself: its screen, where each thing the user sees is a line on the console,
// the answers the user types to its dialogs, and its UI thread (Android's main looper).
using System.Collections.Concurrent;

namespace Android;

public static class Phone
{
    public static readonly Looper Looper = new();

    /// <summary>The permissions the user allowed, and those the user refused, on this phone.</summary>
    internal static readonly HashSet<string> Granted = [], Denied = [];

    static readonly ConcurrentQueue<(string Text, string[] Buttons, TaskCompletionSource<string> Answer)> dialogs = new();

    public static void Show(string line) => Console.WriteLine(line);

    /// <summary>
    /// A dialog waits for the button the user types. Only the oldest is on the screen; the next shows
    /// when it is answered.
    /// </summary>
    public static Task<string> Ask(string text, params string?[] buttons)
    {
        var answer = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        dialogs.Enqueue((text.ReplaceLineEndings(" "), buttons.OfType<string>().ToArray(), answer));
        if (dialogs.Count == 1)
            ShowDialog();
        return answer.Task;
    }

    /// <summary>
    /// Gives the typed line to the dialog on the screen; false when none waits, so the line is a touch.
    /// </summary>
    public static bool Answer(string line)
    {
        if (!dialogs.TryPeek(out var dialog))
            return false;
        if (dialog.Buttons.Contains(line))
        {
            dialogs.TryDequeue(out _);
            dialog.Answer.SetResult(line);
        }
        ShowDialog();
        return true;
    }

    static void ShowDialog()
    {
        if (dialogs.TryPeek(out var dialog))
            Show($"{dialog.Text} [{string.Join(" | ", dialog.Buttons)}]");
    }
}

/// <summary>
/// The phone's one UI thread: its queue, its SynchronizationContext and its timers. The screen is drawn
/// whenever the queue runs dry.
/// </summary>
public sealed class Looper : SynchronizationContext, IDispatcher, IDispatcherProvider
{
    readonly BlockingCollection<Action> queue = new();
    Thread? thread;

    public event Action? Idle;

    /// <summary>Makes the calling thread the UI thread.</summary>
    public Looper Prepare()
    {
        thread = Thread.CurrentThread;
        SetSynchronizationContext(this);
        return this;
    }

    /// <summary>Runs the UI thread's work until the process ends.</summary>
    public void Loop()
    {
        foreach (var work in queue.GetConsumingEnumerable())
        {
            work();
            if (queue.Count == 0)
                Idle?.Invoke();
        }
    }

    public override void Post(SendOrPostCallback callback, object? state) => Dispatch(() => callback(state));

    public bool IsDispatchRequired => Thread.CurrentThread != thread;

    public bool Dispatch(Action action)
    {
        queue.Add(action);
        return true;
    }

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        Task.Delay(delay).ContinueWith(_ => Dispatch(action));
        return true;
    }

    public IDispatcherTimer CreateTimer() => new Timer(this);

    public IDispatcher? GetForCurrentThread() => this;

    sealed class Timer(Looper looper) : IDispatcherTimer
    {
        System.Threading.Timer? timer;

        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning => timer is not null;
        public event EventHandler? Tick;

        public void Start() => timer ??= new(_ => looper.Dispatch(() =>
        {
            if (!IsRepeating)
                Stop();
            Tick?.Invoke(this, EventArgs.Empty);
        }), null, Interval, IsRepeating ? Interval : Timeout.InfiniteTimeSpan);

        public void Stop()
        {
            timer?.Dispose();
            timer = null;
        }
    }
}
