using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Windows.Forms;
using System.Windows.Forms.Design;
using System.Drawing.Design;

namespace FensaFen.UI.WinForms.Design
{
	/// <summary>
	/// Drop-down editor that picks a BindingSource from the designed container.
	/// </summary>
	internal class BindingSourceUITypeEditor : UITypeEditor
	{
		public BindingSourceUITypeEditor()
		{
			mSelector = new ComponentSelector(typeof(BindingSource));
			// "(none)" is backed by a placeholder BindingSource that belongs to no container; it reads back as null.
			mNone = new BindingSource();
			mSelector.AddAdditionalComponent(
				"(none)",
				mNone);
			mSelector.SelectedComponentChanged +=
				new EventHandler(SelectedComponentChangedHandler);
		}

		public override object EditValue(
			ITypeDescriptorContext pContext,
			IServiceProvider pProvider,
			object pValue)
		{
			// note that the ITypeDescriptorContext can return nulls,
			// so it may not be possible to set the componentchange service changed handler.
			// this is being called through a formatting call so 
			// we must check the context instance to return the value
			if (pContext != null && pContext.Instance != null && pProvider != null)
			{
				mEditorService = (IWindowsFormsEditorService)
					pProvider.GetService(typeof(IWindowsFormsEditorService));
				IDesignerHost anIDesignerHost = (IDesignerHost)
					pProvider.GetService(typeof(IDesignerHost));

				if (mEditorService != null && anIDesignerHost != null)
				{
					mSelector.Components = anIDesignerHost.Container.Components;
					// pValue must be null or an IComponent, or the cast throws.
					mSelector.SelectedComponent = (IComponent)pValue;
					mEditorService.DropDownControl(mSelector);
					pValue = mSelector.SelectedComponent == mNone ? null : mSelector.SelectedComponent;
				}

			}

			return pValue;
		}

		private void SelectedComponentChangedHandler(object pSender, EventArgs pArgs)
		{
			// Any pick closes the drop-down, so DropDownControl returns and the choice is read
			// back.
			mEditorService.CloseDropDown();
		}

		public override UITypeEditorEditStyle GetEditStyle(
			ITypeDescriptorContext pContext)
		{      
			if (pContext != null && pContext.Instance != null)
			{
				return UITypeEditorEditStyle.DropDown;
			}
			else
			{
				return base.GetEditStyle (pContext);
			}
		}


		private IWindowsFormsEditorService mEditorService;
		private ComponentSelector mSelector;
		private BindingSource mNone;
	}





}
