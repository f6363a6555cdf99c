/*
 * Binds a WinForms DataGridView to the grid binding framework: the grid's DataSource points at the
 * manager's BindingSource, and each bound descriptor yields one column. For every descriptor,
 * BindCore registers the property, picks a column binder, and reuses a matching designer column or
 * creates and tracks a runtime column. It also records a DataGridViewEventAdapter keyed by binding
 * name. The grid's parse, format, validate, end-edit and data-error events all arrive here, are
 * matched to an adapter through the column's DataPropertyName, and are forwarded. UnbindCore
 * reverses the column part and deletes only columns it created.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.Windows.Forms;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.ComponentModel.Design.Serialization;
using FensaFen.Util;
using FensaFen.UI;

namespace FensaFen.UI.WinForms.DotnetControls
{
    [ToolboxItem(true)]

    [Designer("FensaFen.UI.WinForms.DotnetControls.Design.DataGridViewBindingManagerDesigner, FensaFen.UI.WinForms.DotnetControls.Design")]

    [ToolboxBitmap(typeof(Bitmap))]
    public class DataGridViewBindingManager : GridBindingManager
    {
        /// <summary>
        /// Hidden from the property grid but serialized by content, so the designer writes out each
        /// descriptor rather than the collection reference.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        [Browsable(false)]
        public new DataGridViewBindingDescriptorCollection Descriptors
        {
            get {return (DataGridViewBindingDescriptorCollection)base.Descriptors;}
        }

        public override Control BoundControl
        {
            get {return mDataGridView;}
        } 

        [DefaultValue(null)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public DataGridView DataGridView
        {
            get {return mDataGridView;}
            set
            {
                // Reassigning the same grid is a no-op, so the handlers are not subscribed a
                // second time.
                if (mDataGridView == value) return;

                // The old grid is detached first. Its DataSource is cleared and all five handlers
                // are removed, so it stops feeding events to this manager. In design mode nothing
                // was attached, so nothing is detached.
                if (mDataGridView != null && !this.DesignMode)
                {
                    mDataGridView.DataSource = null;
                    mDataGridView.DataError -= this.DataErrorHandler;
                    mDataGridView.CellParsing -= this.CellParsingHandler;
                    mDataGridView.CellFormatting -= this.CellFormattingHandler;
                    mDataGridView.CellValidating -= this.CellValidatingHandler;
                    mDataGridView.CellEndEdit -= this.CellEndEditHandler;
                }

                mDataGridView = value;

                if (mDataGridView != null && !this.DesignMode)
                {
                    // AutoGenerateColumns is turned off before the DataSource is assigned, which
                    // stops the grid from adding a column per property; columns then come only
                    // from descriptors.
                    mDataGridView.AutoGenerateColumns = false;
                    mDataGridView.DataSource = BindingSource;
                    mDataGridView.DataError += this.DataErrorHandler;
                    mDataGridView.CellParsing += this.CellParsingHandler;
                    mDataGridView.CellFormatting += this.CellFormattingHandler;
                    mDataGridView.CellValidating += this.CellValidatingHandler;
                    mDataGridView.CellEndEdit += this.CellEndEditHandler;
                    // Existing descriptors are bound right away unless binding is suspended.
                    if (!SuspendBinding && !this.DesignMode)
                        BindAll();
                }
            }
        }

        /// <summary>
        /// Columns this manager created itself. Only these are removed on unbind or reset, so
        /// columns placed in the designer survive.
        /// </summary>
        private List<DataGridViewColumn> mRuntimeColumns = new List<DataGridViewColumn>();
        /// <summary>
        /// Holds one adapter per binding name, the same string as the column's DataPropertyName.
        /// The grid event handlers find adapters through this map.
        /// </summary>
        private Dictionary<string, DataGridViewEventAdapter> mEventAdapterMap = new Dictionary<string, DataGridViewEventAdapter>();
        private DataGridView mDataGridView;
        /// <summary>
        /// Columns currently claimed by a descriptor, so GetColumnByDescriptor never hands the same
        /// designer column to two descriptors.
        /// </summary>
        private Set<DataGridViewColumn> mBoundColumns = new Set<DataGridViewColumn>();

        public DataGridViewBindingManager() : base()
        {            
        }

        public DataGridViewBindingManager(System.ComponentModel.IContainer pContainer)
            : base(pContainer)
        {
        }
    
        public DataGridViewBindingManager(Type pBoundType)
            : this()
        {
            this.BoundType = pBoundType;
        }

        public DataGridViewBindingManager(DataGridView pDataGridView, Type pBoundType)
            : this()
        {
            this.DataGridView = pDataGridView;
            this.BoundType = pBoundType;
        }

        public DataGridViewBindingManager(DataGridView pDataGridView, BindingSource pBindingSource)
            : this()
        {
            this.DataGridView = pDataGridView;
            this.BindingSource = pBindingSource;
        }

        /// <summary>
        /// The data source is set on the existing BindingSource rather than replacing it, so the
        /// grid, already pointed at that BindingSource, needs no repointing.
        /// </summary>
        public DataGridViewBindingManager(DataGridView pDataGridView, object pDataSource)
            : this()
        {
            this.DataGridView = pDataGridView;
            this.BindingSource.DataSource = pDataSource;
        }

        /// <summary>
        /// When the BindingSource object itself is replaced, the grid is pointed at the new one;
        /// otherwise it would keep showing the old source.
        /// </summary>
        protected override void OnBindingSourceChanged()
        {
            base.OnBindingSourceChanged();

            if (mDataGridView != null && !this.DesignMode)
            {
                mDataGridView.AutoGenerateColumns = false;
                mDataGridView.DataSource = BindingSource;
            }
        }

        protected override void OnDataSourceChanged()
        {
            base.OnDataSourceChanged();

        }
                
        /// <summary>
        /// Supplies the grid-specific collection type that the Descriptors property casts to.
        /// </summary>
        protected override BindingDescriptorCollection CreateBindingDescriptorCollection()
        {
            return new DataGridViewBindingDescriptorCollection();
        }

        protected override void BindCore(BindingDescriptor pDescriptor)
        {
            // Without a grid nothing happens, and the descriptor stays unbound. Assigning a grid
            // later runs BindAll through the DataGridView setter.
            if (mDataGridView != null)
            {
                DataGridViewBindingDescriptor descriptor = (DataGridViewBindingDescriptor)pDescriptor;
                ViewDescriptor viewDescriptor = descriptor.ViewDescriptor;
                string pBindingName =  viewDescriptor.BindingName;

                EnsurePropertyExists(viewDescriptor);
                ResetGridIfNoDescriptors();

                //Determine binder to use
                DataGridViewColumnBinder binder = GetColumnBinder(descriptor);

                // Reuse order is: first the column already attached to the descriptor, then an
                // unclaimed grid column with the same DataPropertyName and exact type. Failing
                // both, the binder creates a new column, which is added last in display order and
                // recorded as runtime-created.
                DataGridViewColumn column = GetColumnByDescriptor(descriptor);
                if (column == null)
                {
                    //Create bindings
                    column = binder.CreateColumn();
                    this.mDataGridView.Columns.Add(column);
                    column.DisplayIndex = this.mDataGridView.Columns.Count-1;

                    column.HeaderText = viewDescriptor.DisplayName;
                    mRuntimeColumns.Add(column);
                }
                // Designer columns keep their names; only unnamed columns get a generated name
                // unique within the grid.
                if (string.IsNullOrEmpty(column.Name))
                    column.Name = MakeUniqueColumnName(this.mDataGridView, pBindingName);
                // Claims the column and links it both ways: the column reads pBindingName, and the
                // descriptor remembers the column for UnbindCore.
                mBoundColumns.Add(column);
                column.DataPropertyName = pBindingName;
                descriptor.SetColumn(column);

                //Set up data converter event handlers
                DataGridViewEventAdapter eventAdapter = new DataGridViewEventAdapter(this.mDataGridView, viewDescriptor.DataConverter);
                // Indexer assignment replaces any adapter already stored under this binding name
                // instead of throwing on a duplicate key.
                this.mEventAdapterMap[pBindingName] = eventAdapter;

                //let the binder do the work to make the view look pretty
                binder.BindColumn(descriptor);
            }
        }
   

        /// <summary>
        /// Reverses the column part of BindCore. It detaches the column from the descriptor and
        /// releases the claim, and it deletes the column from the grid only if this manager created
        /// it.
        /// </summary>
        protected override void UnbindCore(BindingDescriptor pDescriptor)
        {
            DataGridViewBindingDescriptor descriptor = (DataGridViewBindingDescriptor)pDescriptor;
            DataGridViewColumn column = descriptor.Column;

            if (column != null)
            {
                descriptor.SetColumn(null);

                if (this.mRuntimeColumns.Contains(column))
                {
                    this.mDataGridView.Columns.Remove(column);
                    this.mRuntimeColumns.Remove(column);
                }
                this.mBoundColumns.Remove(column);
            }

        }

        /// <summary>
        /// Registers the descriptor's property with the data source when it is an IAdaptiveList.
        /// For any other source, it goes into the shared PropertyDescriptorList for BoundType.
        /// </summary>
        private void EnsurePropertyExists(ViewDescriptor pViewDescriptor)
        {
            if (this.DataSource is IAdaptiveList)
            {
                (this.DataSource as IAdaptiveList).AddPropertyDescriptor(pViewDescriptor.PropertyDescriptor);
            }
            else
            {
                PropertyDescriptorList.Get(this.BoundType).Add(pViewDescriptor.PropertyDescriptor);
            }

        }

        /// <summary>
        /// Acts only when the descriptor collection is empty and the grid still has columns. It
        /// then removes the columns this manager created and leaves all others in place.
        /// </summary>
        private void ResetGridIfNoDescriptors()
        {
            if (this.Descriptors.Count > 0 || this.mDataGridView.Columns.Count == 0) return;

            foreach (DataGridViewColumn column in new IterIsolate(this.mDataGridView.Columns))
            {
                if (this.mRuntimeColumns.Contains(column))
                    this.mDataGridView.Columns.Remove(column);
            }
        }

        /// <summary>
        /// Tries the bare binding name first, then appends _0, _1 and so on. For example, binding
        /// Price with columns Price and Price_0 present tries Price, then Price_0, and returns
        /// Price_1.
        /// </summary>
        private static string MakeUniqueColumnName(DataGridView pGridView, string pBindingName)
        {
            int counter = 0;
            string columnName = pBindingName;
            while (pGridView.Columns.Contains(columnName))
            {
                columnName = pBindingName + "_" + (counter++).ToString();
            }
            return columnName;
        }

        /// <summary>
        /// An explicit ControlType selects the binder by control type; otherwise the converter
        /// chooses. If either lookup fails, NotSupportedException is raised, naming the control
        /// type or the column.
        /// </summary>
        private static DataGridViewColumnBinder GetColumnBinder(DataGridViewBindingDescriptor pBindingDescriptor)
        {
            ViewDescriptor viewDescriptor = pBindingDescriptor.ViewDescriptor;
            Type controlType = pBindingDescriptor.ControlType;

            DataGridViewColumnBinder binder;

            if (controlType != null)
            {
                binder = DataGridViewBinderMap.GetDataBinder(controlType);
                if (binder == null)
                    throw new NotSupportedException("No suitable DataGridViewColumnBinder could be found for a " + controlType.Name
                        + ". Are you missing an assembly reference?");
            }
            else
            {
                binder = DataGridViewBinderMap.GetDataBinder(viewDescriptor.DataConverter);
                if (binder == null)
                    throw new NotSupportedException("No DataGridViewColumnBinder is compatible with column "
                        + viewDescriptor.DisplayName + ". Are you missing an assembly reference?");
            }
            return binder;
        }

        /// <summary>
        /// All five grid handlers share this pattern: find the adapter by column index and forward
        /// to it, doing nothing when the column has none.
        /// </summary>
        protected void CellValidatingHandler(object sender, DataGridViewCellValidatingEventArgs e)
        {
            DataGridViewEventAdapter adapter = this.GetEventAdapter(e.ColumnIndex);
            
            if (adapter != null)
                adapter.CellValidatingHandler(sender, e);
        }
        
        protected void CellFormattingHandler(object sender, DataGridViewCellFormattingEventArgs e)
        {
            DataGridViewEventAdapter adapter = this.GetEventAdapter(e.ColumnIndex);
            
            if (adapter != null)
                adapter.CellFormattingHandler(sender, e);
        }
        
        protected void CellParsingHandler(object sender, DataGridViewCellParsingEventArgs e)
        {
            DataGridViewEventAdapter adapter = this.GetEventAdapter(e.ColumnIndex);
            
            if (adapter != null)
                adapter.CellParsingHandler(sender, e);
        }

        protected void CellEndEditHandler(object sender, DataGridViewCellEventArgs e)
        {
            DataGridViewEventAdapter adapter = this.GetEventAdapter(e.ColumnIndex);

            if (adapter != null)
                adapter.CellEndEditHandler(sender, e);

        }

        /// <summary>
        /// A data error on a column without an adapter is not dropped like the other events; its
        /// exception text is shown in a message box.
        /// </summary>
        protected void DataErrorHandler(object sender, DataGridViewDataErrorEventArgs e)
        {
            DataGridViewEventAdapter adapter = this.GetEventAdapter(e.ColumnIndex);

            if (adapter != null)
                adapter.DataErrorHandler(sender, e);
            else
                MessageBox.Show(e.Exception.ToString());
        }

        private DataGridViewColumn GetColumnByDescriptor(DataGridViewBindingDescriptor pDescriptor)
        {
            // A descriptor that already holds a column keeps it, so rebinding reuses the same
            // column.
            if (pDescriptor.Column != null) return pDescriptor.Column;

            string propName = pDescriptor.ViewDescriptor.BindingName;

            foreach (DataGridViewColumn col in this.mDataGridView.Columns)
            {
                // A match needs the column's exact class to equal ControlType. With a null
                // ControlType no column can match, so BindCore creates a new one.
                if (propName.Equals(col.DataPropertyName)  && pDescriptor.ControlType == col.GetType()
                    && !this.mBoundColumns.Contains(col)  )
                {
                    return col;
                }
            }

            return null;
        }

        private DataGridViewEventAdapter GetEventAdapter(int pColumnIndex)
        {
            DataGridViewEventAdapter adapter = null;

            // Indexes outside the column range, such as -1 for the row header, return no adapter
            // instead of throwing.
            if(pColumnIndex >= this.mDataGridView.Columns.Count || pColumnIndex < 0)
                return null;

            // Looks up by the column's current DataPropertyName, the same key BindCore stored
            // under; a missing key leaves adapter null.
            mEventAdapterMap.TryGetValue(this.mDataGridView.Columns[pColumnIndex].DataPropertyName, out adapter);

            return adapter;
        }
        
        /// <summary>
        /// Mirrors the setter's detach step. base.Dispose sits in finally, so base cleanup still
        /// runs if unhooking throws.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            try
            {
                if (disposing && mDataGridView != null && !this.DesignMode)
                {
                    mDataGridView.DataError -= this.DataErrorHandler;
                    mDataGridView.CellParsing -= this.CellParsingHandler;
                    mDataGridView.CellFormatting -= this.CellFormattingHandler;
                    mDataGridView.CellValidating -= this.CellValidatingHandler;
                    mDataGridView.CellEndEdit -= this.CellEndEditHandler;

                    mDataGridView.DataSource = null;
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }
        
    }
}
