namespace FensaFen.UI.WinForms {
  using System;
  using System.Windows.Forms;

  /// <summary>Class to change a control's cursor to the WaitCursor, execute code, and set it back to the original cursor when complete.</summary>
  /// <remarks>
  /// <p>This class is designed to be used with the C# using block:</p>
  /// <code>
  ///   using (new WaitCursor(pControl)) {
  ///     // Code goes here
  ///   }
  /// </code>
  /// <p>
  /// <see cref="Cursor">Cursor</see>
  /// </p>
  /// </remarks>
  public class WaitCursor : IDisposable {
    private Control mControl;
    private Cursor mSavedCursor;

    /// <summary>Constructs a new WaitCursor object from the given control.</summary>
    /// <param name="pControl">The control whose cursor will be changed.</param>
    public WaitCursor(Control pControl) {
      // When the cursor is already the wait cursor, mControl stays null, so Dispose leaves the
      // cursor alone and a nested WaitCursor does not restore it early.
      if ((pControl != null) && pControl.Cursor != Cursors.WaitCursor) {
        mControl = pControl;
        mSavedCursor = pControl.Cursor;
        // DoEvents before and after the change processes pending messages, so the new cursor can
        // show before the work blocks the thread.
        Application.DoEvents();
        pControl.Cursor = Cursors.WaitCursor;
        Application.DoEvents();
      }
    }

    /// <summary>Sets the control's cursor back to the original Cursor object.</summary>
    /// <remarks>
    /// This method is called internally by C# usings. This method resets the control's Cursor to the
    /// Cursor value that existed when the WaitCursor was first constructed.
    /// </remarks>
    public void Dispose() {
      if (mControl != null) {
        mControl.Cursor = mSavedCursor;
        // Clearing the control makes a second Dispose do nothing.
        mControl = null;
      }
      GC.SuppressFinalize(this);
    }
  }
}
