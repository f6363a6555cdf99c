using System;
using System.Drawing;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Collections.Generic;
using System.Windows.Forms;

using FensaFen.Util;
using FensaFen.UI;
using Convert = System.Convert;

namespace FensaFen.UI.WinForms.Design
{
	/// <summary>
	/// Grid of binding declarations, one row per declaration. Controller must be set before cells
	/// are formatted or entered, because the handlers call it without a null check.
	/// </summary>
	[ToolboxItem(false)]
	public class GridBindingControl : BindingControl
	{
		public GridBindingControl()
		{
			// the view will be responding to certain events.
			mGrid.CellEnter +=
				new DataGridViewCellEventHandler(GridCellEnterHandler);

			mGrid.CellValidated +=
				new DataGridViewCellEventHandler(GridCellValidatedHandler);

			mGrid.CellFormatting +=
				new DataGridViewCellFormattingEventHandler(GridCellFormattingHandler);
		}


		/// <summary>
		/// Lets the owning form format cells and decide which declarations may be edited.
		/// </summary>
		public interface IController
		{
			void FormatCell(DataGridViewCell pCell, BindingDeclaration pDecl);
			bool IsDeclEditable(BindingDeclaration pDecl);
		}
        private IController mController; 
        public IController Controller
        {
            get
            {
                return mController;
            }
            set
            {
                mController = value;
            }
        }

        #region BindingControl Overrides

        /// <summary>
        /// Descriptors are added in this order: property path, control type, column title,
        /// converter.
        /// </summary>
        protected override void InitializeGridBindings()
		{
			// Add property path descriptions
			GridAddPropertyPathColumns();

			// Add descriptors for control binding
			GridAddControlTypeColumn();

			// add descriptor for non-binding properties
			mGridBinder.Descriptors.Add(
				"Column Title",
				"UIControlTitle");

			// add descriptors for converter selection
			GridAddConverterColumns();
        }

        protected override void ConfigureDeclaration(BindingDeclaration pDecl)
        {
            base.ConfigureDeclaration(pDecl);

            // assume that we don't want autopop
            pDecl.IsAutopop = false;

            // Discover default converter and use its data binder to get preferred control type.
            // If the control type is not suitable, throw an error.

            // determine default control type
            IDataConverter aConverter = BindingDesignFns.GetDefaultConverter(
                pDecl.DeclaringType, pDecl.PropertyPath);
			// The cast requires the map to return a DataBinder for this converter. When no binder
			// suits, the declaration is rejected with NotSupportedException rather than left
			// without a control type.
			DataBinder aBinder = (DataBinder)DataBinderMap.GetBinder(aConverter);
			if (BindingDesignFns.IsSuitableBinder(aBinder, aConverter))
			{
				pDecl.UIControlType = aBinder.PreferredControlType;
			}
			else
			{
				throw new System.NotSupportedException("There are no controls suitable for binding to " +
					pDecl.PropertyPath + ".");
			}

			pDecl.UIControlTitle = StringFns.PropertyNameToDisplayName(pDecl.PropertyPath);
		}

		#endregion
		/// <summary>
		/// Event handler to respond to CellFormatting events
		/// which allows the client to specify formatting on a particular cell.
		/// </summary>
		private void GridCellFormattingHandler(object sender, DataGridViewCellFormattingEventArgs pArgs)
		{
			// each row corresponds to a binding declaration
			BindingDeclaration aDecl = GetDecl(pArgs.RowIndex);

			// might be a placeholder declaration
			if (aDecl == null)
			{
				return;
			}

			// Formatting events carry no cell, so the cell is looked up by column and row index.
			DataGridViewCell aCell = mGrid[pArgs.ColumnIndex, pArgs.RowIndex];

			// call clients method to format the cell
			Controller.FormatCell(aCell, aDecl);
		}

		private void GridCellEnterHandler(object sender, DataGridViewCellEventArgs pArgs)
		{
			BindingDeclaration aDecl = GetDecl(pArgs.RowIndex);

			// if the declaration is not configurable, forget it.
			if (!Controller.IsDeclEditable(aDecl))
			{
				return;
			}

			// Next use of the cell will be in a combo box or similar,
			// so populate the combo box with possible choices
			if (pArgs.ColumnIndex == mControlTypeDescriptor.Column.Index)
			{
				// Choice lists are filled on entry, so the drop-down shows the options for this
				// row.
				PopulateControlTypeList(pArgs.RowIndex);
				return;
			}

			if (pArgs.ColumnIndex == mConverterTypeDescriptor.Column.Index)
			{
				PopulateUIConverterList(pArgs.RowIndex, false);
				return;
			}
		}

		private void GridCellValidatedHandler(object sender, 
			DataGridViewCellEventArgs pArgs)
		{
			if (pArgs.ColumnIndex == mControlTypeDescriptor.Column.Index)
			{
				// Unbound rows keep their converter list. Bound rows refill it, with true instead
				// of the false used on cell entry, once a new control type is validated.
				if (GetDecl(pArgs.RowIndex) == null || GetDecl(pArgs.RowIndex).Bound == false)
					return;
				// Use has selected a control type,
				// so we need to update the converter list based on the choice
				PopulateUIConverterList(pArgs.RowIndex, true);
				return;
			}

		}
	}

	/// <summary>
	/// Configuration form for a GridBindingManager. It lists the column declarations and selects or
	/// creates the grid control they bind to.
	/// </summary>
	public class GridBindingManagerConfigurationForm 
		: BindingManagerConfigurationForm,
		GridBindingControl.IController
	{
		public GridBindingManagerConfigurationForm()
		{
			InitializeComponent();
		}


		public GridBindingManagerConfigurationForm(GridBindingManager pBinder, BindingManagerDesigner pDesigner)
			: base (pBinder, pDesigner)
		{
			InitializeComponent();

			// Set up the view object.
			BoundControl = pBinder.BoundControl;
			// The binding control is wired to the designer, the map and the shared Declarations
			// before the declarations are loaded below.
			mGridBindingControl.Designer = Designer;
			mGridBindingControl.Designee = Binder.ParentControl;
			mGridBindingControl.DataBinderMap = DataBinderMap; 
			mGridBindingControl.Declarations = Declarations; 
			mGridBindingControl.Controller = this; 

			mCreateGridButton.Click += new EventHandler(CreateGridClickHandler);

			// Reads GridControlType, so construction fails unless a subclass overrides it.
			UpdateGridControlSelector();

			// need to add declarations from model binder descriptors
			foreach (GridBindingDescriptor aDescr in Binder.Descriptors)
			{
				BindingDeclaration aDecl = new BindingDeclaration();

				aDecl.DataBinderMap = this.DataBinderMap; 
				// PropertyRoot must hold a Type, or the cast throws.
				aDecl.DeclaringType = (Type)aDescr.ViewDescriptor.PropertyRoot;
				aDecl.PropertyPath = aDescr.ViewDescriptor.PropertyPath;
				aDecl.UIControlType = aDescr.ControlType;
				aDecl.UIControlTitle = aDescr.ColumnTitle;
				aDecl.Converter = aDescr.DataConverter;

				Declarations.Add(aDecl);
			}

			ResetDeclarations();
			ConfigureDeclarationsFromGrid(BoundControl);
			// Loading existing descriptors is not an edit, so Modified is cleared afterwards.
			this.Modified = false;
			mGridBindingControl.GridAutoResize();
		}

		/// <summary>
		/// Allows a subclass to configure declarations from the grid control.
		/// </summary>
		public virtual void ConfigureDeclarationsFromGrid(Control pGridControl)
		{
		}

		// keeps track of the currently bound control
		//  but also allows it to track the case when the grid control 
		//  stops being a child of the Designee
		public virtual Control BoundControl
		{
			get
			{
				// if deleted, clear control.
				if (mBoundControl != null && mBoundControl.Parent == null)
				{
					// A control removed from its parent reads as null, so a deleted grid is not
					// kept as the binding target.
					mBoundControl = null;
				}
				return mBoundControl;
			}
			set
			{
				if (mBoundControl == value)
					return;
				// A parentless control is stored as null. The create button is enabled only while
				// no grid is bound.
				if (value != null && value.Parent == null)
				{
					mBoundControl = null;
				}
				else
				{
					mBoundControl = value;
				}
				mCreateGridButton.Enabled = (mBoundControl == null);
			}
		}

		// need to wait until this point for the bindingcontrol
		// to be configured
		protected override BindingControl CurrentBindingControl
		{
			get
			{
				return mGridBindingControl;
			}
		}

		#region GridView.IController

		void GridBindingControl.IController.FormatCell(DataGridViewCell pCell, BindingDeclaration pDecl)
		{
			// No formatting to be done
		}

		bool GridBindingControl.IController.IsDeclEditable(BindingDeclaration pDecl)
		{
			// Define bindings?
			return true;
		}

		#endregion

		#region Subclass overrides

		/// Get the type of the grid control that will be populated,
		/// or added to the select list.
		protected virtual Type GridControlType
		{
			get
			{
				// Subclasses must override this. The constructor reads it through
				// UpdateGridControlSelector.
				throw new Exception("The method or operation is not implemented.");
			}
		}

		/// Allow a subclass to make initial configurations.
		/// Called after the control has been added to its parent.
		/// May need to be configured again, iff the designee control is changed.
		protected virtual void ConfigureGrid(Control pGridControl, bool pJustCreated)
		{
		}

		/// Allow a subclass to add other components, and configure them.
		/// Called as soon as the grid control has been created.
		protected virtual void AddGridReferences()
		{
		}

		// only needed for notes to user.
		protected virtual bool SupportsMasterDetail
		{
			get
			{
				return false;
			}
		}

		#endregion

		protected override void OnClosing(CancelEventArgs pArgs)
		{
			base.OnClosing(pArgs);

			// Only a confirmed close that nothing earlier cancelled is checked.
			if (pArgs.Cancel)
				return;

			if (DialogResult != DialogResult.OK)
				return;
			if (BoundControl == null)
			{
				// make sure that the user doesn't have decls but no grid selected.
				if (Declarations.Count > 0)
				{
					// Declarations without a grid need confirmation. No is the default, and it
					// keeps the form open.
					string anAddlMessage = String.Empty;
					if (SupportsMasterDetail)
					{
						anAddlMessage = "This is ok if you are designing the detail view for a master-detail grid.";
					}

					if (MessageBox.Show(
						this,
						"You did not specify a GridControl.\n" + anAddlMessage + "\nDo you still wish to exit?",
						"Warning",
						MessageBoxButtons.YesNo,
						MessageBoxIcon.Warning,
						MessageBoxDefaultButton.Button2) == DialogResult.No)
					{
						pArgs.Cancel = true;
					}
				}
			}
			else
			{
				// return here since grid control may need a name if it was autopopulated
				ComponentChangeService.OnComponentChanging(
					Designee, DesigneeControlsDescriptor);

				// Wrapped in changing and changed notifications on the Designee's controls, so the
				// designer records what ConfigureGrid alters. pJustCreated is false because the
				// grid already existed.
				ConfigureGrid(BoundControl, false);

				ComponentChangeService.OnComponentChanged(
					Designee, DesigneeControlsDescriptor, null, null);
			}
		}

		protected override void OnClosed(EventArgs pArgs)
		{
			base.OnClosed (pArgs);

			// this event handles before we actually go through the Dispose method.
			mGridBindingControl.Close();

			// clean out automatically added declarations that did not bind
			if (Declarations != null)
			{
				// Declarations is modified inside the loop, so the loop enumerates an IterIsolate
				// over it rather than the list itself.
				foreach (BindingDeclaration aDecl in
					new IterIsolate(Declarations))
				{
					// Rows left unbound are dropped so they do not outlive the form.
					if (aDecl.Bound == false)
					{
						Declarations.Remove(aDecl);
					}
				}
			}
		}

		/// <summary>
		/// Returns false on cancel, leaving the name as it was. The control must be sited, since
		/// the new name goes to Site.Name.
		/// </summary>
		private bool SetGridName(Control pGridControl)
		{
			ComponentNameForm aForm = new ComponentNameForm();
			aForm.Text = "Grid Name";
			aForm.LabelText = "Grid Name";
			aForm.ComponentName = pGridControl.Name;

			if (aForm.ShowDialog(this) == DialogResult.Cancel)
			{
				return false;
			}

			// rename the grid control
			pGridControl.Site.Name = aForm.ComponentName;
			return true;
		}

		/// Creates a grid control in the Designee container.
		/// Also needs to create other things referenced in the grid (such as the binding source).
		private Control AutopopulateGrid()
		{
			// don't do anything if no designer has been set.
			if (Designer == null)
			{
				// Returns null whenever no grid was created: no designer, no host, a failure or a
				// cancel.
				return null;
			}

			// Typesafe download from the Designer property
			IDesignerHost anIDesignerHost = DesignerHost;
			IComponentChangeService aCCS = ComponentChangeService;
			PropertyDescriptor aProp = DesigneeControlsDescriptor;

			Control aPopulatedGrid = null;

			// this seems like a mistaken case
			if (anIDesignerHost == null)
			{
				MessageBox.Show("Can't get designer host");
				return null;
			}

			// Use design mode transactions to set up changes to the parent container

			DesignerTransaction aTransaction = anIDesignerHost.CreateTransaction();
			// The transaction and the changing notification start before the grid exists, so a
			// rollback undoes both its creation and its addition to Designee.
			aCCS.OnComponentChanging(Designee, aProp);
			try
			{
				// Create a new PopulatedGrid.
				aPopulatedGrid = 
					(Control)anIDesignerHost.CreateComponent(GridControlType);
				// Default size. FindOpenLocation searches from (8, 8) for a free spot of this
				// size.
				aPopulatedGrid.Size = new Size(240, 180);

				// Compute a new location to add the binding source, if we can determine where
				// it should go without resizing.
				Point aPt = new System.Drawing.Point(8, 8);
				aPt = BindingDesignFns.FindOpenLocation(Designee, aPt, 24, aPopulatedGrid.Size);
			
				// Check if the position where it would go exceeds the designee window.
				// If so, ask the user if they'd like to resize. 
				// In my tests, in VS2002 the resize would not take effect,
				// but still needs to be tested in 2003. Also note that this function may inappropriately size a window
				// if it is in the process of being loaded!
				if (Designee.ClientRectangle.Contains(aPt + new Size(0, aPopulatedGrid.Height)) == false)
				{
					// The test uses the grid's bottom-left corner. Example: at (8, 200) with
					// height 180 it checks (8, 380); with a client area 300 high, the user is
					// offered a client height of 380. Only the height grows.
					if (MessageBox.Show("The Grid Control will not fit on the form.\nShould the container be enlarged?", 
						"Autopopulation", 
						MessageBoxButtons.YesNo,
						MessageBoxIcon.Question) == DialogResult.Yes)
					{
						Designee.ClientSize = 
							new Size(Designee.ClientSize.Width, aPt.Y + aPopulatedGrid.Height);
					}
				}

				aPopulatedGrid.Location = aPt;

				Designee.Controls.Add(aPopulatedGrid);
				// pJustCreated is true here and false when the configuration is re-applied from
				// OnClosing.
				ConfigureGrid(aPopulatedGrid, true);
				aPopulatedGrid.BringToFront();

				// A cancelled name goes through the catch, so the transaction is cancelled as for
				// any failure but no error message is shown.
				if (SetGridName(aPopulatedGrid) == false)
				{
					throw new UserCancelledException();
				}

				AddGridReferences();
	
				aCCS.OnComponentChanged(
					Designee,
					aProp,
					Designee.Controls,
					Designee.Controls
					);
				aTransaction.Commit();
			}
			catch(Exception anEx)
			{
				// Cancelling the transaction removes the half-made grid. Null tells the caller
				// nothing was created.
				aTransaction.Cancel();
				aPopulatedGrid = null;

				if (!(anEx is UserCancelledException))
				{
					MessageBox.Show(
						"Unable to create the GridControl: " + anEx.Message);
				}
			}
			return aPopulatedGrid;
		}

		private void UpdateGridControlSelector()
		{
			// get the type of grid control this declaration handles
			// need to filter the control list.
			// for now, the datasource of this control will be a listconverter
			// with a corresponding filtered list.
			Type aGridType = GridControlType;

			// gets all bindable controls in the designee hierarchy.
			List<Control> aControlSupplierList = 
				BindingDesignFns.GetBindableControls(Designee);

			List<Control> aControlList = new List<Control>();
			// IsInstanceOfType also admits subclasses of GridControlType.
			foreach (Control c in aControlSupplierList)
			{
				// add controls of compatible type
				if (aGridType.IsInstanceOfType(c))
				{
					aControlList.Add(c);
				}
			}

			// create the converter and assign it to the selector combobox.
			ListConverter aConverter = new ListConverter(
				aControlList, Editability.Optional, true, "Name");

			// Binds the combo box to this form's BoundControl property through a converter over
			// the filtered controls.
			new ControlBindingManager(this).Descriptors.Add(
				mGridControlSelectorComboBox,
				"BoundControl",
				aConverter);
		}

		private void CreateGridClickHandler(object pSender, EventArgs pArgs)
		{
			Control aControl = AutopopulateGrid();
			if (aControl != null)
			{
				// The selector is rebuilt first, so the new grid is among its items before it is
				// selected.
				UpdateGridControlSelector();
				mGridControlSelectorComboBox.SelectedValue = aControl;
				BoundControl = aControl;
			}
		}


		#region Windows Form Designer generated code
		private GridBindingControl mGridBindingControl;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.ComboBox mGridControlSelectorComboBox;
		private System.Windows.Forms.Button mCreateGridButton;
		private Control mBoundControl;

		private System.ComponentModel.Container components = null;

		/// <summary>
		/// Marks a user cancel, so the catch in AutopopulateGrid rolls back without an error
		/// message.
		/// </summary>
		private class UserCancelledException : System.Exception
		{
			public UserCancelledException()
			{
			}
		}

		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Code generated by the Forms Designer

		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(GridBindingManagerConfigurationForm));
			this.mGridBindingControl = new FensaFen.UI.WinForms.Design.GridBindingControl();
			this.label1 = new System.Windows.Forms.Label();
			this.mGridControlSelectorComboBox = new System.Windows.Forms.ComboBox();
			this.mCreateGridButton = new System.Windows.Forms.Button();
			this.mSplitContainer.Panel1.SuspendLayout();
			this.mSplitContainer.Panel2.SuspendLayout();
			this.mSplitContainer.SuspendLayout();
			this.mRightGridPanel.SuspendLayout();
			this.SuspendLayout();
			// 
			// mSplitContainer
			// 
			this.mSplitContainer.Location = new System.Drawing.Point(9, 70);
			this.mSplitContainer.Size = new System.Drawing.Size(647, 356);
			// 
			// mTreeView
			// 
			this.mTreeView.LineColor = System.Drawing.Color.Black;
			this.mTreeView.Size = new System.Drawing.Size(160, 336);
			// 
			// mRightGridPanel
			// 
			this.mRightGridPanel.Controls.Add(this.mGridBindingControl);
			this.mRightGridPanel.Size = new System.Drawing.Size(483, 336);
			// 
			// mGridTitleLabel
			// 
			this.mGridTitleLabel.Size = new System.Drawing.Size(270, 13);
			this.mGridTitleLabel.Text = "Drag properties here to configure grid columns";
			// 
			// mGridBindingControl
			// 
			this.mGridBindingControl.Controller = null;
			this.mGridBindingControl.Dock = System.Windows.Forms.DockStyle.Fill;
			this.mGridBindingControl.Location = new System.Drawing.Point(0, 0);
			this.mGridBindingControl.Name = "mGridBindingControl";
			this.mGridBindingControl.Size = new System.Drawing.Size(483, 336);
			this.mGridBindingControl.TabIndex = 0;
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.label1.Location = new System.Drawing.Point(12, 43);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(74, 13);
			this.label1.TabIndex = 23;
			this.label1.Text = "Grid Control";
			// 
			// mGridControlSelectorComboBox
			// 
			this.mGridControlSelectorComboBox.FormattingEnabled = true;
			this.mGridControlSelectorComboBox.Location = new System.Drawing.Point(88, 40);
			this.mGridControlSelectorComboBox.Name = "mGridControlSelectorComboBox";
			this.mGridControlSelectorComboBox.Size = new System.Drawing.Size(152, 21);
			this.mGridControlSelectorComboBox.TabIndex = 24;
			// 
			// mCreateGridButton
			// 
			this.mCreateGridButton.Location = new System.Drawing.Point(265, 40);
			this.mCreateGridButton.Name = "mCreateGridButton";
			this.mCreateGridButton.Size = new System.Drawing.Size(75, 23);
			this.mCreateGridButton.TabIndex = 25;
			this.mCreateGridButton.Text = "Create Grid";
			// 
			// GridBindingManagerConfigurationForm
			// 
			this.ClientSize = new System.Drawing.Size(664, 464);
			this.Controls.Add(this.mGridControlSelectorComboBox);
			this.Controls.Add(this.mCreateGridButton);
			this.Controls.Add(this.label1);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Name = "GridBindingManagerConfigurationForm";
			this.Controls.SetChildIndex(this.label1, 0);
			this.Controls.SetChildIndex(this.mCreateGridButton, 0);
			this.Controls.SetChildIndex(this.mGridControlSelectorComboBox, 0);
			this.Controls.SetChildIndex(this.mSplitContainer, 0);
			this.mSplitContainer.Panel1.ResumeLayout(false);
			this.mSplitContainer.Panel2.ResumeLayout(false);
			this.mSplitContainer.ResumeLayout(false);
			this.mRightGridPanel.ResumeLayout(false);
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		#endregion
		#endregion
	}
}
