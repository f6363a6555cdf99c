using System;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid.Columns;
using FensaFen.UI;

namespace FensaFen.UI.WinForms.DevExpressControls {
  /// <summary>
  /// Provides XtraGridBindingManager support for the ImageEdit DevExpress control.
  /// </summary>
  public class ImageEditColumnBinder : XtraGridColumnBinder {
    /// <summary>
    /// Returns the given type of the control being data bound.
    /// </summary>
    /// <value>The type of the Image Control</value>
    public override Type ControlType {
      get {
        return typeof(ImageEdit);
      }
    }

    /// <summary>
    /// General fitness of what kind of controls should be used for a specified data type or Converter.
    /// </summary>
    /// <param name="pConverter">The data converter.</param>
    protected override double GetBaseFitness(IDataConverter pConverter) {
      // Only images and raw byte arrays qualify, scoring 80; any other type gets 0.
      if (pConverter.DataType != typeof(System.Drawing.Image) &&
        pConverter.DataType != typeof(byte[])) {
        return UIFitness.None;
      }
      return UIFitness.High;
    }

    /// <summary>
    /// Derived classes must override this method to create the column edit
    /// for the XtraGrid column. 
    /// </summary>
    /// <returns>The column edit</returns>
    public override RepositoryItem GetColumnEdit() {
      return new RepositoryItemImageEdit();
    }

    /// <summary>
    /// Sets the column properties.
    /// </summary>
    /// <param name="pColumn">The GridColumn.</param>
    /// <param name="pDescriptor">The pDescriptor.</param>
    public override void SetColumnProperties(DevExpress.XtraGrid.Columns.GridColumn pColumn, ViewDescriptor pDescriptor) {
      base.SetColumnProperties(pColumn, pDescriptor);

      // Images have no meaningful sort order, so sorting is disabled.
      pColumn.OptionsColumn.AllowSort = DefaultBoolean.False;
    }

  }
}
