/*
 * Converts grid cell values between editor and display form by passing them through the
 * user-specified converter of the cell's column. Each call looks up the column's binding
 * descriptor in the binding manager given to the constructor. When there is no grid cell, no
 * descriptor or no user converter, the value passes through unchanged. A conversion that throws
 * marks the arguments invalid and returns null instead of rethrowing.
 */
namespace FensaFen.UI.WinForms.InfragisticsControls {
using System;
using System.Windows.Forms;

using Infragistics.Win;
using Infragistics.Win.UltraWinGrid;

using FensaFen.UI;

  public class UltraDataFilter : IEditorDataFilter {
    private UltraGridBindingManager mBindingManager;

    public UltraDataFilter(UltraGridBindingManager pBindingManager) {
      mBindingManager = pBindingManager;
    }

    public virtual Object Convert(EditorDataFilterConvertArgs pConvertArgs) {

      UltraGridCell cell;
      try {
        // A Context that is not an UltraGridCell gives null here, and that value passes through
        // unchanged below.
        cell = pConvertArgs.Context as UltraGridCell;
      }
      catch {
        return pConvertArgs.Value;
      }
      if (cell == null) {
        return pConvertArgs.Value;
      }

      ViewDescriptor view;
      UltraGridBindingDescriptor descriptor = mBindingManager.GetBindingDescriptor(cell.Column);
      if (descriptor == null) {
        return pConvertArgs.Value;
      }
      else {
        view = descriptor.ViewDescriptor;
      }

      IDataConverter cs = view.UserSpecifiedConverter;
      if (cs == null) {
        return pConvertArgs.Value;
      }

      Type destType;
      // With no DestinationType, the converter's own DataType is used; an Int32 converter, for
      // example, is asked for typeof(Int32).
      destType =
        (pConvertArgs.DestinationType == null) ?
         cs.DataType :
         pConvertArgs.DestinationType;

      if ((pConvertArgs.Direction == ConversionDirection.EditorToDisplay) && (cs.CanFormat)) {
        try {
          // Handled is set before the call, so it stays true even when Format throws and IsValid
          // is cleared.
          pConvertArgs.Handled = true;
          return cs.Format(destType, pConvertArgs.Value);
        } 
        catch {
          pConvertArgs.IsValid = false;
          return null;
        }
      }
      else if ((pConvertArgs.Direction == ConversionDirection.DisplayToEditor) && (cs.CanParse)) {
        try {
          pConvertArgs.Handled = true;
          return cs.Parse(destType, pConvertArgs.Value);
        }
        catch {
          pConvertArgs.IsValid = false;
          return null;
        }
      }
      else {
        // Any other direction, or a converter that cannot format or parse in the requested
        // direction, returns the value as it came in and leaves Handled unset.
        return pConvertArgs.Value;
      }
    } 
  }
}
