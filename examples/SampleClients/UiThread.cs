using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace SampleClients {
  /// <summary>
  /// The host's UI thread: a thread whose synchronization context runs, one at a time and in order,
  /// whatever is posted to it (the completions of the entity manager's async operations, the
  /// continuations of awaits). Exceptions escaping a posted callback are kept in Errors, as a
  /// host's unhandled-exception handler would.
  /// </summary>
  public sealed class UiThread : SynchronizationContext, IDisposable {
    readonly BlockingCollection<KeyValuePair<SendOrPostCallback, object>> _queue = new BlockingCollection<KeyValuePair<SendOrPostCallback, object>>();
    readonly Thread _thread;

    public UiThread() {
      Errors = new ConcurrentQueue<Exception>();
      _thread = new Thread(Run) { IsBackground = true, Name = "UI" };
      _thread.Start();
    }

    public ConcurrentQueue<Exception> Errors { get; private set; }

    public override void Post(SendOrPostCallback d, object state) {
      _queue.Add(new KeyValuePair<SendOrPostCallback, object>(d, state));
    }

    public override void Send(SendOrPostCallback d, object state) {
      Invoke(() => { d(state); return true; });
    }

    public override SynchronizationContext CreateCopy() {
      return this;
    }

    /// <summary>Runs the function on the UI thread and returns its result.</summary>
    public T Invoke<T>(Func<T> func) {
      if (Thread.CurrentThread == _thread) return func();
      var result = default(T);
      Exception error = null;
      using (var done = new ManualResetEventSlim()) {
        _queue.Add(new KeyValuePair<SendOrPostCallback, object>(_ => {
          try { result = func(); } catch (Exception e) { error = e; } finally { done.Set(); }
        }, null));
        done.Wait();
      }
      if (error != null) throw new InvalidOperationException("UI thread: " + error.Message, error);
      return result;
    }

    /// <summary>Waits until the condition, read on the UI thread, holds; false on timeout.</summary>
    public bool WaitFor(Func<bool> condition, int timeoutMilliseconds = 60000) {
      var end = DateTime.UtcNow.AddMilliseconds(timeoutMilliseconds);
      while (!Invoke(condition)) {
        if (DateTime.UtcNow > end) return false;
        Thread.Sleep(20);
      }
      return true;
    }

    public void Dispose() {
      _queue.CompleteAdding();
    }

    void Run() {
      SetSynchronizationContext(this);
      foreach (var item in _queue.GetConsumingEnumerable()) {
        try {
          item.Key(item.Value);
        } catch (Exception e) {
          Errors.Enqueue(e);
        }
      }
    }
  }
}
