using System;
using System.Windows.Forms;
using Infragistics.Win;
using Infragistics.Win.UltraWinGrid;
using FensaFen.Util;
using System.ComponentModel;
using System.Drawing;
using Infragistics.Win.UltraWinMaskedEdit;

namespace FensaFen.UI.WinForms.InfragisticsControls
{
  /// <summary>
  /// Abstract base for objects that manage binding to an <see cref="UltraGridColumn" />.
  /// </summary>
  public abstract class UltraGridColumnBinder : DataBinder
  {
    /// <summary>
    /// Static, so setting ReadOnlyBackColor on any binder changes it for all binders.
    /// </summary>
    private static Color msReadOnlyBackColor = Color.Gainsboro;

    /// <summary>
    /// Gets an instance of the appropriate edit control for the <see cref="UltraGridColumn" />.
    /// </summary>
    public abstract object GetColumnEdit();

    /// <summary>
    /// See <see cref="DataBinder.BinderMap"/>.
    /// </summary>
    public override UIDataBinderMap BinderMap
    {
      get
      {
        return UltraGridBinderMap.Instance;
      }
    }

    /// <summary>
    /// Gets or sets the background color used for read-only columns.
    /// </summary>
    public virtual Color ReadOnlyBackColor
    {
      get
      {
        return msReadOnlyBackColor;
      }
      set
      {
        msReadOnlyBackColor = value;
      }
    }

    /// <summary>
    /// Binds the column described by the binding descriptor.
    /// </summary>
    /// <param name="pBindingDescriptor"></param>
    public virtual void BindColumn(UltraGridBindingDescriptor pBindingDescriptor)
    {
      var column = pBindingDescriptor.Column;
      var viewDescriptor = pBindingDescriptor.ViewDescriptor;
      var listConverter = viewDescriptor.DataConverter as FensaFen.UI.ListConverter;
      if (listConverter != null)
      {
        // Use the Infragistics enum feature, also used by the dropdown list.
        column.ValueList = UltraFns.GetValueList(listConverter, listConverter.Editability ==
                                                                Editability.ReadOnly);
      }

      var inputMaskConverter = viewDescriptor.DataConverter as InputMaskConverter;
      if (inputMaskConverter != null)
      {
        column.MaskInput = inputMaskConverter.InputMask;
        column.MaskDataMode = inputMaskConverter.MaskDataMode;
        column.MaskClipMode = inputMaskConverter.MaskClipMode;
        column.MaskDisplayMode = inputMaskConverter.MaskDisplayMode;
      }

      // Applied after the mask and value list so that every kind of converter gets an editability
      // setting.
      SetColumnEditability(column, viewDescriptor.DataConverter.Editability);
      // Bound columns take their type from the data source; only unbound columns get the
      // descriptor's type.
      if (!column.IsBound)
        column.DataType = viewDescriptor.DataType;
    }

    /// <summary>
    /// Unbinds the column described by the binding descriptor.
    /// </summary>
    /// <param name="pBindingDescriptor"></param>
    public virtual void UnbindColumn(UltraGridBindingDescriptor pBindingDescriptor)
    {
      var column = pBindingDescriptor.Column;
      if (column != null && column.ValueList != null)
        column.ValueList = null;
    }

    /// <summary>
    /// Sets the editability of the specified <see cref="UltraGridColumn" />.
    /// </summary>
    /// <param name="pEditability">The desired editability setting.</param>
    /// <param name="pGridColumn">The <see cref="UltraGridColumn" /> to configure.</param>
    protected virtual void SetColumnEditability(UltraGridColumn pGridColumn, Editability pEditability)
    {
      switch (pEditability)
      {
        // ReadOnly allows activation but not editing.
        case Editability.ReadOnly:
          pGridColumn.CellActivation = Activation.ActivateOnly;
          break;

        // Disabled disables the cells completely.
        case Editability.Disabled:
          pGridColumn.CellActivation = Activation.Disabled;
          break;

        // Optional and Required both allow editing; they differ only in the Nullable setting.
        case Editability.Optional:
          pGridColumn.CellActivation = Activation.AllowEdit;
          pGridColumn.Nullable = Infragistics.Win.UltraWinGrid.Nullable.Nothing;
          break;
        case Editability.Required:
          pGridColumn.CellActivation = Activation.AllowEdit;
          pGridColumn.Nullable = Infragistics.Win.UltraWinGrid.Nullable.Disallow;
          break;
      }
    }

    protected virtual bool ColorHandlingEnabled
    {
      get
      {
        return true;
      }
    }
  }
}
