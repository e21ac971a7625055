// Test-only stand-in for the dispatcher part of WPF's WindowsBase, for running ReSI's SSH code
// under Mono. Mono's own WindowsBase lacks Invoke(Action) and its cross-thread Invoke never
// returns, so the test output carries this assembly instead. A Dispatcher runs the callbacks
// queued to it on its own thread once that thread calls Run, in the order they came; priorities
// are taken and not used.

using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;

namespace System.Windows.Threading
{
    public enum DispatcherPriority
    {
        Invalid = -1,
        Inactive = 0,
        SystemIdle = 1,
        ApplicationIdle = 2,
        ContextIdle = 3,
        Background = 4,
        Input = 5,
        Loaded = 6,
        Render = 7,
        DataBind = 8,
        Normal = 9,
        Send = 10
    }

    /// <summary>
    /// One queued call: the method and its arguments, plus, once it has run, its result or the
    /// exception it threw.
    /// </summary>
    public sealed class DispatcherOperation
    {
        /// <summary>
        /// Set when Run finishes, so Wait returns at once if the operation already ran and
        /// otherwise blocks until the dispatcher thread gets to it.
        /// </summary>
        private readonly ManualResetEvent _done = new ManualResetEvent(false);

        internal DispatcherOperation(Delegate method, object[] args)
        {
            Method = method;
            Args = args;
        }

        internal Delegate Method { get; private set; }

        internal object[] Args { get; private set; }

        public object Result { get; private set; }

        internal Exception Exception { get; private set; }

        /// <summary>
        /// DynamicInvoke wraps what the method throws in TargetInvocationException; keeping the
        /// inner exception lets InvokeCore rethrow the method's own exception to the caller.
        /// </summary>
        internal void Run()
        {
            try
            {
                Result = Method.DynamicInvoke(Args);
            }
            catch (TargetInvocationException e)
            {
                Exception = e.InnerException;
            }
            _done.Set();
        }

        public void Wait()
        {
            _done.WaitOne();
        }
    }

    public sealed class Dispatcher
    {
        /// <summary>
        /// One dispatcher per thread, created the first time that thread reads CurrentDispatcher
        /// and never removed; the lock makes look-up and creation one step when several threads ask
        /// at once.
        /// </summary>
        private static readonly Dictionary<Thread, Dispatcher> Dispatchers = new Dictionary<Thread, Dispatcher>();
        /// <summary>
        /// Filled by other threads through BeginInvoke and cross-thread Invoke, and emptied by Run
        /// in the order operations were added.
        /// </summary>
        private readonly BlockingCollection<DispatcherOperation> _queue = new BlockingCollection<DispatcherOperation>();

        private Dispatcher(Thread thread)
        {
            Thread = thread;
        }

        public static Dispatcher CurrentDispatcher
        {
            get
            {
                lock (Dispatchers)
                {
                    Dispatcher dispatcher;
                    if (!Dispatchers.TryGetValue(Thread.CurrentThread, out dispatcher))
                        Dispatchers[Thread.CurrentThread] = dispatcher = new Dispatcher(Thread.CurrentThread);
                    return dispatcher;
                }
            }
        }

        public Thread Thread { get; private set; }

        public bool HasShutdownStarted { get; private set; }

        /// <summary>
        /// Makes the calling thread the loop of its own dispatcher: each queued operation runs in
        /// turn, the loop blocks while the queue is empty, and Run returns only after
        /// InvokeShutdown and once every operation added before it has run.
        /// </summary>
        public static void Run()
        {
            Dispatcher dispatcher = CurrentDispatcher;
            foreach (DispatcherOperation operation in dispatcher._queue.GetConsumingEnumerable())
                operation.Run();
        }

        /// <summary>
        /// Access means being on the thread that first read CurrentDispatcher for this dispatcher.
        /// </summary>
        public bool CheckAccess()
        {
            return Thread == Thread.CurrentThread;
        }

        public void VerifyAccess()
        {
            if (!CheckAccess())
                throw new InvalidOperationException("The calling thread cannot access this object because a different thread owns it.");
        }

        /// <summary>
        /// Every Invoke overload ends in InvokeCore, and the priority it takes is dropped.
        /// </summary>
        public void Invoke(Action callback)
        {
            InvokeCore(callback, null);
        }

        public void Invoke(Action callback, DispatcherPriority priority)
        {
            InvokeCore(callback, null);
        }

        public object Invoke(DispatcherPriority priority, Delegate method)
        {
            return InvokeCore(method, null);
        }

        public object Invoke(Delegate method, params object[] args)
        {
            return InvokeCore(method, args);
        }

        public object Invoke(Delegate method, DispatcherPriority priority, params object[] args)
        {
            return InvokeCore(method, args);
        }

        public DispatcherOperation BeginInvoke(DispatcherPriority priority, Delegate method)
        {
            return BeginInvoke(method, null);
        }

        /// <summary>
        /// Queues without waiting, and the caller may Wait on the returned operation. Once shutdown
        /// has started, the operation is returned without being queued, so it never runs.
        /// </summary>
        public DispatcherOperation BeginInvoke(Delegate method, params object[] args)
        {
            var operation = new DispatcherOperation(method, args);
            if (!HasShutdownStarted)
                _queue.Add(operation);
            return operation;
        }

        public DispatcherOperation BeginInvoke(Delegate method, DispatcherPriority priority, params object[] args)
        {
            return BeginInvoke(method, args);
        }

        /// <summary>
        /// Shuts down at once instead of after work of the given priority; operations already
        /// queued still run, because Run drains the queue before returning.
        /// </summary>
        public void BeginInvokeShutdown(DispatcherPriority priority)
        {
            InvokeShutdown();
        }

        /// <summary>
        /// After CompleteAdding, a cross-thread Invoke throws InvalidOperationException from the
        /// queue's Add.
        /// </summary>
        public void InvokeShutdown()
        {
            HasShutdownStarted = true;
            _queue.CompleteAdding();
        }

        /// <summary>
        /// On the dispatcher's own thread the method runs inline, since queuing it and waiting
        /// would block the very loop that has to run it. Any other thread queues the method, blocks
        /// until Run reaches it, then gets its result or has its exception rethrown.
        /// </summary>
        private object InvokeCore(Delegate method, object[] args)
        {
            var operation = new DispatcherOperation(method, args);
            if (CheckAccess())
                operation.Run();
            else
            {
                _queue.Add(operation);
                operation.Wait();
            }
            if (operation.Exception != null)
                throw operation.Exception;
            return operation.Result;
        }
    }

    public class DispatcherObject
    {
        /// <summary>
        /// An object belongs to the dispatcher of the thread that constructs it, so an Application
        /// built on a test thread can only be accessed from that thread.
        /// </summary>
        protected DispatcherObject()
        {
            Dispatcher = Dispatcher.CurrentDispatcher;
        }

        public Dispatcher Dispatcher { get; private set; }

        public bool CheckAccess()
        {
            return Dispatcher.CheckAccess();
        }

        public void VerifyAccess()
        {
            Dispatcher.VerifyAccess();
        }
    }

    /// <summary>
    /// Raises Tick on its dispatcher's thread every Interval while enabled.
    /// </summary>
    public class DispatcherTimer
    {
        private readonly Timer _timer;
        private TimeSpan _interval;

        public DispatcherTimer()
            : this(DispatcherPriority.Background, Dispatcher.CurrentDispatcher)
        {
        }

        public DispatcherTimer(DispatcherPriority priority, Dispatcher dispatcher)
        {
            Dispatcher = dispatcher;
            // The thread-pool timer only queues RaiseTick, so Tick runs on the dispatcher's
            // thread, and only while that thread is inside Run.
            _timer = new Timer(state => Dispatcher.BeginInvoke(new Action(RaiseTick)));
        }

        public event EventHandler Tick;

        public Dispatcher Dispatcher { get; private set; }

        public bool IsEnabled { get; private set; }

        public TimeSpan Interval
        {
            get { return _interval; }
            set
            {
                _interval = value;
                // Restarting is what makes the new interval apply to a running timer, and the next
                // tick then comes one full interval after the change.
                if (IsEnabled)
                    Start();
            }
        }

        public void Start()
        {
            IsEnabled = true;
            // Interval is both the due time and the period. With 500 ms, ticks come about 500,
            // 1000 and 1500 ms after Start; a zero Interval ticks once only, because a zero period
            // turns off repeating.
            _timer.Change(_interval, _interval);
        }

        public void Stop()
        {
            IsEnabled = false;
            _timer.Change(Timeout.Infinite, Timeout.Infinite);
        }

        private void RaiseTick()
        {
            EventHandler handler = Tick;
            // IsEnabled is checked again because a tick queued just before Stop can still reach
            // the dispatcher after it.
            if (IsEnabled && handler != null)
                handler(this, EventArgs.Empty);
        }
    }
}
