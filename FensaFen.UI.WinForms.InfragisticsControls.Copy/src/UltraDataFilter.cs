/*
 * Used as an Infragistics editor data filter for grid cells, it routes each value through the
 * column's user-specified converter. It looks up the binding descriptor for the cell's column.
 * Editor-to-display values go through Format and display-to-editor values through Parse. Values
 * for anything that is not a cell, has no descriptor or has no user converter pass through
 * unchanged.
 */
using System;
using Infragistics.Win;
using Infragistics.Win.UltraWinGrid;
using FensaFen.UI;
using FensaFen.Util;
using Validator = FensaFen.UI.Validator;

namespace FensaFen.UI.WinForms.InfragisticsControls
{
  public class UltraDataFilter : IEditorDataFilter {

    public UltraDataFilter(UltraGridBindingManager pBindingManager) {
      mBindingManager = pBindingManager;
    }//ctor
    #region Convert

    /// <summary>
    /// The checks run in order: cell context, binding descriptor, user converter, then direction
    /// and capability. The first failure returns the incoming value unchanged. For example, a
    /// display-to-editor call whose converter cannot parse returns the value as given.
    /// </summary>
    public virtual object Convert(EditorDataFilterConvertArgs pConvertArgs) {
      UltraGridCell gridCell;
      try {
        gridCell = pConvertArgs.Context as UltraGridCell;
      } catch {
        return pConvertArgs.Value;
      }
      if (gridCell == null) return pConvertArgs.Value;
      
      UltraGridBindingDescriptor descriptor = mBindingManager.GetBindingDescriptor(gridCell.Column);
      if (descriptor == null) return pConvertArgs.Value;
      IDataConverter converter = descriptor.ViewDescriptor.UserSpecifiedConverter;
      if (converter == null) return pConvertArgs.Value;

      // When the args give no destination type, the converter's own DataType is used.
      System.Type destType = (pConvertArgs.DestinationType == null) ? converter.DataType : pConvertArgs.DestinationType;
      if (pConvertArgs.Direction == ConversionDirection.EditorToDisplay && converter.CanFormat) {
        try {
          // Handled is set before the call, so the conversion counts as handled even when it
          // throws. In that case IsValid becomes false and null is returned.
          pConvertArgs.Handled = true;
          return converter.Format(destType, pConvertArgs.Value);
        } catch {
          pConvertArgs.IsValid = false;
          return null;
        }
      } else if (pConvertArgs.Direction == ConversionDirection.DisplayToEditor && converter.CanParse) {
        try {
          pConvertArgs.Handled = true;
          return converter.Parse(destType, pConvertArgs.Value);
        } catch {
          pConvertArgs.IsValid = false;
          return null;
        }
      } else
        return pConvertArgs.Value;

    }//Convert


    #endregion
    #region Data

    UltraGridBindingManager mBindingManager;
}

#endregion
}
