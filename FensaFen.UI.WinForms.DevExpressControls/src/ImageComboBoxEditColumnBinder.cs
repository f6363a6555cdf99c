/*
 * Maps image-list converters to an image combo box in grid columns. It scores maximum fitness for
 * an ImageListConverter and none otherwise, then fills the editor with one item per list entry,
 * each tied to the image at the same index. Columns either show images only at a fixed narrow
 * width or show images with display text, and read-only converters lose the drop-down.
 */
#region Using directives

using System;
using System.Collections.Generic;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using FensaFen.Util;

#endregion

namespace FensaFen.UI.WinForms.DevExpressControls {
  public class ImageComboBoxEditColumnBinder : XtraGridColumnBinder {
    public override Type ControlType {
      get { return typeof(ImageComboBoxEdit); }
    }
    protected override double GetBaseFitness(IDataConverter pConverter) {
      if(!(pConverter is ImageListConverter)) return UIFitness.None;
      return UIFitness.Maximum; // Best match is an image converter
    }
    public override RepositoryItem GetColumnEdit() {
      return new RepositoryItemImageComboBox();
    }
    public override void SetColumnProperties(GridColumn pColumn, ViewDescriptor pViewDescriptor) {
      base.SetColumnProperties(pColumn, pViewDescriptor);
      // The cast relies on GetBaseFitness having chosen this binder only for an
      // ImageListConverter.
      var converter = (ImageListConverter)pViewDescriptor.DataConverter;
      // RealColumnEdit is expected to be the RepositoryItemImageComboBox created by GetColumnEdit.
      var item = (RepositoryItemImageComboBox)pColumn.RealColumnEdit;
      // The index pairs each list entry with the image at the same position in
      // converter.ImageList; for example, the third object gets image index 2.
      int index = 0;
      // Do not allow user to resize
      pColumn.OptionsColumn.AllowSize = false;
      // Clearing first keeps a repeated call from adding the items twice.
      item.Items.Clear();
      foreach(object obj in converter.List) {
        if(converter.ImagesOnly) {
          // Images only, empty display name
          item.CycleOnDblClick = false;
          item.Items.Add(new ImageComboBoxItem(string.Empty, obj, index++));
          // Set width if in main view and first column of grid
          // Adding 16 for row indicator
          if(pColumn.View.GridControl.MainView == pColumn.View && pColumn.AbsoluteIndex == 0) 
            pColumn.Width = 38;
          else pColumn.Width = 22;
          // The 38 width is 22 plus the 16 noted for the row indicator.
          pColumn.OptionsColumn.FixedWidth = true;
        } else {
          // The display text comes from the converter's display property adapter, and ToString is
          // called on whatever that adapter returns.
          string str = converter.DisplayPropertyAdapter.GetValue(obj).ToString();
          item.Items.Add(new ImageComboBoxItem(str, obj, index++));
        }
      }
      item.SmallImages = converter.ImageList;
      
      if(!converter.IsEditable) {
        // Remove buttons
        item.Buttons.Clear();
        item.ShowDropDown = ShowDropDown.Never;
      }
    }
    /// <summary>
    /// This empty override replaces the base color step, so no custom colors are applied to image
    /// combo editors.
    /// </summary>
    protected override void SetCustomColors(DevExpress.XtraEditors.Repository.RepositoryItem pProperties) {
      // Don't set anything
    }
  }
}
