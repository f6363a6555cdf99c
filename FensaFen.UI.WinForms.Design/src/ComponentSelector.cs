/*
 * List control for picking a component. The Components setter lists the site names of the
 * components whose type matches the one given to the constructor, followed by the display names of
 * extra entries registered with AddAdditionalComponent. Selecting a list entry maps the string
 * back to a component and raises SelectedComponentChanged. Additional entries must be registered
 * before Components is set, because the list is built only in that setter.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;

namespace FensaFen.UI.WinForms.Design {
  /// <summary>
  /// Summary description for ComponentSelector.
  /// </summary>
  [ToolboxItem(false)]
  public class ComponentSelector : System.Windows.Forms.UserControl {
    private System.ComponentModel.IComponent mSelectedComponent;
    private System.Windows.Forms.ListBox mListBox;
    public event EventHandler SelectedComponentChanged;

    /// <summary> 
    /// Required designer variable.
    /// </summary>
    private System.ComponentModel.Container components = null;

    /// <summary>
    /// IsInstanceOfType is used with pType, so subclasses and implementers of pType are listed too.
    /// </summary>
    public ComponentSelector(Type pType) {
      // This call is required by the Windows.Forms Designer.
      InitializeComponent();
      mType = pType;

      mListBox.SelectedIndexChanged += new EventHandler(this.ListBoxSelectedIndexChanged);
    }

    /// <summary>
    /// The setter only stores the value; it neither changes the list selection nor raises
    /// SelectedComponentChanged.
    /// </summary>
    public IComponent SelectedComponent {
      get {
        return mSelectedComponent;
      }
      set {
        mSelectedComponent = value;
      }
    }
    public ICollection Components {
      get { 
        return mComponents;
      }
      set {
        // The elements are copied into the control's own ArrayList, which the getter returns. A
        // null value makes AddRange throw.
        mComponents.Clear();
        mComponents.AddRange(value);
        mListBox.Items.Clear();
        foreach(IComponent comp in mComponents) {
          if (mType.IsInstanceOfType(comp)) {
            // Every listed component must have a Site, because its Site.Name is read directly.
            mListBox.Items.Add(comp.Site.Name);
          }
        }

        foreach(string s in mAdditionalComponents.Keys) {
          mListBox.Items.Add(s);
        }
      }
    }

    public void AddAdditionalComponent(string pDisplayName, IComponent pComponent) {
      // The Hashtable rejects a duplicate display name with an ArgumentException.
      mAdditionalComponents.Add(pDisplayName, pComponent);
    }

    private void ListBoxSelectedIndexChanged(object pSender, EventArgs pArgs) {
      string selectedString = null;
      if (mListBox.SelectedIndex >= 0) {
        selectedString = (string) mListBox.Items[mListBox.SelectedIndex];
      }

      mSelectedComponent = null;
      // The loop checks every component in Components, including those not listed for mType, and
      // reads Site.Name on each.
      foreach(IComponent comp in Components) {
        if (comp.Site.Name == selectedString) {
          mSelectedComponent = comp;
        }
      }
      // Additional entries are checked last, so a display name equal to a component's site name
      // resolves to the additional component. With no selection, the result stays null.
      foreach(string s in mAdditionalComponents.Keys) {
        if (s == selectedString) {
          mSelectedComponent = (IComponent) mAdditionalComponents[s];
        }
      }

      if (SelectedComponentChanged != null) {
        SelectedComponentChanged(this, EventArgs.Empty);
      }
    }

    /// <summary> 
    /// Clean up any resources being used.
    /// </summary>
    protected override void Dispose( bool disposing ) {
      if( disposing ) {
        if(components != null) {
          components.Dispose();
        }
      }
      base.Dispose( disposing );
    }

    #region Component Designer generated code
    /// <summary> 
    /// Required method for Designer support - do not modify 
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent() {
      this.mListBox = new System.Windows.Forms.ListBox();
      this.SuspendLayout();
      // 
      // mListBox
      // 
      this.mListBox.BorderStyle = System.Windows.Forms.BorderStyle.None;
      this.mListBox.Dock = System.Windows.Forms.DockStyle.Fill;
      this.mListBox.IntegralHeight = false;
      this.mListBox.Name = "mListBox";
      this.mListBox.Size = new System.Drawing.Size(50, 100);
      this.mListBox.TabIndex = 0;
      // 
      // ComponentSelector
      // 
      this.Controls.AddRange(new System.Windows.Forms.Control[] {
                                                                  this.mListBox});
      this.Name = "ComponentSelector";
      this.Size = new System.Drawing.Size(50, 100);
      this.ResumeLayout(false);

    }
    #endregion
    /// <summary>
    /// mAdditionalComponents maps each display name to its component, and mType is fixed by the
    /// constructor.
    /// </summary>
    private ArrayList       mComponents = new ArrayList();
    private IDictionary     mAdditionalComponents = new Hashtable();
    private Type            mType;
  }
}
