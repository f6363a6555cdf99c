/*
 * Keeps a tool window positioned directly below a controller control. The form follows
 * LocationChanged on the controller and on its top-level form, and re-evaluates its owner when the
 * controller's parent changes. The Contents control always fills the client area, and Escape
 * pressed in it hides the form. Placement starts from the controller's bottom-left corner in
 * screen coordinates, adds LocationOffset, and corrects by DesktopOriginOffset, so the client area
 * rather than the window frame lands there.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace FensaFen.UI.WinForms.DotnetControls
{
    /// <summary>
    /// Descendent of Form that serves as a popup dialog box to
    /// provide behavior similar to Explorer's drop-down edit fields.
    /// </summary>
    public class DropDownForm : Form
    {
        private Control mController;
        private Control mContents;
        private Size mLocationOffset = new Size(0, 0) ;

        private EventHandler mAncestorLocationChangedHandler;
        private EventHandler mAncestorParentChangedHandler;
        private KeyEventHandler mContentsKeyDownHandler;

        public DropDownForm()
        {
            // A manual start position leaves placement to UpdateLocation. With no control box and
            // no taskbar entry, the form behaves as a popup.
            this.StartPosition = FormStartPosition.Manual;
            this.FormBorderStyle = FormBorderStyle.FixedToolWindow;
            this.MinimizeBox = false;
            this.MaximizeBox = false;
            this.ControlBox = false;
            this.ShowInTaskbar = false;

            // The handlers are created once and kept, so the same instances are attached and
            // detached as the controller, contents and owner change.
            mAncestorLocationChangedHandler = new EventHandler(AncestorLocationChangedHandler);
            mAncestorParentChangedHandler = new EventHandler(AncestorParentChangedHandler);
            mContentsKeyDownHandler = new KeyEventHandler(ContentsKeyDownHandler);
        }

        public virtual Control Controller {
            get {return mController;}
            set {
                if (mController != value){
                    if (mController != null) {
                        mController.ParentChanged -= mAncestorParentChangedHandler;
                        mController.LocationChanged -= mAncestorLocationChangedHandler;
                    }

                    mController = value;

                    // A new controller triggers an owner check, which also repositions the form
                    // whenever the owner differs.
                    if (mController != null) {
                        mController.ParentChanged += mAncestorParentChangedHandler;
                        mController.LocationChanged += mAncestorLocationChangedHandler;
                        this.UpdateOwner();
                    }
                }
            }
        }

        public virtual Control Contents {
            get {return mContents;}
            set {
                if (mContents != value){
                    if (mContents != null) {
                        this.Controls.Remove(mContents);
                        mContents.KeyDown -= mContentsKeyDownHandler;
                    }

                    mContents = value;

                    if (mContents != null) {
                        // New contents are placed at the origin and sized to the client area;
                        // OnResize keeps them that size.
                        mContents.Location = new Point(0,0);
                        mContents.Size = this.ClientSize;
                        mContents.KeyDown += mContentsKeyDownHandler;

                        this.Controls.Add(mContents);
                    }
                }
            }
        }

        public Size LocationOffset {
            get {return mLocationOffset;}
            set {
                if (mLocationOffset != value) {
                    mLocationOffset = value;
                    this.UpdateLocation();
                }
            }
        }

        protected virtual void UpdateOwner() {
            if (mController == null) return;
            // The owner is the controller's top-level control, cast to Form. OnOwnerChanged runs
            // only when that differs from the current Owner.
            Form owner = (Form)mController.TopLevelControl;
            if (this.Owner != owner) this.OnOwnerChanged(EventArgs.Empty);
        }

        protected virtual void UpdateLocation() {
            if (mController != null) {
                // Screen point of the controller's bottom-left corner.
                Point location = mController.PointToScreen(new Point(0, mController.Height));
                this.DesktopLocation = location + this.LocationOffset + this.DesktopOriginOffset;
            }
        }

        protected virtual void OnOwnerChanged(EventArgs pArgs) {
            // Moves the LocationChanged subscription from the old owner to the new one, so moving
            // the owning form drags the drop-down along with it.
            if (this.Owner != null) this.Owner.LocationChanged -= mAncestorLocationChangedHandler;
            this.Owner = (Form)mController.TopLevelControl;
            if (this.Owner != null) {
                this.Owner.LocationChanged += mAncestorLocationChangedHandler;
                this.UpdateLocation();
            }
        }

        /// <summary>
        /// The difference between the window's desktop location and its client origin on screen.
        /// For example, a window at desktop (100,100) whose client origin is at screen (104,127)
        /// gives (-4,-27). With a controller corner at (300,400), DesktopLocation becomes (296,373)
        /// and the client area starts at (300,400).
        /// </summary>
        protected Size DesktopOriginOffset {
            get { 
                return ((Size)this.DesktopLocation) 
                    - ((Size)this.PointToScreen(new Point(0,0))); 
            }
        }

        protected override void OnVisibleChanged(EventArgs pArgs) {
            base.OnVisibleChanged(pArgs);

            // Each time the form is shown, it re-checks the owner and moves under the controller,
            // covering any moves made while it was hidden.
            if (this.Visible) {
                this.UpdateOwner();
                this.UpdateLocation();
            }
        }

        protected override void OnResize(EventArgs pArgs) {
            base.OnResize(pArgs);
            if (this.Contents != null) this.Contents.Size = this.ClientSize;
        }

        protected virtual void AncestorLocationChangedHandler(object pSender, EventArgs pArgs) {
            this.UpdateLocation();
        }

        protected virtual void AncestorParentChangedHandler(object pSender, EventArgs pArgs) {
            this.UpdateOwner();
        }

        protected virtual void ContentsKeyDownHandler(object pSender, KeyEventArgs pArgs) {
            // Escape hides the form rather than closing it, so it can be shown again.
            if(pArgs.KeyCode == Keys.Escape) {
                this.Hide();
            }
        }
    }
}
