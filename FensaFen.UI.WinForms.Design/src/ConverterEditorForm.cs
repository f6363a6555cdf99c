/*
 * Shows an IDataConverter in a PropertyGrid inside a modal dialog. The constructor subscribes to
 * the converter's PropertyChanged, so the converter must implement INotifyPropertyChanged. Each
 * change refreshes the grid and re-evaluates the "Create List" button, which is shown only for a
 * ListConverter. That button creates a BindingSource through the IDesignerHost obtained from
 * ServiceProvider, so ServiceProvider must be set before the button is clicked. Closing can warn
 * about DisplayMember, and OnClosed clears DataConverter to detach the handler.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Windows.Forms;
using System.Drawing;

using FensaFen.UI;

namespace FensaFen.UI.WinForms.Design
{
	public class ConverterEditorForm : Form
	{
		private System.ComponentModel.Container components;
		private Button mOkButton;
		private PropertyGrid mPropertyGrid;
		private Button mCreateListButton;
		private IServiceProvider mServiceProvider;

		public ConverterEditorForm(IDataConverter pConverter)
		{
			InitializeComponent();
			DataConverter = pConverter;

			// the form will monitor changes to the underlying converter,
			// so that it can update the create list button.
			INotifyPropertyChanged aNotification = (INotifyPropertyChanged)pConverter;
			aNotification.PropertyChanged += 
				new PropertyChangedEventHandler(ConverterPropertyChangedHandler);

			mCreateListButton.Click += new EventHandler(CreateListButtonClickHandler);

		}

		#region Public Interface

		public IDataConverter DataConverter
		{
			get
			{
				return mPropertyGrid.SelectedObject as IDataConverter;
			}
			set
			{
				// The grid still holds the previous converter here, so its handler is removed
				// before the grid switches; at construction this is null and nothing is removed.
				if (DataConverter != null)
				{
					INotifyPropertyChanged anOldNotifier = (INotifyPropertyChanged)DataConverter;
					anOldNotifier.PropertyChanged -=
						new PropertyChangedEventHandler(ConverterPropertyChangedHandler);
				}

				mPropertyGrid.SelectedObject = value;
				// The button is visible for any ListConverter but enabled only while
				// EnableCreateListButton allows it.
				mCreateListButton.Visible = (value is ListConverter);
				mCreateListButton.Enabled = EnableCreateListButton;
			}
		}

		// so the propertygrid can figure out what kind of properties
		// it is dealing with
		public IServiceProvider ServiceProvider
		{
			get
			{
				return mServiceProvider;
			}
			set
			{
				mServiceProvider = value;
				// The PropertyGrid finds editors and design services through its Site, so the
				// adapter forwards every GetService call to this provider.
				mPropertyGrid.Site = new SiteAdapter(mServiceProvider);
			}
		}

		#endregion

		#region Private Interface

		private void ConverterPropertyChangedHandler(Object pSender, PropertyChangedEventArgs pArgs)
		{
			mPropertyGrid.Refresh();

			mCreateListButton.Enabled = EnableCreateListButton;
		}

		private void CreateListButtonClickHandler(Object pSender, EventArgs pArgs)
		{
			IDesignerHost anIDesignerHost = (IDesignerHost)
				ServiceProvider.GetService(typeof(IDesignerHost));
			// Creating the component inside a transaction lets Cancel undo it if the user
			// dismisses the name dialog.
			DesignerTransaction aTransaction = anIDesignerHost.CreateTransaction();
			BindingSource aComponent = 
				(BindingSource)anIDesignerHost.CreateComponent(typeof(BindingSource));

			ComponentNameForm aForm = new ComponentNameForm();
			aForm.Text = "BindingSource Name";
			aForm.LabelText = "ListSource Name";
			// Starts from the name the designer host gave the new component.
			aForm.ComponentName = aComponent.Site.Name;
			if (aForm.ShowDialog(this) == DialogResult.Cancel)
			{
				aTransaction.Cancel();
				return;
			}

			aComponent.Site.Name = aForm.ComponentName;

			aTransaction.Commit();

			// this will cause a changed notification
			// which will trigger a call to ConverterPropertyChangedHandler
			((ListConverter)DataConverter).ListSource = aComponent;
		}

		/// <summary>
		/// True only for a ListConverter whose List is not a sited BindingSource. A null List, a
		/// list that is not a BindingSource, or a BindingSource with no Site gives true; a
		/// BindingSource already in the designer container gives false.
		/// </summary>
		private bool EnableCreateListButton
		{
			get
			{
				if (DataConverter is ListConverter)
				{
					BindingSource aCandidate = ((ListConverter)DataConverter).List as BindingSource;
					if (aCandidate == null)
					{
						return true;
					}
					if (aCandidate.Site == null)
					{
						return true;
					}
				}
				return false;
			}
		}

		protected override void OnClosing(CancelEventArgs pArgs)
		{
			base.OnClosing (pArgs);

			// if DataType warning takes place, cancel message
			if (DataConverter is ListConverter)
			{
				ListConverter lc = (ListConverter)DataConverter;
				// With DisplayMember "__Self", a DataType of string raises no warning, while a
				// class type does. The default button is No, so pressing Enter keeps the form
				// open.
				if (lc.DisplayMember == "__Self" && ShouldUseDisplayMember(lc.DataType))
				{
					string aWarning = string.Format(
						"In order to display items of type {0} in a ComboBox-style control,\nthe DisplayMember should be set to a property of {0}.\nDo you still wish to close the form?",
						lc.DataType.Name);

					if (MessageBox.Show(
						this,
						aWarning,
						"Close form?",
						MessageBoxButtons.YesNo,
						MessageBoxIcon.Warning,
						MessageBoxDefaultButton.Button2) == DialogResult.No)
					{
						pArgs.Cancel = true;
					}
				}
			}
		}

		// the rule for displaymember: any class other than string
		// should have a DisplayMember set.
		private bool ShouldUseDisplayMember(Type pType)
		{
			// Null, enum, value and string types return false; any other reference type returns
			// true.
			if (pType == null)
			{
				return false;
			}
			if (pType.IsEnum)
			{
				return false;
			}
			if (pType.IsValueType)
			{
				return false;
			}
			if (typeof(string).IsAssignableFrom(pType))
			{
				return false;
			}
			return true;
		}

		protected override void OnClosed(EventArgs pArgs)
		{
			// Setting null removes the PropertyChanged handler from the current converter and
			// empties the grid.
			base.OnClosed (pArgs);

			// remove event handlers
			DataConverter = null;
		}

		 /// Clean up any resources being used.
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

		 #endregion

		 #region Windows Form Designer generated code

		 /// Required method for Designer support - do not modify
		 /// the contents of this method with the code editor.
		 private void InitializeComponent()
		 {
			 System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ConverterEditorForm));
			 this.mPropertyGrid = new System.Windows.Forms.PropertyGrid();
			 this.mOkButton = new System.Windows.Forms.Button();
			 this.mCreateListButton = new System.Windows.Forms.Button();
			 this.SuspendLayout();
			 // 
			 // mPropertyGrid
			 // 
			 this.mPropertyGrid.Anchor = (System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				 | System.Windows.Forms.AnchorStyles.Left) 
				 | System.Windows.Forms.AnchorStyles.Right);
			 this.mPropertyGrid.LineColor = System.Drawing.SystemColors.ScrollBar;
			 this.mPropertyGrid.Location = new System.Drawing.Point(0, 0);
			 this.mPropertyGrid.Name = "mPropertyGrid";
			 this.mPropertyGrid.Size = new System.Drawing.Size(312, 292);
			 this.mPropertyGrid.TabIndex = 0;
			 this.mPropertyGrid.ToolbarVisible = false;
			 // 
			 // mOkButton
			 // 
			 this.mOkButton.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right);
			 this.mOkButton.DialogResult = System.Windows.Forms.DialogResult.OK;
			 this.mOkButton.Location = new System.Drawing.Point(232, 298);
			 this.mOkButton.Name = "mOkButton";
			 this.mOkButton.Size = new System.Drawing.Size(75, 23);
			 this.mOkButton.TabIndex = 2;
			 this.mOkButton.Text = "Ok";
			 // 
			 // mCreateListButton
			 // 
			 this.mCreateListButton.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right);
			 this.mCreateListButton.Location = new System.Drawing.Point(140, 298);
			 this.mCreateListButton.Name = "mCreateListButton";
			 this.mCreateListButton.Size = new System.Drawing.Size(80, 23);
			 this.mCreateListButton.TabIndex = 1;
			 this.mCreateListButton.Text = "Create List";
			 // 
			 // ConverterEditorForm
			 // 
			 this.AcceptButton = this.mOkButton;
			 this.ClientSize = new System.Drawing.Size(312, 326);
			 this.ControlBox = false;
			 this.Controls.Add(this.mCreateListButton);
			 this.Controls.Add(this.mOkButton);
			 this.Controls.Add(this.mPropertyGrid);
			 this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			 this.MaximizeBox = false;
			 this.MinimizeBox = false;
			 this.Name = "ConverterEditorForm";
			 this.ShowInTaskbar = false;
			 this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
			 this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			 this.Text = "Converter Editor Form";
			 this.ResumeLayout(false);

		 }

		 #endregion

		 /// <summary>
		 /// A minimal ISite with no component or container that always reports design mode, returns
		 /// an empty Name and ignores writes to it. GetService returns null when no provider was
		 /// given.
		 /// </summary>
		 private class SiteAdapter : ISite, IServiceProvider
		 {
			 public SiteAdapter(IServiceProvider pProvider)
			 {
				 mServiceProvider = pProvider;
			 }

			 public object GetService(Type pServiceType)
			 {
				 if (mServiceProvider != null)
				 {
					 return mServiceProvider.GetService(pServiceType);
				 }
				 return null;
			 }

			 public IComponent Component
			 {
				 get
				 {
					 return null;
				 }
			 }

			 public IContainer Container
			 {
				 get
				 {
					 return null;
				 }
			 }

			 public bool DesignMode
			 {
				 get
				 {
					 return true;
				 }
			 }

			 public string Name
			 {
				 get
				 {
					 return System.String.Empty;
				 }
				 set
				 {
				 }
			 }

			 private IServiceProvider mServiceProvider;
		 }

	}
}
