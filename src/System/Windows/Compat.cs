using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace System.Windows
{
    /// <summary>
    /// A single shared instance whose Dispatcher is always the one process-wide dispatcher.
    /// </summary>
    public sealed class Application
    {
        private static readonly Application Instance = new Application();
        public static Application Current => Instance;
        public Threading.Dispatcher Dispatcher => Threading.Dispatcher.CurrentDispatcher;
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
    /// <summary>
    /// Queued actions and timers run only when Pump is called, so nothing happens until the game
    /// loop drives it.
    /// </summary>
    public sealed class Dispatcher
    {
        private static readonly Dispatcher Main = new Dispatcher();
        private readonly ConcurrentQueue<Action> _queue = new ConcurrentQueue<Action>();
        private readonly List<DispatcherTimer> _timers = new List<DispatcherTimer>();
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        /// <summary>
        /// -1 means no thread has attached yet, so CheckAccess returns false on every thread until
        /// Attach runs.
        /// </summary>
        private int _mainThread = -1;

        public static Dispatcher CurrentDispatcher => Main;
        public static event Action<Exception> Failed;

        public void Attach()
        {
            _mainThread = System.Threading.Thread.CurrentThread.ManagedThreadId;
        }

        public bool CheckAccess()
        {
            return _mainThread == System.Threading.Thread.CurrentThread.ManagedThreadId;
        }

        /// <summary>
        /// Safe to call from any thread because the queue is concurrent. A null action is dropped.
        /// </summary>
        public DispatcherOperation BeginInvoke(Action action)
        {
            if (action != null) _queue.Enqueue(action);
            return DispatcherOperation.Queued;
        }

        public DispatcherOperation BeginInvoke(Delegate action, params object[] args)
        {
            if (action == null) return DispatcherOperation.Queued;
            // A plain Action is queued as is. Any other delegate is called through DynamicInvoke
            // with the same args array when the queue is pumped.
            if (action is Action direct)
                _queue.Enqueue(direct);
            else
                _queue.Enqueue(() => action.DynamicInvoke(args));
            return DispatcherOperation.Queued;
        }

        /// <summary>
        /// The priority is ignored, and all work runs in the order it was queued.
        /// </summary>
        public DispatcherOperation BeginInvoke(DispatcherPriority priority, Delegate action)
        {
            return BeginInvoke(action, Array.Empty<object>());
        }

        internal void Add(DispatcherTimer timer)
        {
            if (!_timers.Contains(timer)) _timers.Add(timer);
        }

        internal void Remove(DispatcherTimer timer)
        {
            _timers.Remove(timer);
        }

        public void Pump()
        {
            // At most 2048 actions run per call, so a flood of work, or actions that queue more
            // work, cannot keep one Pump from returning.
            for (int i = 2048; i > 0 && _queue.TryDequeue(out Action action); i--)
            {
                // A throwing action is passed to Failed and the rest still run. With no subscriber
                // the exception is swallowed.
                try { action(); }
                catch (Exception ex) { Failed?.Invoke(ex); }
            }
            // Every timer in this pass compares against the same instant.
            long now = _clock.ElapsedMilliseconds;
            for (int i = 0; i < _timers.Count; i++)
            {
                try { _timers[i].Run(now); }
                catch (Exception ex) { Failed?.Invoke(ex); }
            }
        }
    }

    public sealed class DispatcherOperation
    {
        internal static readonly DispatcherOperation Queued = new DispatcherOperation();
    }

    /// <summary>
    /// Ticks only from Dispatcher.Pump, so its resolution is the pump rate.
    /// </summary>
    public sealed class DispatcherTimer
    {
        private long _next = -1;

        public TimeSpan Interval { get; set; }
        public event EventHandler Tick;

        public void Start()
        {
            // Zero makes the first Tick fire on the next Pump rather than one Interval later.
            _next = 0;
            Dispatcher.CurrentDispatcher.Add(this);
        }

        public void Stop()
        {
            Dispatcher.CurrentDispatcher.Remove(this);
        }

        internal void Run(long nowMs)
        {
            if (nowMs < _next) return;
            // Intervals under 1 ms become 1 ms. The next due time counts from when this tick ran,
            // so missed ticks are not made up. With a 100 ms interval and a pump at 130, the next
            // tick is due at 230.
            _next = nowMs + Math.Max(1, (long)Interval.TotalMilliseconds);
            Tick?.Invoke(this, EventArgs.Empty);
        }
    }
}

namespace System.Windows.Media
{
    public struct Color
    {
        public byte R, G, B;
        public static Color FromRgb(byte r, byte g, byte b) => new Color { R = r, G = g, B = b };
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

namespace System.Windows
{
    /// <summary>
    /// Backed by Unity's system copy buffer. Null reads and writes are treated as "".
    /// </summary>
    public static class Clipboard
    {
        public static bool ContainsText() => !string.IsNullOrEmpty(GUIUtility.systemCopyBuffer);
        public static string GetText() => GUIUtility.systemCopyBuffer ?? "";
        public static void SetText(string text) => GUIUtility.systemCopyBuffer = text ?? "";
    }
}
