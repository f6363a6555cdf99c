using System;
using System.ComponentModel;

namespace FensaFen.DevTools.Orm {
  /// <summary>
  /// Assists in organizing the barber pole and checking for background worker cancellations.
  /// </summary>
  /// <remarks>
  /// The <see cref="System.ComponentModel.BackgroundWorker"/> class allows all long running
  /// operations regardless of size, purpose, code and flow to be identical in wiring, on the
  /// surface and cancellation is a guaranteed.  However, that simplicity is achieved by delegating
  /// the progress reporting and cancellation to user code, making them decidedly less simple once
  /// one goes beyond the overly simplistic examples. Background Helper is designed to simplify
  /// both the progress and cancellation aspects of the BackgroundWorker.
  /// <para/>
  /// Most progress bar controls are either marquees (aka barber pole) or measured against 100. In
  /// the latter solution, things like interim updates where earlier stages are completed, processes
  /// happening over a range of progress bar values simultaneously, and multiple stages of a single
  /// process requiring code separation can easily be solved by simply doing the math wrong.
  /// Background helper places all the math in the background helper itself.  User code just has to
  /// pass the max possible value of the progress bar and how many steps that range covers and the
  /// Background Helper will divide progress reports between the calls in the range.
  /// <para/>
  /// Additionally, it is easy with the BackgroundHelper, which is initialized in BackgroundWorker's
  /// doWork event, to easily check if the BackgroundWorker has been asked to cancel and then respond.
  /// Since responding to background worker cancellations is a callback event, consolidating this check
  /// in BackgroundHelper prevents having to track how the process got this deep after the cancel and
  /// allows intervening processes to share a common way of setting cancel only once.
  /// </remarks>
  public class BackgroundHelper {
    /// <summary>
    /// Creates a new <see cref="BackgroundHelper"/> instance.
    /// </summary>
    /// <param name="pWorker">The current worker passed to the doWork event handler</param>
    /// <param name="pDoWorkArgs">The current doWork event args passed to the doWork event handler</param>
    public BackgroundHelper(BackgroundWorker pWorker, DoWorkEventArgs pDoWorkArgs) {
      mWorker = pWorker;
      mDoWorkArgs = pDoWorkArgs;
    }

    /// <summary>
    /// Updates progress using a specified progress value and process name and checks to see if
    /// a cancel was requested, causing the cancel property of the DoWork event to be set to
    /// true and false to be returned if so.
    /// </summary>
    /// <param name="pProgress">The current progress as a number between 0 and 100</param>
    /// <param name="pProgressText">The process name</param>
    /// <returns>False if pending canceled; true otherwise</returns>
    public bool ReportAndCheckProgress(int pProgress, string pProgressText) {
      // Sets the progress without calling Recalc, so the increment computed earlier is kept for
      // the next string-only call.
      mCurrentProgress = pProgress;
      // BackgroundWorker.ReportProgress throws InvalidOperationException unless
      // WorkerReportsProgress is true.
      mWorker.ReportProgress(pProgress, pProgressText);
      // Checked after reporting, so the last progress update still goes out when cancelling.
      if (mWorker.CancellationPending) {
        mDoWorkArgs.Cancel = true;
        return false;
      }
      return true;
    }

    /// <summary>
    /// Updates the progress using the next scaled progress value and process name derived from
    /// the progress properties of BackgroundHelper: CurrentProgress, CurrentProcessMaxPercent,
    /// CurrentProcessCount and the BackgroundWorker object used to initialize BackgroundHelper.
    ///  In addition to updating progress, it checks to see if a cancel was requested, causing the
    /// cancel property of the DoWork event to be set to true and false to be returned if so.
    /// </summary>
    /// <param name="pProgressText">The process name</param>
    /// <returns>False if pending canceled; true otherwise</returns>
    /// <remarks>This method is how progress is managed with the BackgroundHelper. You specify the
    /// the min value of the progress bar to use (CurrentProgress), the max value using percent of
    /// available (CurrentProcessMaxPercent) and the number of times this process will be reported
    /// across the range (CurrentProcessCount). With that information, BackgroundHelper will
    /// calculate a proportional report each time this method is called.</remarks>
    public bool ReportAndCheckProgress(string pProgressText) {
      // With nothing configured yet, it reports 0 without advancing.
      if (mCurrentProgress == 0 && mCurrentProcessIncrement == 0) {
        mWorker.ReportProgress(0, pProgressText);
      }
      else {
        // Progress accumulates as a double so fractional steps do not drift. With current 20, max
        // 60 and count 4, the increment is 10, giving reports of 30, 40, 50 and 60.
        mCurrentProgress = mCurrentProgress + mCurrentProcessIncrement;
        // Capped at 100. Convert.ToInt32 rounds to the nearest value, with halves going to even.
        // With an increment of 100/3, the reports are 33, 67 and 100.
        int lProgress = Math.Min(100, Convert.ToInt32(mCurrentProgress));
        mWorker.ReportProgress(lProgress, pProgressText);
      }
      if (mWorker.CancellationPending) {
        mDoWorkArgs.Cancel = true;
        return false;
      }
      return true;
    }

    /// <summary>
    /// Gets the <see cref="DoWorkEventArgs"/> this <see cref="BackgroundHelper"/> was
    /// initialized with.
    /// </summary>
    public DoWorkEventArgs DoWorkArgs {
      get { return mDoWorkArgs; }
    }

    /// <summary>
    /// Gets the <see cref="BackgroundWorker"/> this <see cref="BackgroundHelper"/> was
    /// initialized with.
    /// </summary>
    public BackgroundWorker Worker {
      get { return mWorker; }
    }

    /// <summary>
    /// The current progress.
    /// </summary>
    /// <remarks>Setting this value will trigger the recalculation of <see cref="CurrentProcessIncrement"/>
    /// using <see cref="CurrentProgress"/>, <see cref="CurrentProcessMaxPercent"/> and
    /// <see cref="CurrentProcessCount"/>.</remarks>
    public double CurrentProgress {
      get { return mCurrentProgress; }
      set {
        mCurrentProgress = value;
        Recalc();
      }
    }

    /// <summary>
    /// The current process's maximum progress percent.
    /// </summary>
    /// <remarks>Setting this value will trigger the recalculation of <see cref="CurrentProcessIncrement"/>
    /// using <see cref="CurrentProgress"/>,  <see cref="CurrentProcessMaxPercent"/> and
    /// <see cref="CurrentProcessCount"/>. Setting this property to a value greater than 100 will force it to 100.</remarks>
    public double CurrentProcessMaxPercent {
      get { return mCurrentProcessMaxPercent; }
      set {
        // Clamped to at most 100. There is no lower bound.
        mCurrentProcessMaxPercent = Math.Min(100, value);
        Recalc();
      }
    }

    /// <summary>
    /// The number of times in the current process
    /// that <see cref="ReportAndCheckProgress(string)"/> will be called.
    /// </summary>
    /// <remarks>Setting this value will trigger the recalculation of <see cref="CurrentProcessIncrement"/>
    /// using <see cref="CurrentProgress"/>,  <see cref="CurrentProcessMaxPercent"/> and
    /// <see cref="CurrentProcessCount"/> if they are greater than zero.  Setting this property to a value
    /// less than zero forces it to zero.</remarks>
    public int CurrentProcessCount {
      get { return mCurrentProcessCount; }
      set {
        mCurrentProcessCount = Math.Max(0, value);
        Recalc();
      }
    }

    /// <summary>
    /// Sets both <see cref="CurrentProcessMaxPercent"/> and <see cref="CurrentProcessCount"/>
    /// to their values, recalculates <see cref="CurrentProcessIncrement"/>.
    /// </summary>
    /// <param name="pMaxPercent">The value to set <see cref="CurrentProcessMaxPercent"/></param>
    /// <param name="pCount">The value to set <see cref="CurrentProcessCount"/></param>
    public void SetCurrentProcessInfo(double pMaxPercent, int pCount) {
      // Unlike the property setters, these values are assigned without clamping.
      mCurrentProcessCount = pCount;
      mCurrentProcessMaxPercent = pMaxPercent;
      Recalc();
    }

    private double mCurrentProgress;
    private double mCurrentProcessMaxPercent;
    private int mCurrentProcessCount;
    private double mCurrentProcessIncrement;
    private BackgroundWorker mWorker;
    private DoWorkEventArgs mDoWorkArgs;

    // recalculate the process increment if the process max - progress and process count are greater than zero
    private void Recalc() {
      // If the max is not above the current progress, or the count is zero, the increment is 0.
      // Later string-only reports then repeat the current value.
      if (mCurrentProcessMaxPercent <= mCurrentProgress || mCurrentProcessCount == 0) {
        mCurrentProcessIncrement = 0;
        return;
      }
      // Spreads the remaining range evenly across the count. For example, current 0, max 50 and
      // count 5 give 10 per call.
      mCurrentProcessIncrement = (mCurrentProcessMaxPercent - mCurrentProgress)/(mCurrentProcessCount);
    }
  }
}
