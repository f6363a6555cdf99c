using System;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid.Columns;
using FensaFen.UI;

namespace FensaFen.UI.WinForms.DevExpressControls {
  /// <summary>
  /// Provides XtraGridBindingManager support for the MemoExEdit DevExpress control.
  /// </summary>
  public class MemoExEditDataBinder : TextEditDataBinder {
    /// <summary>
    /// Returns the given type of the control being data bound.
    /// </summary>
    /// <value>The type of the MemoExEdit.</value>
    public override Type ControlType {
      get {
        return typeof(MemoExEdit);
      }
    }

    /// <summary>
    /// General fitness of what kind of controls should be used for a specified data type or Converter.
    /// </summary>
    /// <param name="pConverter">The data converter.</param>
    protected override double GetBaseFitness(IDataConverter pConverter) {
      // Long editable text favours the popup memo: up to 100 chars scores 30, longer 60.
      if (pConverter.IsEditable) {
        TextConverter textConverter = pConverter as TextConverter;
        if (textConverter != null) {
          if (textConverter.MaxLength <= 100) {
            return UIFitness.Low;
          } else {
            return UIFitness.ModeratelyHigh;
          }
        } else if (pConverter.DataType == typeof(string)) {
          // Plain editable strings without a text converter score 50; read-only values score 10.
          return UIFitness.Moderate;
        }
      } else {
        return UIFitness.Minimum;
      }
      return UIFitness.Minimum;
    }

    /// <summary>
    /// Overide to provide specific control initiaization for each data type.
    /// </summary>
    /// <param name="pControl">The pControl.</param>
    /// <param name="pDescriptor">The pDescriptor.</param>
    public override void InitializeControl(Control pControl, ViewDescriptor pDescriptor) {
      base.InitializeControl(pControl, pDescriptor);

      MemoExEdit memoExEdit = (MemoExEdit) pControl;
      // Word wrap keeps long text readable in the popup editor.
      memoExEdit.Properties.WordWrap = true;
    }

  }

}
