/*
 * Binds a DevExpress MemoEdit, reusing TextEditDataBinder's setup, including MaxLength, and
 * changing only how fitness is scored.
 */
using System;
using DevExpress.XtraEditors;
using FensaFen.UI;

namespace FensaFen.UI.WinForms.DevExpressControls {
  /// <summary>
  /// 
  /// </summary>
  public class MemoEditDataBinder : TextEditDataBinder {
    /// <summary>
    /// </summary>
    public override Type ControlType {
      get { return typeof(MemoEdit); }
    }

    /// <summary>
    /// 
    /// </summary>
    /// <param name="pConverter"></param>
    /// <returns></returns>
    protected override double GetBaseFitness(IDataConverter pConverter) {
      if (!pConverter.IsEditable) return UIFitness.Minimum;
      var text = pConverter as TextConverter;
      if (text != null) {
        // For example, a TextConverter with MaxLength 500 scores Low and one with MaxLength 50
        // scores ModeratelyHigh; a string converter that is not a TextConverter falls through to
        // Moderate.
        if (text.MaxLength > 100)
          return UIFitness.Low;
        return UIFitness.ModeratelyHigh;
      }
      if (pConverter.DataType == typeof(string)) {
        return UIFitness.Moderate;
      }
      return UIFitness.Minimum;
    }
  }
}
