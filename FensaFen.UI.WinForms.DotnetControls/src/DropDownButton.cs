/*
 * A button that swaps between two 13x13 images from its image list: index 0 while up, and index 1
 * while the mouse button is held down on it.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Resources;

namespace FensaFen.UI.WinForms.DotnetControls
{
	[ToolboxItem(false)]
	internal class DropDownButton : System.Windows.Forms.Button
	{
		#region Class Members
		private System.Windows.Forms.ImageList mImageList;
		protected int mUpImageIndex;
		protected int mDownImageIndex;
		private System.ComponentModel.IContainer components;
		#endregion

		#region Construction and Initialization
		/// <summary>
		/// InitializeComponent must run first so the image list exists before ImageIndex is set.
		/// </summary>
		public DropDownButton()
		{
			InitializeComponent();
			this.mUpImageIndex = 0;
			this.mDownImageIndex = 1;
			this.ImageIndex = this.mUpImageIndex;

			this.MouseDown += new MouseEventHandler(MouseDownHandler);
			this.MouseUp   += new MouseEventHandler(MouseUpHandler);
            this.MouseLeave += new System.EventHandler(MouseLeaveHandler);
		}

        #endregion

		#region Event Handlers
		protected void MouseDownHandler(object pSender, MouseEventArgs pArgs)
		{
			this.ImageIndex = this.mDownImageIndex;
		}
		protected void MouseUpHandler(object pSender, MouseEventArgs pArgs)
		{
			this.ImageIndex = this.mUpImageIndex;
		}
        /// <summary>
        /// Leaving the button restores the up image even while the mouse button is still held.
        /// </summary>
        protected void MouseLeaveHandler(object pSender, EventArgs pArgs)
        {
            this.ImageIndex = this.mUpImageIndex;
        }

#endregion

		#region Component Designer generated code
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			ResourceManager resources = new ResourceManager(typeof(DropDownButton));
			this.mImageList = new System.Windows.Forms.ImageList(this.components);
			// 
			// mImageList
			// 
			this.mImageList.ColorDepth = System.Windows.Forms.ColorDepth.Depth24Bit;
			this.mImageList.ImageSize = new System.Drawing.Size(13, 13);
			this.mImageList.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("mImageList.ImageStream")));
			this.mImageList.TransparentColor = System.Drawing.Color.White;
			// 
			// DropDownButton
			// 
			this.ImageList = this.mImageList;
		}
		#endregion
	}
}
