/*
 * Base class for binders that build and style one DataGridView column per binding. Subclasses
 * supply the column through CreateColumn. BindColumn then applies common settings from the
 * ViewDescriptor: value type, bound property, resizing, automatic sorting, read-only state and
 * alignment.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using FensaFen.UI;

namespace FensaFen.UI.WinForms.DotnetControls {
    public abstract class DataGridViewColumnBinder : DataBinder {

        public abstract DataGridViewColumn CreateColumn();

        public override UIDataBinderMap BinderMap {
            get { return DataGridViewBinderMap.Instance; }
        }

        /// <summary>
        /// The back color that editable columns get; Black marks it as not yet captured.
        /// </summary>
        private Color mOriginalBackColor = Color.Black;

        public void BindColumn(DataGridViewBindingDescriptor pBindingDescriptor) {
            DataGridViewColumn column = pBindingDescriptor.Column;
            BindColumn(column, pBindingDescriptor.ViewDescriptor);
        }

        public virtual void BindColumn(DataGridViewColumn pColumn, ViewDescriptor pViewDescriptor) {
            IDataConverter converter = pViewDescriptor.DataConverter;

            pColumn.ValueType = pViewDescriptor.DataType;
            pColumn.DataPropertyName = pViewDescriptor.BindingName;
            pColumn.Resizable = DataGridViewTriState.True;
            pColumn.SortMode = DataGridViewColumnSortMode.Automatic;

            // Captured from the first column this binder instance styles and reused for later
            // ones, so an editable column gets back its normal color instead of the read-only
            // Control color.
            if (mOriginalBackColor == Color.Black)
                mOriginalBackColor = pColumn.DefaultCellStyle.BackColor;

            if (!converter.IsEditable) {
                pColumn.ReadOnly = true;
                pColumn.DefaultCellStyle.BackColor = SystemColors.Control;
            } else {
                pColumn.ReadOnly = false;
                pColumn.DefaultCellStyle.BackColor = mOriginalBackColor;
            }

            // Number and date columns are right-aligned in both header and cells; other converters
            // leave alignment unchanged.
            if (converter is NumericConverter) {
                pColumn.HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleRight;
                pColumn.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            } else if (converter is DateConverter) {
                pColumn.HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleRight;
                pColumn.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            }
        }
    }
}
