using System;
using System.Windows.Forms;
using FensaFen.UI;

namespace FensaFen.UI.WinForms.DotnetControls
{
    /// <summary>
    /// Applies one binding's converter to grid cell events. The manager keeps one instance per
    /// binding name.
    /// </summary>
    public class DataGridViewEventAdapter
    {
        private IDataConverter mConverter;
        private DataGridView mDataGridView;

        public DataGridViewEventAdapter(DataGridView pDataGridView, IDataConverter pConverter)
        {
            this.mDataGridView = pDataGridView;
            this.mConverter = pConverter;
        }

        public void CellEndEditHandler(object sender, DataGridViewCellEventArgs pArgs)
        {
            // Clears the whole row's error text, including messages from other columns.
            this.mDataGridView.Rows[pArgs.RowIndex].ErrorText = string.Empty;
        }
        
        public void CellValidatingHandler(object sender, DataGridViewCellValidatingEventArgs pArgs)
        {
            try
            {
                // ListConverter values are always parse-checked; other converters are checked only
                // when CanParse is true. With no converter, nothing is checked.
                if (this.mConverter is ListConverter)
                {
                    this.mConverter.Parse(this.mConverter.DataType, pArgs.FormattedValue);
                }
                else if (this.mConverter != null && this.mConverter.CanParse)
                {
                    this.mConverter.Parse(this.mConverter.DataType, pArgs.FormattedValue);
                }
            }
            catch (Exception e)
            {
                //Cancel the upcoming end of edit
                string columnName = this.mDataGridView.Columns[pArgs.ColumnIndex].HeaderText;
                // The row shows the column header with the parse message. Cancel keeps the cell in
                // edit mode.
                this.mDataGridView.Rows[pArgs.RowIndex].ErrorText = columnName + ": " + e.Message;
                pArgs.Cancel = true;
            }

        }
        
        public void CellFormattingHandler(object sender, DataGridViewCellFormattingEventArgs pArgs)
        {
            try
            {
                //Determine if this is a ListConverter
                //(graceful exit if it is)
                //passing down a null value to a list binding is actually quite dangerous
                if (!(this.mConverter is ListConverter))
                {
                    // Any exception leaves FormattingApplied false, so the grid falls back to its
                    // own formatting.
                    pArgs.Value = this.mConverter.Format(pArgs.DesiredType, pArgs.Value);

                    pArgs.FormattingApplied = true;
                }
            }
            catch
            {
                //We want to fail gracefully and allow the binding code to
                //handle it from here
            }
        }
        
        public void CellParsingHandler(object sender, DataGridViewCellParsingEventArgs pArgs)
        {
            try
            {
                //Determine if this is a ListConverter
                //(graceful exit if it is)
                //passing down a null value to a list binding is actually quite dangerous
                if (!(this.mConverter is ListConverter))
                {
                    // Any exception leaves ParsingApplied false, so the grid's own parsing takes
                    // over.
                    pArgs.Value = this.mConverter.Parse(pArgs.DesiredType, pArgs.Value);

                    pArgs.ParsingApplied = true;
                }
            }
            catch
            {
                //We want to fail gracefully and allow the binding code to
                //handle it from here
            }
        }

        public void DataErrorHandler(object sender, DataGridViewDataErrorEventArgs pArgs)
        {
            string columnName = mDataGridView.Columns[pArgs.ColumnIndex].HeaderText;
            string errorText = mDataGridView.Rows[pArgs.RowIndex].ErrorText;
            
            // The first message on the row is kept, so a validation message set earlier wins over
            // this one.
            if( errorText == null || errorText.Length == 0 )
            {
                mDataGridView.Rows[pArgs.RowIndex].ErrorText = columnName + ": " + pArgs.Exception.Message; 
            }
 
            // Cancel is cleared only when the cell's current value is null.
            if (this.mDataGridView[pArgs.ColumnIndex, pArgs.RowIndex].Value == null)
            {
                pArgs.Cancel = false;
            }
            else
            {
                pArgs.Cancel = true;
            }
        }
    }
}
