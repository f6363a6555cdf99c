/*
 * Binds date values to a DateEdit control, using the standard date-picker fitness unchanged and
 * relying on the base class for control setup.
 */
#region Using directives

using System;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Repository;
using FensaFen.UI;

#endregion

namespace FensaFen.UI.WinForms.DevExpressControls {
  /// <summary>
  /// Binds a DevExpress <see href="DevExpress.XtraEditors.Repository.RepositoryItemDateEdit"/> to a DevExpress 
  /// <see href="DevExpress.XtraEditors.DateEdit"/>
  /// </summary>
  public class DateEditDataBinder : DevExpressDataBinder {
    public override Type ControlType {
      get { return typeof(DevExpress.XtraEditors.DateEdit); }
    }
    protected override double GetBaseFitness(IDataConverter pConverter) {
      return base.GetStandardDatePickerFitness(pConverter);
    }
    public override void InitializeControl(Control pControl, ViewDescriptor pDescriptor) {
      base.InitializeControl(pControl, pDescriptor);
      
      // The cast throws InvalidCastException if the control passed in is not a DateEdit.
      DateEdit edit = (DateEdit)pControl;
      RepositoryItemDateEdit properties = edit.Properties;
    }
  }
}
