/*
 * Shows a two-step picker: assemblies from a caller-supplied list, then the exported types of the
 * chosen assembly, with each list filtered unless its "show all" checkbox is ticked. A pick in the
 * assembly list flows through AssemblyChangedHandler, which rebuilds the type list, and a pick in
 * the type list is stored into SelectedType. RefreshSelectedType pushes SelectedType back into
 * both lists, selecting the assembly first so the type list exists before the type is matched. The
 * handlers share mLastSelectedAssembly and mPreserveSelectedType so that rebuilding a list does
 * not lose the chosen type. Assemblies and SelectedType may be set in either order, because each
 * setter calls RefreshSelectedType.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Reflection;
using System.Security.Principal;
using System.Windows.Forms;
using FensaFen.Persistence;
using FensaFen.Util;

namespace FensaFen.UI.WinForms.Design {

  /// <summary>
  /// Dialog for picking an assembly, then a type from it. Callers set Assemblies and SelectedType,
  /// show the dialog, and read SelectedType back.
  /// </summary>
  public class TypeSelectionForm : System.Windows.Forms.Form {
    private System.Windows.Forms.Label mAssemblyLabel;
    private System.Windows.Forms.ListBox mAssemblyListBox;
    private System.Windows.Forms.Label mTypeLabel;
    private System.Windows.Forms.ListBox mTypeListBox;
    private System.Windows.Forms.CheckBox mAssemblyCheckBox;
    private System.Windows.Forms.CheckBox mTypeCheckBox;
    private System.Windows.Forms.Button button1;
    private System.Windows.Forms.Button button2;
    private System.ComponentModel.Container components = null;

    /// <summary>
    /// Every item must be an Assembly, since PopulateAssemblies casts each one in its foreach.
    /// </summary>
    private System.Collections.IList mAssemblies;
    /// <summary>
    /// May hold a type that neither list shows; RefreshSelectedType then leaves the type list with
    /// no selection.
    /// </summary>
    private System.Type mSelectedType;
    /// <summary>
    /// Last non-null assembly chosen. It stays set when the list loses its selection, so the type
    /// list and label still follow it.
    /// </summary>
    private System.Reflection.Assembly mLastSelectedAssembly;
    /// <summary>
    /// True while code changes the assembly selection itself, so AssemblyChangedHandler keeps
    /// mSelectedType instead of clearing it.
    /// </summary>
    private bool mPreserveSelectedType;
    private string mProjectName;

    /// <summary>
    /// The handlers are attached after InitializeComponent because the controls exist only after it
    /// runs; DisplayMember makes each list show AssemblyAdapter.AssemblyName or Type.Name as its
    /// text.
    /// </summary>
    public TypeSelectionForm() {
      InitializeComponent();

      mAssemblyListBox.DisplayMember = "AssemblyName";
      mAssemblyListBox.SelectedIndexChanged
      += new EventHandler(this.AssemblyChangedHandler);
      mTypeListBox.DisplayMember = "Name";
      mTypeListBox.SelectedIndexChanged
      += new EventHandler(this.TypeChangedHandler);
      mTypeListBox.DoubleClick += new EventHandler(this.TypeDoubleClickHandler);

      mAssemblyCheckBox.CheckedChanged
      += new EventHandler(AssemblyCheckBoxChangedHandler);
      mTypeCheckBox.CheckedChanged
      += new EventHandler(TypeCheckBoxChangedHandler);
    }

    public System.Collections.IList Assemblies {
      get {
        return mAssemblies;
      }
      set {
        // Compared by reference, so changing the contents of the same list does not repopulate.
        // The list must not be null, because PopulateAssemblies enumerates it.
        if (mAssemblies == value)
          return;
        mAssemblies = value;
        PopulateAssemblies();
        // Runs after repopulating so the current type's assembly is reselected in the new list.
        RefreshSelectedType();
      }
    }

    public System.Type SelectedType {
      get {
        return mSelectedType;
      }
      set {
        // The early return also ends the round trip when TypeChangedHandler writes back the type
        // that RefreshSelectedType has just selected.
        if (mSelectedType == value)
          return;
        mSelectedType = value;
        RefreshSelectedType();
      }
    }

    public string ProjectName {
      get {
        return mProjectName;
      }
      set {
        mProjectName = value;

        // A null project name formats as an empty string inside the label.
        mAssemblyLabel.Text = string.Format(
        "Select referenced assembly on project {0}:",
        mProjectName);
      }
    }

    private void AssemblyChangedHandler(object pSender, EventArgs pArgs) {
      Assembly lAssembly = GetSelectedAssembly();
      // A cleared list selection, such as after repopulating, falls back to the last assembly.
      if (lAssembly != null)
        mLastSelectedAssembly = lAssembly;
      else
        lAssembly = mLastSelectedAssembly;

      PopulateTypes(lAssembly);

      string lLabel;

      if (lAssembly != null)
        lLabel = string.Format(
        "Select type from {0}:",
        lAssembly.GetName().Name);
      else
        lLabel = "Select type:";
      mTypeLabel.Text = lLabel;

      // When the user picks another assembly, the chosen type is dropped; programmatic reselection
      // keeps it.
      if (! mPreserveSelectedType)
        mSelectedType = null;
    }

    /// <summary>
    /// Going through the property runs RefreshSelectedType; a list with no selection stores null.
    /// </summary>
    private void TypeChangedHandler(object pSender, EventArgs pArgs) {
      SelectedType = GetSelectedType();
    }

    /// <summary>
    /// Double-click confirms the same way as the OK button.
    /// </summary>
    private void TypeDoubleClickHandler(object pSender, System.EventArgs pArgs) {
      // SelectedType already holds the double-clicked type, because the click selected it first
      // and TypeChangedHandler stored it.
      DialogResult = DialogResult.OK;
      Close();
    }

    private Assembly GetSelectedAssembly() {
      Assembly lAssembly = null;
      // An index of -1 means nothing is selected; the cast holds because PopulateAssemblies adds
      // only AssemblyAdapter items.
      if (this.mAssemblyListBox.SelectedIndex >= 0)
        lAssembly = ((AssemblyAdapter)
                     (mAssemblyListBox.Items[mAssemblyListBox.SelectedIndex])).Assembly;
      return lAssembly;
    }

    private Type GetSelectedType() {
      Type lType = null;
      if (this.mTypeListBox.SelectedIndex >= 0)
        lType = (Type)mTypeListBox.Items[mTypeListBox.SelectedIndex];
      return lType;
    }

    private void AssemblyCheckBoxChangedHandler(object pSender,
    EventArgs pArgs) {
      // Clearing the list drops its selection, so reselect the last assembly without losing the
      // chosen type.
      Type lType = mSelectedType;
      mPreserveSelectedType = true;
      PopulateAssemblies();
      SelectAssembly(mLastSelectedAssembly);
      mPreserveSelectedType = false;
      // Restored by hand because clearing the type list can raise TypeChangedHandler, which sets
      // SelectedType to null; the flag only guards AssemblyChangedHandler.
      mSelectedType = lType;
      RefreshSelectedType();
    }

    private void TypeCheckBoxChangedHandler(object pSender,
    EventArgs pArgs) {
      // Saved for the same reason: PopulateTypes clears the list, and that can raise
      // TypeChangedHandler and null the selection.
      Type lType = mSelectedType;
      Assembly lAssembly = mLastSelectedAssembly;
      PopulateTypes(lAssembly);
      mSelectedType = lType;
      // Reselects the previous type if the new filter still lists it.
      RefreshSelectedType();
    }

    private void PopulateAssemblies() {
      this.mAssemblyListBox.Items.Clear();
      foreach (Assembly lAssembly in mAssemblies) {
        // A ticked box bypasses the filter; for example, an assembly named "FensaFen.Util" is
        // hidden while the box is clear and listed once it is ticked.
        if (mAssemblyCheckBox.Checked || ! FilterOutAssembly(lAssembly))
          this.mAssemblyListBox.Items.Add(new AssemblyAdapter(lAssembly));
      }
    }

    private void PopulateTypes(Assembly pSelectedAssembly) {
      // The list is cleared even for a null assembly, so types from an earlier assembly do not
      // linger.
      mTypeListBox.Items.Clear();
      if (pSelectedAssembly == null)
        return;

      foreach (Type lType in GetTypes(pSelectedAssembly))
        mTypeListBox.Items.Add(lType);
    }

    private System.Collections.IList GetTypes(Assembly pAssembly) {
      System.Collections.ArrayList lList = new System.Collections.ArrayList();
      if (pAssembly == null)
        return lList;

      try {
        // If GetExportedTypes throws, the catch returns an empty list; a throw later in the loop
        // returns the types gathered so far, unsorted.
        Type[] lTypes = pAssembly.GetExportedTypes();
        foreach (Type lType in lTypes) {
          if (mTypeCheckBox.Checked || ! FilterOutType(lType))
            lList.Add(lType);
        }
        // The order comes from TypeComparer.
        lList.Sort(new TypeComparer());
      } catch (Exception) { }
      return lList;
    }

    private bool FilterOutAssembly(Assembly pAssembly) {
      if (pAssembly == null)
        return true;

      // Simple names are compared case-sensitively. Assemblies without a company attribute are
      // kept.
      string lName = pAssembly.GetName().Name;
      if (lName == "EnvDTE")
        return true;
      if (lName == "VSLangProj")
        return true;
      if (lName.StartsWith("FensaFen."))
        return true;

      AssemblyCompanyAttribute lAttr =
        (AssemblyCompanyAttribute)(ReflectionFns.GetAttribute(
             pAssembly, typeof(AssemblyCompanyAttribute)));
      if (lAttr == null)
        return false;
      // For example, a company value of "Microsoft Corporation" hides the assembly.
      if (lAttr.Company.StartsWith("Microsoft"))
        return true;

      return false;
    }

    private bool FilterOutType(Type pType) {
      // Checks run in order and the first match hides the type, so an abstract class is dropped
      // before any later test runs.
      if (pType.IsInterface || pType.IsAbstract)
        return true;
      if (typeof(DataTable).IsAssignableFrom(pType))
        return true;
      if (typeof(IIdentity).IsAssignableFrom(pType))
        return true;
      if (typeof(IIdGenerator).IsAssignableFrom(pType))
        return true;
      if (typeof(IPersistenceLoginManager).IsAssignableFrom(pType))
        return true;
      // Only direct subclasses of Entity are caught here; deeper descendants pass this check.
      if (pType.BaseType == typeof(FensaFen.Persistence.Entity))
        return true;
      // GetProperties() counts public properties only, so types with none are hidden.
      if (pType.GetProperties().Length == 0)
        return true;
      // Nested types are hidden even when they are public.
      if (pType.IsNested)
        return true;
      // Matched by full interface name rather than by a type reference.
      if (pType.GetInterface("FensaFen.Persistence.Server.IAdapterProvider") != null)
        return true;
      if (typeof(EventArgs).IsAssignableFrom(pType))
        return true;
      if (typeof(Delegate).IsAssignableFrom(pType))
        return true;
      if (pType.GetCustomAttributes(
             typeof(GeneratedCodeAttribute), true).Length > 0)
        return true;

      return false;
    }

    /// <summary>
    /// With no type chosen, only the last assembly is reselected and the type selection is cleared.
    /// </summary>
    private void RefreshSelectedType() {
      if (mSelectedType == null) {
        SelectAssembly(mLastSelectedAssembly);
        mTypeListBox.SelectedItem = null;
      } else {
        // Selecting the assembly repopulates the type list through AssemblyChangedHandler, so it
        // must come before SelectType.
        SelectAssembly(mSelectedType.Assembly);
        SelectType(mSelectedType);
      }
    }

    private void SelectAssembly(Assembly pAssembly) {
      if (pAssembly == null)
        return;

      // Only the simple name is compared, so an assembly with the same name but another version
      // still matches.
      string lName = pAssembly.GetName().Name;

      AssemblyAdapter lAdapter = null;
      foreach (AssemblyAdapter lAdapt in mAssemblyListBox.Items) {
        // Matches on simple name, not identity. With no match, the selection is set to null.
        if (lAdapt.AssemblyName == lName) {
          lAdapter = lAdapt;
          break;
        }
      }
      // Setting SelectedItem can raise AssemblyChangedHandler, which would otherwise clear
      // mSelectedType.
      mPreserveSelectedType = true;
      mAssemblyListBox.SelectedItem = lAdapter;
      mPreserveSelectedType = false;
    }

    private void SelectType(Type pType) {
      if (pType == null)
        return;

      // Name excludes the namespace, so types with the same name from different namespaces are
      // treated as equal.
      string lName = pType.Name;

      Type lAdapter = null;
      foreach (Type lAdapt in mTypeListBox.Items) {
        // Only the short Name is compared, so the first listed type with that name wins.
        if (lAdapt.Name == lName) {
          lAdapter = lAdapt;
          break;
        }
      }
      // When no listed type matches, this clears the selection.
      mTypeListBox.SelectedItem = lAdapter;
    }

    protected override void Dispose(bool disposing) {
      if (disposing) {
        if (components != null) {
          components.Dispose();
        }
      }
      base.Dispose(disposing);
    }

    /// <summary>
    /// Sets layout and text only; behaviour is wired in the constructor. Under ShowDialog, the OK
    /// and Cancel buttons close the form through their DialogResult values.
    /// </summary>
    private void InitializeComponent() {
      System.ComponentModel.ComponentResourceManager resources =
      new System.ComponentModel.ComponentResourceManager(typeof(TypeSelectionForm));
      this.mAssemblyLabel = new System.Windows.Forms.Label();
      this.mAssemblyListBox = new System.Windows.Forms.ListBox();
      this.mTypeLabel = new System.Windows.Forms.Label();
      this.mTypeListBox = new System.Windows.Forms.ListBox();
      this.mAssemblyCheckBox = new System.Windows.Forms.CheckBox();
      this.mTypeCheckBox = new System.Windows.Forms.CheckBox();
      this.button1 = new System.Windows.Forms.Button();
      this.button2 = new System.Windows.Forms.Button();
      this.SuspendLayout();

      // mAssemblyLabel
      this.mAssemblyLabel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
        | System.Windows.Forms.AnchorStyles.Right)));
      this.mAssemblyLabel.Location = new System.Drawing.Point(8, 8);
      this.mAssemblyLabel.Name = "mAssemblyLabel";
      this.mAssemblyLabel.Size = new System.Drawing.Size(336, 32);
      this.mAssemblyLabel.TabIndex = 0;
      this.mAssemblyLabel.Text = "Select assembly:";
      this.mAssemblyLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;

      // mAssemblyListBox
      this.mAssemblyListBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
        | System.Windows.Forms.AnchorStyles.Right)));
      this.mAssemblyListBox.Location = new System.Drawing.Point(8, 40);
      this.mAssemblyListBox.Name = "mAssemblyListBox";
      this.mAssemblyListBox.Size = new System.Drawing.Size(336, 95);
      this.mAssemblyListBox.TabIndex = 0;

      // mTypeLabel
      this.mTypeLabel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
        | System.Windows.Forms.AnchorStyles.Right)));
      this.mTypeLabel.Location = new System.Drawing.Point(8, 168);
      this.mTypeLabel.Name = "mTypeLabel";
      this.mTypeLabel.Size = new System.Drawing.Size(336, 32);
      this.mTypeLabel.TabIndex = 2;
      this.mTypeLabel.Text = "Select type:";
      this.mTypeLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;

      // mTypeListBox
      this.mTypeListBox.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
        | System.Windows.Forms.AnchorStyles.Left)
        | System.Windows.Forms.AnchorStyles.Right)));
      this.mTypeListBox.Location = new System.Drawing.Point(8, 200);
      this.mTypeListBox.Name = "mTypeListBox";
      this.mTypeListBox.Size = new System.Drawing.Size(336, 134);
      this.mTypeListBox.TabIndex = 2;

      // mAssemblyCheckBox
      this.mAssemblyCheckBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
        | System.Windows.Forms.AnchorStyles.Right)));
      this.mAssemblyCheckBox.Location = new System.Drawing.Point(8, 136);
      this.mAssemblyCheckBox.Name = "mAssemblyCheckBox";
      this.mAssemblyCheckBox.Size = new System.Drawing.Size(336, 24);
      this.mAssemblyCheckBox.TabIndex = 1;
      this.mAssemblyCheckBox.Text = "Show all referenced assemblies";

      // mTypeCheckBox
      this.mTypeCheckBox.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
      this.mTypeCheckBox.Location = new System.Drawing.Point(8, 336);
      this.mTypeCheckBox.Name = "mTypeCheckBox";
      this.mTypeCheckBox.Size = new System.Drawing.Size(336, 24);
      this.mTypeCheckBox.TabIndex = 3;
      this.mTypeCheckBox.Text = "Show all types";

      // button1
      this.button1.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
      this.button1.DialogResult = System.Windows.Forms.DialogResult.OK;
      this.button1.Location = new System.Drawing.Point(184, 360);
      this.button1.Name = "button1";
      this.button1.Size = new System.Drawing.Size(75, 23);
      this.button1.TabIndex = 4;
      this.button1.Text = "Ok";

      // button2
      this.button2.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
      this.button2.DialogResult = System.Windows.Forms.DialogResult.Cancel;
      this.button2.Location = new System.Drawing.Point(264, 360);
      this.button2.Name = "button2";
      this.button2.Size = new System.Drawing.Size(75, 23);
      this.button2.TabIndex = 5;
      this.button2.Text = "Cancel";

      // TypeSelectionForm
      this.ClientSize = new System.Drawing.Size(352, 390);
      this.Controls.Add(this.button2);
      this.Controls.Add(this.button1);
      this.Controls.Add(this.mAssemblyListBox);
      this.Controls.Add(this.mTypeListBox);
      this.Controls.Add(this.mTypeCheckBox);
      this.Controls.Add(this.mAssemblyCheckBox);
      this.Controls.Add(this.mTypeLabel);
      this.Controls.Add(this.mAssemblyLabel);
      this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
      this.MaximizeBox = false;
      this.MinimizeBox = false;
      this.Name = "TypeSelectionForm";
      this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Show;
      this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
      this.Text = "Bind to which object type?";
      this.ResumeLayout(false);
    }

    //-------- Inner class ---------
    private class AssemblyAdapter {
      /// <summary>
      /// Wraps an assembly so the list box can display it through the AssemblyName property named
      /// as its DisplayMember.
      /// </summary>
      private Assembly mAssembly;

      public AssemblyAdapter(Assembly pAssembly) {
        mAssembly = pAssembly;
      }

      public string AssemblyName {
        get {
          return mAssembly.GetName().Name;
        }
      }

      public Assembly Assembly {
        get {
          return mAssembly;
        }
      }
    }
  }
}
