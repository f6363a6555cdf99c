using System;
using System.Linq;
using Xunit;

namespace FensaFen.EntityModel.Tests {
  public class AsyncTaskChainTests {

    [Fact]
    public void SerialChainRunsSyncThenAsyncStepsAndPassesTheLastResultOrTheErrorOn() {
      // The async step's callback is stored so the test decides when the step completes.
      Action callBackLater = null;
      AsyncSerialTaskCompletedArgs<AsyncEventArgs> done = null;
      AsyncSerialTask.Create<int>()
        .AddFunc(i => i + 1)
        .AddAsyncAction<AsyncEventArgs>((i, callback) => callBackLater = () => callback(new AsyncEventArgs(i * 10)))
        .Execute(1, args => done = args);
      // The chain is not done until the async step calls back.
      Assert.Null(done);
      callBackLater();
      Assert.Equal(20, done.Result.UserState);
      // ExecutionInput is the chain's original input, 1, not the value between steps.
      Assert.Equal(1, done.ExecutionInput);

      AsyncSerialTaskExceptionArgs failed = null;
      AsyncSerialTask.Create()
        .AddAction(o => { throw new InvalidOperationException("step failed"); })
        .AddExceptionHandler(e => { failed = e; e.Handled = true; })
        .Execute();
      Assert.Equal("step failed", failed.Exception.Message);
    }

    [Fact]
    public void ParallelTaskCompletesOnceAfterBothAsyncSteps() {
      Action<AsyncEventArgs> first = null, second = null;
      var completions = 0;
      AsyncParallelTaskCompletedArgs done = null;
      AsyncParallelTask.Create()
        .AddAsyncAction<AsyncEventArgs>("first", (o, callback) => first = callback, null)
        .AddAsyncAction<AsyncEventArgs>("second", (o, callback) => second = callback, null)
        .Execute(args => { completions++; done = args; });
      // The second step finishes first, and the task still waits for the first.
      second(new AsyncEventArgs("two"));
      Assert.Null(done);
      first(new AsyncEventArgs("one"));
      // The completion handler runs exactly once, after the last step finishes.
      Assert.Equal(1, completions);
      Assert.True(done.Completed && done.Ok);
      // Each result is keyed by the name the step was added under.
      Assert.Equal("one", done.CompletionMap["first"].UserState);
    }

    [Fact]
    public void ParallelTaskCompletesWhenAnActionThrowsAsItStarts() {
      Action<AsyncEventArgs> second = null;
      AsyncParallelTaskCompletedArgs done = null;
      AsyncParallelTask.Create()
        .AddAsyncAction<AsyncEventArgs>("first", (o, callback) => { throw new InvalidOperationException("start failed"); }, null)
        .AddAsyncAction<AsyncEventArgs>("second", (o, callback) => second = callback, null)
        .AddExceptionHandler(e => { })
        .Execute(args => done = args);
      second(new AsyncEventArgs("two"));
      // The task still completes once the remaining step calls back, with the thrown error
      // recorded.
      Assert.True(done.Completed);
      Assert.Equal("start failed", done.Errors.Single().Exception.Message);
    }
  }
}
