using System;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid.Columns;
using FensaFen.UI;

namespace FensaFen.UI.WinForms.DevExpressControls {
  /// <summary>
  /// Provides XtraGridBindingManager support for the MemoEdit DevExpress control.
  /// </summary>
  public class MemoEditColumnBinder : XtraGridColumnBinder {
    /// <summary>
    /// Returns the given type of the control being data bound.
    /// </summary>
    /// <value>The type of the memo control.</value>
    public override Type ControlType {
      get {
        return typeof(MemoEdit);
      }
    }


    /// <summary>
    /// General fitness of what kind of controls should be used for a specified data type or Converter.
    /// </summary>
    /// <param name="pConverter">The data converter.</param>
    protected override double GetBaseFitness(IDataConverter pConverter) {
      if (pConverter.IsEditable) {
        TextConverter textConverter = pConverter as TextConverter;
        if (textConverter != null) {
          // Opposite of MemoExEdit: short text (100 chars or fewer) scores 60, longer 30, so short
          // text favours this editor over the popup memo.
          if (textConverter.MaxLength > 100) {
            return UIFitness.Low;
          } else {
            return UIFitness.ModeratelyHigh;
          }
        } else if (pConverter.DataType == typeof(string)) {
          return UIFitness.Moderate;
        }
      } else {
        return UIFitness.Minimum;
      }
      return UIFitness.Minimum;
    }

    /// <summary>
    /// Derived classes must override this method to create the column edit
    /// for the XtraGrid column. 
    /// </summary>
    /// <returns>The column edit</returns>
    public override RepositoryItem GetColumnEdit() {
      return new RepositoryItemMemoEdit();
    }

    /// <summary>
    /// Sets the column properties.
    /// </summary>
    /// <param name="pColumn">The GridColumn.</param>
    /// <param name="pDescriptor">The pDescriptor.</param>
    public override void SetColumnProperties(GridColumn pColumn, ViewDescriptor pDescriptor) {
      base.SetColumnProperties(pColumn, pDescriptor);

      // Fixed 150-pixel width keeps multiline text from stretching the column on best fit.
      pColumn.OptionsColumn.FixedWidth = true;
      pColumn.Width = 150;
    }

  }
}
