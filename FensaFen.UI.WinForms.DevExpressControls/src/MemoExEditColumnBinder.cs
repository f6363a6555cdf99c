#region Using directives

using System;
using DevExpress.XtraEditors.Repository;
using FensaFen.UI;

#endregion

namespace FensaFen.UI.WinForms.DevExpressControls
{
  /// <summary>
  /// Memo binder with a popup editor; it scores by editability and text length.
  /// </summary>
  public class MemoExEditColumnBinder : MemoEditColumnBinder {

    public override Type ControlType {
      get { return typeof(DevExpress.XtraEditors.MemoExEdit); }
    }
    protected override double GetBaseFitness(IDataConverter pConverter) {
      // Low fitness for non-editable strings makes plain memo edit better chosen
      if(!pConverter.IsEditable) return UIFitness.Minimum;
      var converter = pConverter as TextConverter;
      // Multi-line fitness depends upon max length
      if(converter != null) {
        // Example: MaxLength 100 scores 30, MaxLength 101 scores 60.
        if(converter.MaxLength <= 100) return UIFitness.Low;
        return UIFitness.ModeratelyHigh;
      }
      // Maximum length is not defined for string - it is a multi-line string
      if(pConverter.DataType == typeof(string)) return UIFitness.Moderate;
      return UIFitness.Minimum;
    }
    public override RepositoryItem GetColumnEdit() {
      return new RepositoryItemMemoExEdit();
    }
  }
}
