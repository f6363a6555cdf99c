using System;
using System.ComponentModel;
using System.Windows.Forms;
using FensaFen.UI;

using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid.Columns;

namespace FensaFen.UI.WinForms.DevExpressControls {
  /// <summary>
  /// Adapts the XtraGrid events to call the built in FensaFen.UI.DataConverter classes methods,
  /// delegating the functionality of the events to them.  Used for FensaFen supplied DataConverters.
  /// </summary>
  /// <remarks>
  /// This adapter is useful because most (though not all) of the built in FensaFen.UI.DataConverters
  /// use .NET Framework Converters to perform the overloaded "Format(DataType, EditValue)" and "Parse(Type, Value)"
  /// methods.
  /// </remarks>
  internal class GridConverterEventAdapter {

    private GridColumn mColumn;
    private IDataConverter mConverter;

    /// <summary>
    /// Constructor, allows input of the column and DataConverter.
    /// </summary>
    /// <param name="pColumn">GridColumn in XtraGrid.</param>
    /// <param name="pConverter">DataConverter.</param>
    public GridConverterEventAdapter(GridColumn pColumn, IDataConverter pConverter) {
      mColumn = pColumn;
      mConverter = pConverter;
    }

    /// <summary>
    /// Specific handler to format cell edit value to display.
    /// </summary>
    /// <param name="pSender">Control firing the event.</param>
    /// <param name="pArgs">Event arguments.</param>
    public virtual void FormatHandler(object pSender, ConvertEditValueEventArgs pArgs) {
      try {
        // Formatting targets typeof(object), leaving the converter to choose the display form.
        pArgs.Value = mConverter.Format(typeof(object), pArgs.Value);
        pArgs.Handled = true;
      }
      catch {
      }
    }

    /// <summary>
    /// Specific handler to parse cell events from display to a native value.
    /// </summary>
    /// <param name="pSender">Control firing the event.</param>
    /// <param name="pArgs">Event arguments.</param>
    public virtual void ParseHandler(object pSender, ConvertEditValueEventArgs pArgs) {
      try {
        // Parsing targets the converter's DataType so the cell stores the native type, not display
        // text.
        pArgs.Value = mConverter.Parse(mConverter.DataType, pArgs.Value);
        pArgs.Handled = true;
      }
      catch {
      }
    }

    /// <summary>
    /// Handler for validating cell values.
    /// </summary>
    /// <param name="pSender">Control firing the event.</param>
    /// <param name="pArgs">Event arguments.</param>
    public virtual void ValidatingHandler(object pSender, CancelEventArgs pArgs) {

      BaseEdit edit = (BaseEdit)pSender;
      try {
        // Converters that cannot parse are never validated, so any input passes.
        if (mConverter != null && mConverter.CanParse) {
          mConverter.Parse(mConverter.DataType, edit.EditValue);
        }
      }
      catch (Exception) {
        pArgs.Cancel = true;
      }
    }

  }

}
