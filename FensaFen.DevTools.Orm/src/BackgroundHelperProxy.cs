/*
 * Forwards progress properties and reporting to a BackgroundHelper. When it is constructed with
 * null, every member does nothing: getters return zero, setters are ignored and
 * ReportAndCheckProgress returns true.
 */
namespace FensaFen.DevTools.Orm{
  public class BackgroundHelperProxy {

    public BackgroundHelperProxy(BackgroundHelper pBackgroundHelper) {
      mBackgroundHelper = pBackgroundHelper;
    }

    public double CurrentProcessMaxPercent {
      get {
        if(mBackgroundHelper == null) return 0d;
        return mBackgroundHelper.CurrentProcessMaxPercent;
      }
      set {
        if(mBackgroundHelper == null) return;
        mBackgroundHelper.CurrentProcessMaxPercent = value;
      }
    }

    public int CurrentProcessCount {
      get {
        if(mBackgroundHelper == null) return 0;
        return mBackgroundHelper.CurrentProcessCount;
      }
      set {
        if(mBackgroundHelper == null) return;
        mBackgroundHelper.CurrentProcessCount = value;
      }
    }

    public bool ReportAndCheckProgress(string pProgressText) {
      // Without a helper there is nothing to report to, so the call always answers true.
      if(mBackgroundHelper == null) return true;
      return mBackgroundHelper.ReportAndCheckProgress(pProgressText);
    }

    public double CurrentProgress {
      get {
        if(mBackgroundHelper == null) return 0d;
        return mBackgroundHelper.CurrentProgress;
      }
      set {
        if(mBackgroundHelper == null) return;
        mBackgroundHelper.CurrentProgress = value;
      }
    }

    private BackgroundHelper mBackgroundHelper;
  }
}
