/*
 * Provides the part of the desktop UI API the program calls, backed by the game engine. Work
 * posted to the single Dispatcher from any thread waits in a queue until Pump runs it. Pump then
 * runs each started DispatcherTimer that is due. Attach records which thread CheckAccess treats as
 * the dispatcher's own, and Clipboard reads and writes the engine's system copy buffer.
 */
namespace System.Windows
{
    /// <summary>Stand-in for the desktop application object; hands out the one dispatcher.</summary>
    public sealed class Application
    {
        /// <summary>
        /// Application.Current always returns this one instance, and its Dispatcher is the shared
        /// one from CurrentDispatcher.
        /// </summary>
        private static readonly Application Instance = new Application();

        public static Application Current { get { return Instance; } }

        public System.Windows.Threading.Dispatcher Dispatcher
        {
            get { return System.Windows.Threading.Dispatcher.CurrentDispatcher; }
        }
    }

    /// <summary>Clipboard access through the game engine's copy buffer.</summary>
    public static class Clipboard
    {
        public static bool ContainsText()
        {
            // Empty text counts as no text.
            return !string.IsNullOrEmpty(UnityEngine.GUIUtility.systemCopyBuffer);
        }

        public static string GetText()
        {
            // Never returns null: a missing buffer reads as the empty string, and SetText likewise
            // stores null as empty.
            return UnityEngine.GUIUtility.systemCopyBuffer ?? "";
        }

        public static void SetText(string text)
        {
            UnityEngine.GUIUtility.systemCopyBuffer = text ?? "";
        }
    }
}

namespace System.Windows.Input
{
    public static class CommandManager
    {
        public static event EventHandler RequerySuggested;

        public static void InvalidateRequerySuggested()
        {
        }
    }
}

namespace System.Windows.Threading
{
    /// <summary>Queues work from any thread and runs it, with the timers, whenever Pump is called.</summary>
    public sealed class Dispatcher
    {
        /// <summary>
        /// Every caller, on any thread, gets this same instance through CurrentDispatcher.
        /// </summary>
        private static readonly Dispatcher Main = new Dispatcher();

        /// <summary>
        /// Concurrent, so BeginInvoke can enqueue from any thread while Pump dequeues.
        /// </summary>
        private readonly System.Collections.Concurrent.ConcurrentQueue<Action> _queue = new System.Collections.Concurrent.ConcurrentQueue<Action>();
        /// <summary>
        /// Unlike the queue, this is a plain list, used by Start, Stop and Pump.
        /// </summary>
        private readonly System.Collections.Generic.List<DispatcherTimer> _timers = new System.Collections.Generic.List<DispatcherTimer>();
        private readonly System.Diagnostics.Stopwatch _clock = System.Diagnostics.Stopwatch.StartNew();
        /// <summary>
        /// Stays -1 until Attach runs, so CheckAccess returns false on every thread before then.
        /// </summary>
        private int _mainThread = -1;

        public static Dispatcher CurrentDispatcher { get { return Main; } }

        public static event Action<Exception> Failed;

        public void Attach()
        {
            _mainThread = System.Threading.Thread.CurrentThread.ManagedThreadId;
        }

        public bool CheckAccess()
        {
            return _mainThread == System.Threading.Thread.CurrentThread.ManagedThreadId;
        }

        public DispatcherOperation BeginInvoke(Action action)
        {
            if (action != null)
            {
                _queue.Enqueue(action);
            }
            return DispatcherOperation.Queued;
        }

        public DispatcherOperation BeginInvoke(Delegate action, params object[] args)
        {
            if (action == null)
            {
                return DispatcherOperation.Queued;
            }
            var plain = action as Action;
            if (plain != null)
            {
                _queue.Enqueue(plain);
            }
            else
            {
                // Delegates other than a plain Action run through DynamicInvoke with the stored
                // arguments. An exception they throw reaches Failed wrapped in a
                // TargetInvocationException.
                _queue.Enqueue(() => action.DynamicInvoke(args));
            }
            return DispatcherOperation.Queued;
        }

        public DispatcherOperation BeginInvoke(DispatcherPriority priority, Delegate action)
        {
            // The priority is not used; the action joins the same queue as every other call.
            return BeginInvoke(action, Array.Empty<object>());
        }

        internal void Add(DispatcherTimer timer)
        {
            // Starting a timer twice leaves it listed once.
            if (!_timers.Contains(timer))
            {
                _timers.Add(timer);
            }
        }

        internal void Remove(DispatcherTimer timer)
        {
            _timers.Remove(timer);
        }

        /// <summary>Runs up to 2048 queued actions, then every timer that is due.</summary>
        public void Pump()
        {
            Action action;
            // The budget caps one pump at 2048 actions. Actions queued during the pump, including
            // by the actions themselves, can run in the same pump until the budget runs out; the
            // rest wait for the next call.
            for (int budget = 2048; budget > 0 && _queue.TryDequeue(out action); budget--)
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    // The exception goes to Failed and the loop moves on to the next action. With
                    // no handler attached, the exception is dropped.
                    Failed?.Invoke(e);
                }
            }
            // One timestamp serves all timers in this pump, in milliseconds since the dispatcher
            // was created.
            long now = _clock.ElapsedMilliseconds;
            for (int i = 0; i < _timers.Count; i++)
            {
                try
                {
                    _timers[i].Run(now);
                }
                catch (Exception e)
                {
                    Failed?.Invoke(e);
                }
            }
        }
    }

    public sealed class DispatcherOperation
    {
        /// <summary>
        /// Every BeginInvoke returns this shared instance, which carries no state.
        /// </summary>
        internal static readonly DispatcherOperation Queued = new DispatcherOperation();
    }

    public sealed class DispatcherTimer
    {
        /// <summary>
        /// -1 before Start. Start sets it to zero, so the first pump after Start fires the timer at
        /// once.
        /// </summary>
        private long _next = -1L;

        public TimeSpan Interval { get; set; }

        public event EventHandler Tick;

        public void Start()
        {
            _next = 0L;
            Dispatcher.CurrentDispatcher.Add(this);
        }

        public void Stop()
        {
            Dispatcher.CurrentDispatcher.Remove(this);
        }

        internal void Run(long nowMs)
        {
            if (nowMs < _next)
            {
                return;
            }
            // The next due time counts from this pump, not from the missed due time, so a late
            // pump causes no catch-up ticks. With a 500 ms interval, firing at 1600 sets the next
            // to 2100. Intervals below one millisecond are treated as one.
            _next = nowMs + (long)Math.Max(1d, Interval.TotalMilliseconds);
            Tick?.Invoke(this, EventArgs.Empty);
        }
    }
}

namespace System.Windows.Media
{
    public struct Color
    {
        public byte R;
        public byte G;
        public byte B;

        public static Color FromRgb(byte r, byte g, byte b)
        {
            return new Color { R = r, G = g, B = b };
        }
    }

    public class Brush
    {
        public Color Color;

        public void Freeze()
        {
        }
    }

    public sealed class SolidColorBrush : Brush
    {
        public SolidColorBrush(Color color)
        {
            Color = color;
        }
    }
}
