#region Using directives

using System;
using System.Collections;
using DevExpress.Utils;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;

#endregion

namespace FensaFen.UI.WinForms.DevExpressControls {

  /// <summary>
  /// Utility class for the Developer Express Grid GUI Control.
  /// </summary>
  public class XtraGridFns {

    /// <summary>
    /// Returns the DevExpress.XtraGrid.Columns.GridColumn for a bound column name
    /// </summary>
    /// <param name="pColumns">DevExpress.XtraGrid.Columns collection</param>
    /// <param name="pBindingName">Binding name for column</param>
    /// <returns></returns>
    public static GridColumn GetColumnByBindingName(IEnumerable pColumns,
                                             string pBindingName) {
      // Each item is cast to GridColumn, so a non-column item throws; the match is on FieldName,
      // is case-sensitive, and null means none found.
      foreach(GridColumn column in pColumns) {
        if(column.FieldName.Equals(pBindingName)) {
          return column;
        }
      }//endforeach
      return null;
    }

    /// <summary>
    /// Returns true if the row handle is valid and not a grouping row
    /// </summary>
    /// <param name="pGridView">Grid view</param>
    /// <param name="pRowHandle">Row to test.</param>
    public static bool IsDataRow(GridView pGridView, int pRowHandle) {
      // int.MinValue is the invalid row handle that ClearSelectedRows sets.
      if(pRowHandle == int.MinValue) return false;
      return !pGridView.IsGroupRow(pRowHandle);
    }

    /// <summary>
    /// Return an IList of the currently selected row data objects.
    /// </summary>
    /// <returns>Array of objects</returns>
    /// <remarks>If no selection, returns an Array with one member, the current object.
    /// Note that if entities are bound in the grid, this method will return
    /// objects of type EntityView.</remarks>
    public static IList GetSelectedRows(GridView pGridView) {
      // Always returns a list, empty when nothing is selected and no data row has focus.
      IList rows = new ArrayList();
      if(pGridView.SelectedRowsCount > 0) {
        int[] rowHandles = pGridView.GetSelectedRows();
        foreach(int handle in rowHandles) {
          // Group rows are skipped, so a selection holding only group rows falls back to the
          // focused row.
          if(XtraGridFns.IsDataRow(pGridView, handle)) {
            // Get row returns null for the NewRow addition row
            var testForNull = pGridView.GetRow(handle);
            if(testForNull != null) {
              rows.Add(testForNull);   
            }
          } //endif
        } // next
      } //endif
      // If no rows are selected then take item that has focus
      if(rows.Count == 0 && pGridView.FocusedRowHandle >= 0) {
        var testForNull = pGridView.GetRow(pGridView.FocusedRowHandle);
        if(testForNull != null) {
          rows.Add(testForNull);
        }
      } //endif

      return rows;
    }

    /// <summary>
    /// Returns the value of the row object, if there is one.
    /// </summary>
    /// <returns></returns>
    public static object GetFocusedRow(GridView pGridView) {
      int focusedRowHandle = pGridView.FocusedRowHandle;
      // Returns null for the invalid handle and for group rows.
      if(XtraGridFns.IsDataRow(pGridView, focusedRowHandle))
        return pGridView.GetRow(focusedRowHandle);
      return null;

    }
    /// <summary>
    /// Sets the alignment for the cell data, not the column header
    /// </summary>
    /// <param name="pColumn"></param>
    /// <param name="pAlignment"></param>
    public static void SetColumnAlignment(GridColumn pColumn, HorzAlignment pAlignment) {
      pColumn.AppearanceCell.TextOptions.HAlignment = pAlignment;
      // Forces the view to redraw so the new alignment shows at once.
      pColumn.View.LayoutChanged();
    }

    /// <summary>
    /// Best fit all columns that are marked fixed width.  
    /// </summary>
    /// <param name="pGridView"></param>
    public static void BestFitColumns(ColumnView pGridView) {
      foreach(GridColumn column in pGridView.Columns) {
        if(column.OptionsColumn.FixedWidth) {
          column.BestFit();
        }
      }
    }   

    /// <summary>
    /// Find item in the group of bound items form the Grid.
    /// </summary>
    /// <param name="pGridView">Reference to the grid view control.</param>
    /// <param name="pItem">Item to find in the grid.</param>
    /// <returns></returns>
    public static int GetRowHandle(ColumnView pGridView, object pItem) {     
      // Linear search by reference over visible row handles 0 to RowCount-1; returns -1 if the
      // item is missing.
      int count = pGridView.RowCount;
      for(int handle = 0; handle < count; handle++) { 
        if(pGridView.GetRow(handle) == pItem) { 
          return handle; 
        }   
      }
      return -1;
    }
    
    /// <summary>
    /// Find a given item and set it as focused.
    /// </summary>
    /// <param name="pGridView">Reference to the grid view control.</param>
    /// <param name="pItem">Item to find in the grid.</param>
    public static void FocusOnItem(ColumnView pGridView, object pItem) {
      int index = GetRowHandle(pGridView, pItem);
      if(index < 0) return; // It was not found
      GridView view = pGridView as GridView;
      // Scrolling only applies to GridView; other views just change focus.
      if(view != null)
        view.MakeRowVisible(index, false);
      pGridView.FocusedRowHandle = index;
    }

    /// <summary>
    /// Clear the selected rows that show in the grid.
    /// </summary>
    public static void ClearSelectedRows(ColumnView pGridView) {
      pGridView.ClearSelection();
      // Setting the invalid handle leaves no row focused, so GetFocusedRow returns null
      // afterwards.
      pGridView.FocusedRowHandle = int.MinValue; // GridControl.InvalidRowHandle
    }
  }
}
