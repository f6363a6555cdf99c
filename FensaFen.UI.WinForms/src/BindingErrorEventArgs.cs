using System;
using System.Windows.Forms;

namespace FensaFen.UI.WinForms {
  ///<summary>
  /// NOT Documented
  ///</summary>
  /// <example>
  /// In the following example, we've implemented a method that highlights the text box when a validation error occurs. In this case, all of the controls that display information about the same field are constructed as an array and then tested for empty string. If any control is not showing "ok", that control is highlighted.
  /// <code>
  /// void Binder_BindingComplete(object sender, BindingErrorEventArgs e) {
  ///   Control ctrl = e.Binding.Control as Control;
  ///   if (ctrl == null) return;
  ///   Form parent = sender as Form;
  ///   TextBoxV_Type.BackColor = Color.White;
  ///   TextBoxV_MthFull.BackColor = Color.White;
  ///   TextBoxV_Medium.BackColor = Color.White;
  ///   if (e.BindingCompleteContext == BindingCompleteContext.ControlUpdate) {
  ///     Control[] ctrls = Controls.Find(ctrl.Name, true);
  ///     foreach (Control ctrlI in ctrls) {
  ///       if (ctrlI.Text != "") {
  ///         ctrlI.BackColor = Color.Green;
  ///       }
  ///     }
  ///   }
  /// }
  /// </code>
  /// </example>  
  [Serializable]
  public class BindingErrorEventArgs : BindingCompleteEventArgs {

    #region Instance Fields
    private bool mCancelEdit;
    private bool mHandled;
    #endregion

    #region Properties


    /// <summary>
    /// When true, will automatically cancel the edit on the control to preserve previous good value.
    /// </summary>
    /// <remarks>
    /// Automatically set to true if the binding descriptor is marked as CancelEditOnError.
    /// </remarks>
    public bool CancelEdit {
      get { return mCancelEdit; }
      set { mCancelEdit = value; }
    }

    ///<summary>
    /// If Handled is true, you can handle the error and return true.
    ///</summary>
    ///<remarks>
    ///Only applicable to DataGridView.  For TextBox, for exmaple, you need to handle the event directly.
    ///</remarks>  
    public bool Handled {
      get { return mHandled; }
      set { mHandled = value; }
    }
    #endregion

    #region CTor
    ///<summary>
    /// NOT Documented
    ///</summary>
    public BindingErrorEventArgs(BindingCompleteEventArgs pArgs) : 
      base(pArgs.Binding, pArgs.BindingCompleteState, pArgs.BindingCompleteContext, pArgs.ErrorText, pArgs.Exception, pArgs.Cancel) {
        // All other state is copied from the wrapped framework arguments. Handled always starts
        // false.
        mHandled = false;
        // CancelEdit is seeded from CancelEditOnError only for a FensaFenBinding. Any other binding
        // leaves it false.
        FensaFenBinding binding = this.Binding as FensaFenBinding;
        if (binding == null) return;
        mCancelEdit = binding.CancelEditOnError;
      }
    #endregion
  }

}
