/*
 * Base for binders that attach a business property to an XtraGrid column instead of a standalone
 * control. BindColumn reads the column and view descriptor from an XtraGridBindingDescriptor, then
 * runs SetColumnProperties and after it SetEditorProperties. The order matters because
 * SetColumnProperties may replace ColumnEdit with the item from GetColumnEdit.
 * ConverterAdapterMap, keyed by repository item, records the GridConverterEventAdapter hooked to
 * each item, so that UnRegisterEvents can detach its handlers before new ones are added.
 */
using System;
using System.ComponentModel;
using DevExpress.Utils;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid.Columns;
using FensaFen.Util;

namespace FensaFen.UI.WinForms.DevExpressControls {
  public abstract class XtraGridColumnBinder : DataBinder {

    /// <summary>
    /// Subclasses return a new editor item; SetColumnProperties compares only its type with the
    /// column's current editor.
    /// </summary>
    public abstract RepositoryItem GetColumnEdit();

    public override UIDataBinderMap BinderMap {
      get { return XtraGridBinderMap.Instance; }
    }

    public void BindColumn(XtraGridBindingDescriptor pBindingDescriptor) {
      var column = pBindingDescriptor.Column;
      var descriptor = pBindingDescriptor.ViewDescriptor;
      SetColumnProperties(column, descriptor);
      // Reads column.ColumnEdit after SetColumnProperties, so the formats are applied to the item
      // that is actually installed.
      SetEditorProperties(column.ColumnEdit, descriptor.DataConverter);
    }

    public virtual void SetColumnProperties(GridColumn pColumn, ViewDescriptor pDescriptor) {
      var converter = pDescriptor.DataConverter;
      pColumn.FieldName = pDescriptor.BindingName;
      var columnEdit = GetColumnEdit();
      // A column keeps its editor when that editor has the same concrete type; a null editor or
      // one of a different type is replaced by the fresh item.
      if (pColumn.ColumnEdit == null || pColumn.ColumnEdit.GetType() != columnEdit.GetType())
        pColumn.ColumnEdit = columnEdit;
      columnEdit = pColumn.ColumnEdit;
      // Editability is applied to the item first, so ReadOnly and Enabled reflect this
      // converter's editability.
      SetControlEditability(columnEdit, converter.Editability);
      // The column copies ReadOnly from the item. AllowFocus is then set again from the
      // editability: Disabled gives false, and any other value gives true.
      pColumn.OptionsColumn.ReadOnly = columnEdit.ReadOnly;
      pColumn.OptionsColumn.AllowFocus = columnEdit.Enabled;
      if (converter.Editability == Editability.Disabled)
        pColumn.OptionsColumn.AllowFocus = false;
      else
        pColumn.OptionsColumn.AllowFocus = true;

      pColumn.OptionsColumn.AllowSort = DefaultBoolean.True;
      // Handlers left by an earlier binding of the same item are detached first, so rebinding does
      // not leave two adapters firing on one item.
      UnRegisterEvents(columnEdit);
      // Register event adapters.
      var adapter = new GridConverterEventAdapter(pColumn, converter);
      ConverterAdapterMap.AddOrReplace(columnEdit, adapter);
      columnEdit.Validating += adapter.ValidatingHandler;
      columnEdit.FormatEditValue += adapter.FormatHandler;
      columnEdit.ParseEditValue += adapter.ParseHandler;
    }

    /// <summary>
    /// Does nothing when the map has no adapter for the item, so calling it on an item that was
    /// never bound has no effect.
    /// </summary>
    protected internal static void UnRegisterEvents(RepositoryItem pRepositoryItem) {
      // Unregister event adapters.
      GridConverterEventAdapter adapter = null;
      if (ConverterAdapterMap.TryGetValue(pRepositoryItem, out adapter)) {
        pRepositoryItem.Validating -= adapter.ValidatingHandler;
        pRepositoryItem.FormatEditValue -= adapter.FormatHandler;
        pRepositoryItem.ParseEditValue -= adapter.ParseHandler;
        ConverterAdapterMap.Remove(pRepositoryItem);
      }
    }

    public virtual void SetEditorProperties(RepositoryItem pRepositoryItem, IDataConverter pConverter) {
      SetControlEditability(pRepositoryItem, pConverter.Editability);
      SetCustomColors(pRepositoryItem);
      pRepositoryItem.BorderStyle = BorderStyles.NoBorder;
      if (pConverter is NumericConverter) {
        pRepositoryItem.DisplayFormat.FormatType = FormatType.Numeric;
        pRepositoryItem.DisplayFormat.FormatString = ((NumericConverter) pConverter).FormatString;
        pRepositoryItem.EditFormat.FormatType = FormatType.Numeric;
        pRepositoryItem.EditFormat.FormatString = ((NumericConverter) pConverter).FormatString;
        // A NumericConverter returns here, so the DateConverter branch below runs only for
        // converters that are not numeric.
        return;
      }
      if (pConverter is DateConverter) {
        pRepositoryItem.DisplayFormat.FormatType = FormatType.DateTime;
        pRepositoryItem.DisplayFormat.FormatString = ((DateConverter) pConverter).FormatString;
        pRepositoryItem.EditFormat.FormatType = FormatType.DateTime;
        pRepositoryItem.EditFormat.FormatString = ((DateConverter) pConverter).FormatString;
      }
    }

    /// <summary>
    /// For example, ReadOnly gives ReadOnly true and Enabled true, and Disabled gives ReadOnly
    /// false and Enabled false. Any other value leaves the item editable and enabled.
    /// </summary>
    protected virtual void SetControlEditability(RepositoryItem pRepositoryItem, Editability pEditability) {
      pRepositoryItem.ReadOnly = (pEditability == Editability.ReadOnly);
      pRepositoryItem.Enabled = (pEditability != Editability.Disabled);
    }

    protected virtual void SetCustomColors(RepositoryItem pRepositoryItem) {
      DevExpressFns.SetCustomColors(pRepositoryItem);
    }
  }
}
