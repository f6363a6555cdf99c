using System;
using System.Collections.Generic;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;
using System.Windows.Forms;
using FensaFen.UI;

namespace FensaFen.UI.WinForms.DevExpressControls {
  /// <summary>
  /// Provides XtraGridBindingManager support for the ImageComboBoxEdit DevExpress control.
  /// </summary>
  public class ImageComboBoxEditDataBinder : DevExpressDataBinder {
    /// <summary>
    /// Returns the type of the control being databound.
    /// </summary>
    /// <value>The type of the ImageComboBoxEdit</value>
    public override Type ControlType {
      get {
        return typeof(ImageComboBoxEdit);
      }
    }

    /// <summary>
    /// General fitness of what kind of controls should be used for a specified data type or Converter.
    /// </summary>
    /// <param name="pConverter">The data converter.</param>
    protected override double GetBaseFitness(IDataConverter pConverter) {
      // Only image lists fit, with the top score of 100.
      if (!(pConverter is ImageListConverter)) {
        return UIFitness.None;
      }
      return UIFitness.Maximum;
    }

    /// <summary>
    /// Returns the name of the property on the bound control that can be used for databinding purposes.
    /// </summary>
    /// <value>The binding property name.</value>
    public override string BindingPropertyName {
      get { return "Value"; }
    }

    /// <summary>
    /// Initializes the Control with any specific conversion implementations.
    /// </summary>
    /// <param name="pControl">The control.</param>
    /// <param name="pDescriptor">The descriptor.</param>
    public override void InitializeControl(Control pControl, ViewDescriptor pDescriptor) {
      base.InitializeControl(pControl, pDescriptor);

      ImageListConverter converter = pDescriptor.DataConverter as ImageListConverter;
      if (converter == null) {
        return;
      }
      ImageComboBoxEdit lComboBox = (ImageComboBoxEdit) pControl;

      RepositoryItemImageComboBox lProperties = lComboBox.Properties;
      // Items are rebuilt from the converter list; each image index matches the item's position,
      // e.g. the third item uses image 2.
      lProperties.Items.Clear();
      int i = 0;
      
      foreach (object lItem in converter.List) {
        if (converter.ImagesOnly) {
          lProperties.Items.Add(new ImageComboBoxItem(string.Empty, lItem, i++));
        } else {
          // Throws if the display property returns null.
          string lString = converter.DisplayPropertyAdapter.GetValue(lItem).ToString();
          lProperties.Items.Add(new ImageComboBoxItem(lString, lItem, i++));
        }
      }

      // Read-only lists hide all buttons and never drop down.
      if (! converter.IsEditable) {
        lProperties.Buttons.Clear();
        lProperties.ShowDropDown = ShowDropDown.Never;
      }

      lProperties.SmallImages = converter.ImageList;
      lProperties.LargeImages = converter.ImageList;
    }

    /// <summary>
    /// Overide to provide specific control initiaization for each data type.
    /// </summary>
    /// <param name="pControl">The base edit control.</param>
    protected override void SetCustomColors(BaseEdit pControl) {
      // No extra code here
    }
  }

}
