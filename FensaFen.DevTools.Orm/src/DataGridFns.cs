/*
 * Sets up DataGridView columns in one of two ways: one fills space but is held at its header's
 * width and cannot be resized, the other shares spare width by fill weight above a given minimum.
 */
using System;
using System.Windows.Forms;
using FensaFen.Util;


namespace FensaFen.DevTools.Orm {
  /// <summary>
  /// Helper methods for configuring DataGridView columns.
  /// </summary>
  static class DataGridFns {
    public static void InitializeFixedWidthColumn(DataGridViewColumn pColumn) {
      pColumn.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
      pColumn.Resizable = DataGridViewTriState.False;
      // The width is measured from the header cell alone, and the floor of 10 keeps a blank header
      // from collapsing the column; a 57-pixel header gives MinimumWidth and Width of 57.
      int pWidth = pColumn.GetPreferredWidth(DataGridViewAutoSizeColumnMode.ColumnHeader, true);
      pColumn.MinimumWidth = Math.Max(10, pWidth);
      pColumn.Width = pColumn.MinimumWidth;
    }
    public static void InitializeAdjustableWidthColumn(DataGridViewColumn pColumn, int pFillWeight, int pMinWidth) {
      pColumn.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
      pColumn.Resizable = DataGridViewTriState.True;
      pColumn.FillWeight = pFillWeight;
      pColumn.MinimumWidth = pMinWidth;
    }
  }
}
