// Stand-in for Silverlight's UI thread on the phone: System.Windows.Threading.Dispatcher, DispatcherTimer
// and System.Windows.Deployment. One UI thread runs a queue; a SynchronizationContext installed on it
// posts back to it, so BackgroundWorker completions come back to the UI thread as on the phone.
using System.Collections.Concurrent;
using System.Threading;

namespace System.Windows.Threading
{
    public sealed class DispatcherOperation
    {
    }

    public sealed class Dispatcher
    {
        private readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        private Thread thread;
        private int pending;

        /// <summary>The phone's one UI dispatcher.</summary>
        internal static readonly Dispatcher UI = new Dispatcher();

        /// <summary>True while work is queued or running on the UI thread.</summary>
        internal bool Busy
        {
            get { return Volatile.Read(ref pending) > 0; }
        }

        public bool CheckAccess()
        {
            return Thread.CurrentThread == thread;
        }

        public DispatcherOperation BeginInvoke(Action a)
        {
            Interlocked.Increment(ref pending);
            queue.Add(a);
            return new DispatcherOperation();
        }

        public DispatcherOperation BeginInvoke(Delegate d, params object[] args)
        {
            return BeginInvoke(() =>
            {
                try
                {
                    d.DynamicInvoke(args);
                }
                catch (Reflection.TargetInvocationException ex)
                {
                    Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                }
            });
        }

        /// <summary>Runs an action on the UI thread and returns when it has run.</summary>
        internal void Invoke(Action a)
        {
            if (CheckAccess())
            {
                a();
                return;
            }

            using (var done = new ManualResetEventSlim())
            {
                BeginInvoke(() =>
                {
                    try
                    {
                        a();
                    }
                    finally
                    {
                        done.Set();
                    }
                });
                done.Wait();
            }
        }

        /// <summary>Starts the UI thread: it installs its SynchronizationContext and runs the queue.</summary>
        internal void Start()
        {
            thread = new Thread(Run) { IsBackground = true, Name = "UI" };
            thread.Start();
        }

        private void Run()
        {
            SynchronizationContext.SetSynchronizationContext(new UiContext(this));
            foreach (Action a in queue.GetConsumingEnumerable())
            {
                try
                {
                    a();
                }
                catch (Exception ex)
                {
                    Application.ReportUnhandled(ex);
                }
                finally
                {
                    Interlocked.Decrement(ref pending);
                }
            }
        }

        private sealed class UiContext : SynchronizationContext
        {
            private readonly Dispatcher dispatcher;

            public UiContext(Dispatcher d)
            {
                dispatcher = d;
            }

            public override void Post(SendOrPostCallback d, object state)
            {
                dispatcher.BeginInvoke(() => d(state));
            }

            public override void Send(SendOrPostCallback d, object state)
            {
                dispatcher.Invoke(() => d(state));
            }
        }
    }

    public class DispatcherTimer
    {
        private Timer timer;

        public TimeSpan Interval { get; set; }

        public bool IsEnabled
        {
            get { return timer != null; }
        }

        public event EventHandler Tick;

        public void Start()
        {
            Stop();
            int ms = (int)Math.Max(1, Interval.TotalMilliseconds);
            timer = new Timer(_ => Dispatcher.UI.BeginInvoke(() =>
            {
                if (timer != null && Tick != null)
                {
                    Tick(this, EventArgs.Empty);
                }
            }), null, ms, ms);
        }

        public void Stop()
        {
            if (timer != null)
            {
                timer.Dispose();
                timer = null;
            }
        }
    }
}

namespace System.Windows
{
    public class Deployment : DependencyObject
    {
        private static readonly Deployment current = new Deployment();

        /// <summary>
        /// Unlike Silverlight's Deployment, whose Current has a Dispatcher property for reaching
        /// the UI thread, this stub has none; the UI thread is reached through Dispatcher.UI.
        /// </summary>
        public static Deployment Current
        {
            get { return current; }
        }
    }
}
