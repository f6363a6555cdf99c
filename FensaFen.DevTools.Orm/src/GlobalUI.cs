/*
 * Holds one application-wide Form reference in a static field, null until code assigns MainForm.
 */
using System.Windows.Forms;

namespace FensaFen.DevTools.Orm
{
  internal static class GlobalUI
  {
    #region Static Properties and Fields

    private static Form msMainForm;

    public static Form MainForm
    {
      get { return msMainForm; }
      set { msMainForm = value; }
    }

    #endregion
  }
}
