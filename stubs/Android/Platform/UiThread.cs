// Stands in for Android's main looper (Looper/Handler) that the Xamarin.Forms Android platform runs on:
// one UI thread with a message queue, delayed messages and a SynchronizationContext, so awaits resume there.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace Xamarin.Forms.Platform.Android
{
    internal static class UiThread
    {
        static readonly object gate = new object();
        static readonly Queue<Action> queue = new Queue<Action>();
        static readonly List<(long Due, long Seq, Action Act)> delayed = new List<(long, long, Action)>();
        static readonly Stopwatch clock = Stopwatch.StartNew();
        static Thread thread;
        static bool busy;
        static long seq;
        static int running;

        /// <summary>Runs after each message (the page host settles Appearing/Disappearing there).</summary>
        internal static Action AfterEachMessage;
        internal static event Action<Exception> Unhandled;

        internal static bool IsCurrent => Thread.CurrentThread == thread;

        /// <summary>The async void methods (event handlers, commands) started on the UI thread that have not ended yet.</summary>
        internal static int Running { get { lock (gate) return running; } }
        static long Now => clock.ElapsedMilliseconds;

        internal static void EnsureStarted()
        {
            lock (gate)
            {
                if (thread != null) return;
                thread = new Thread(Loop) { Name = "main", IsBackground = true };
                thread.Start();
            }
        }

        internal static void Post(Action action)
        {
            EnsureStarted();
            lock (gate) { queue.Enqueue(action); Monitor.PulseAll(gate); }
        }

        internal static void PostDelayed(TimeSpan delay, Action action)
        {
            EnsureStarted();
            lock (gate) { delayed.Add((Now + (long)Math.Max(0, delay.TotalMilliseconds), ++seq, action)); Monitor.PulseAll(gate); }
        }

        static int NextDelayed()
        {
            int best = -1;
            for (int i = 0; i < delayed.Count; i++)
                if (best < 0 || delayed[i].Due < delayed[best].Due || (delayed[i].Due == delayed[best].Due && delayed[i].Seq < delayed[best].Seq))
                    best = i;
            return best;
        }

        static void Loop()
        {
            SynchronizationContext.SetSynchronizationContext(new UiSynchronizationContext());
            while (true)
            {
                Action next;
                lock (gate)
                {
                    while (true)
                    {
                        if (queue.Count > 0) { next = queue.Dequeue(); break; }
                        int i = NextDelayed();
                        if (i >= 0 && delayed[i].Due <= Now) { next = delayed[i].Act; delayed.RemoveAt(i); break; }
                        busy = false;
                        Monitor.PulseAll(gate);
                        Monitor.Wait(gate, i < 0 ? Timeout.Infinite : (int)Math.Max(1, delayed[i].Due - Now));
                    }
                    busy = true;
                }
                Run(next);
                Run(AfterEachMessage);
            }
        }

        static void Run(Action action)
        {
            if (action == null) return;
            try { action(); }
            catch (Exception ex)
            {
                Console.Error.WriteLine("UI thread: unhandled exception: " + ex);
                Unhandled?.Invoke(ex);
            }
        }

        /// <summary>
        /// Waits until the queue is empty, no message runs, no delayed message is due within the next half second
        /// (or before the deadline, if sooner), and this has held for 30 ms. False if <paramref name="max"/> passed first.
        /// </summary>
        internal static bool WaitForIdle(TimeSpan max)
        {
            if (IsCurrent) throw new InvalidOperationException("WaitForIdle cannot run on the UI thread");
            EnsureStarted();
            long deadline = Now + (long)max.TotalMilliseconds, quietSince = -1;
            lock (gate)
            {
                while (true)
                {
                    long now = Now;
                    int i = NextDelayed();
                    bool idle = queue.Count == 0 && !busy && (i < 0 || delayed[i].Due > Math.Min(deadline, now + 500));
                    if (!idle) quietSince = -1;
                    else if (quietSince < 0) quietSince = now;
                    else if (now - quietSince >= 30) return true;
                    if (now >= deadline) return false;
                    Monitor.Wait(gate, (int)Math.Max(1, Math.Min(10, deadline - now)));
                }
            }
        }

        sealed class UiSynchronizationContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state) => UiThread.Post(() => d(state));

            public override void Send(SendOrPostCallback d, object state)
            {
                if (IsCurrent) { d(state); return; }
                using var done = new ManualResetEventSlim();
                Exception error = null;
                UiThread.Post(() => { try { d(state); } catch (Exception ex) { error = ex; } finally { done.Set(); } });
                done.Wait();
                if (error != null) throw error;
            }

            public override SynchronizationContext CreateCopy() => this;

            // An async void method tells its context when it starts and ends.
            public override void OperationStarted() { lock (gate) running++; }
            public override void OperationCompleted() { lock (gate) running--; }
        }
    }
}
