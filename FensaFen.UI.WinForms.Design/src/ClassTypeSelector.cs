/*
 * User control for choosing a public type. A combo box lists assemblies from the Assemblies list,
 * and a list box lists the exported types of the chosen assembly. Picking an assembly refills the
 * type list, and picking a type sets SelectedType, which raises SelectedTypeChanged. Setting
 * SelectedType or Assemblies from code runs the reverse path in ReflectSelectedTypeChanged, which
 * selects the matching assembly and type by name. Two check boxes turn off the filters that hide
 * tool and framework assemblies and also data-table, persistence-entity and property-less types.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.Data;
using System.Drawing;
using System.Windows.Forms;

using FensaFen.Util;

namespace FensaFen.UI.WinForms.Design {
  /// <summary>
  /// Summary description for ClassTypeSelector.
  /// </summary>
  [ToolboxItem(false)]
  public class ClassTypeSelector : System.Windows.Forms.UserControl {
    /// <summary>
    /// Wraps an Assembly so that the combo box, whose DisplayMember is "AssemblyName", shows the
    /// assembly's simple name while keeping the Assembly for lookup.
    /// </summary>
    private class AssemblyAdapter {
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
    private System.Windows.Forms.ComboBox mComboBox;
    private System.Windows.Forms.Label mComboBoxLabel;
    private System.Windows.Forms.Label mListBoxLabel;
    private System.Windows.Forms.ListBox mListBox;
    private System.Windows.Forms.CheckBox mShowAllAssembliesCheckBox;
    private System.Windows.Forms.CheckBox mShowAllTypesCheckBox;

    /// <summary> 
    /// Required designer variable.
    /// </summary>
    private System.ComponentModel.Container components = null;

    /// <summary>
    /// A public delegate field rather than an event. It is invoked only after the lists have been
    /// brought in line with the new type.
    /// </summary>
    public EventHandler SelectedTypeChanged;

    /// <summary>
    /// Each element is cast to Assembly when the combo box is filled, so the list must hold only
    /// Assembly objects (null entries are filtered out unless show-all is checked).
    /// </summary>
    private IList mAssemblies;
    private Type mSelectedType;

    /// <summary>
    /// Set while the assembly combo is being rebuilt, so that any list box selection changes caused
    /// by the rebuild do not write back into SelectedType.
    /// </summary>
    private bool mSuppressTypeChanged;

    /// <summary>
    /// An empty array gives a control with nothing to pick until Assemblies is set.
    /// </summary>
    public ClassTypeSelector() : this (new Assembly[0]) {
    }
    public ClassTypeSelector(IList pAssemblies) {
      // This call is required by the Windows.Forms Designer.
      InitializeComponent();

      // This runs before the handlers below are attached, so the first fill and sync call none of
      // this class's handlers.
      Assemblies = pAssemblies;

      mComboBox.DisplayMember = "AssemblyName";
      mComboBox.SelectedValueChanged += new EventHandler(this.AssemblyChangedHandler);

      mListBox.DisplayMember = "Name";
      mListBox.SelectedIndexChanged += new EventHandler(this.TypeChangedHandler);

      mShowAllAssembliesCheckBox.CheckedChanged += new EventHandler(this.ShowAllAssembliesChangedHandler);
      mShowAllTypesCheckBox.CheckedChanged += new EventHandler(this.ShowAllTypesChangedHandler);
    }
    public IList Assemblies {
      get {
        return mAssemblies;
      }
      set {
        // The check compares references, so assigning the same list instance again does nothing,
        // even if its contents have changed.
        if (mAssemblies == value) {
          return;
        }
        mAssemblies = value;
        PopulateAssemblies();
        // Re-applies the current SelectedType to the rebuilt combo box.
        ReflectSelectedTypeChanged();
      }
    }
    public Type SelectedType {
      get {
        return mSelectedType;
      }
      set {
        // An unchanged value returns early, so no re-sync happens and no SelectedTypeChanged is
        // raised.
        if (mSelectedType == value) {
          return;
        }
        mSelectedType = value;
        OnSelectedTypeChanged(EventArgs.Empty);
      }
    }
    protected void OnSelectedTypeChanged(EventArgs pArgs) {
      // The lists are synced before listeners are told, so a handler that inspects the control
      // sees selections that match the new type.
      ReflectSelectedTypeChanged();
      if (SelectedTypeChanged != null) {
        SelectedTypeChanged(this, EventArgs.Empty);
      }
    }

    private void TypeChangedHandler(object pSender, EventArgs pArgs) {
      if (mSuppressTypeChanged) {
        return;
      }

      if (mListBox.SelectedIndex >= 0) {
        // The list box holds Type objects directly, so the selected item is the type itself.
        SelectedType = (Type) mListBox.Items[mListBox.SelectedIndex];
      }
      else {
        SelectedType = null;
      }
    }
    private void AssemblyChangedHandler(object pSender, EventArgs pArgs) {
      Assembly selectedAssembly = GetSelectedAssembly();
      PopulateTypes(selectedAssembly);
    }
    private Assembly GetSelectedAssembly() {
      Assembly selectedAssembly = null;
      if (mComboBox.SelectedIndex >= 0) {
        selectedAssembly = ((AssemblyAdapter) (mComboBox.Items[mComboBox.SelectedIndex])).Assembly;
      }
      return selectedAssembly;
    }
    /// <summary>
    /// Returns an empty list for a null assembly. Only exported types are considered, and they are
    /// filtered unless "Show all types" is checked, then sorted with TypeComparer. If reflection
    /// throws partway through, the types gathered so far are returned unsorted.
    /// </summary>
    private IList GetTypes(Assembly pAssembly) {
      List<Type> types = new List<Type>();
      if (pAssembly == null) {
        return types;
      }

      try {
        foreach (Type t in pAssembly.GetExportedTypes()) {
          if (mShowAllTypesCheckBox.Checked || !FilterOutType(t)) {
            types.Add(t);
          }
        }
        types.Sort(new TypeComparer());
      } catch(Exception) {
        // this can happen if you attempt to reflect over a type defined as a vb.net protected
        // shared class within a non-internal module
      }
      return types;
    }

    private void ShowAllAssembliesChangedHandler(object pSender, EventArgs pArgs) {
      // The flag is raised only around the rebuild and cleared right after it.
      mSuppressTypeChanged = true;
      PopulateAssemblies();
      mSuppressTypeChanged = false;
    }
    private void ShowAllTypesChangedHandler(object pSender, EventArgs pArgs) {
      // The type filter affects only the list box, so only the current assembly's types are
      // reloaded.
      Assembly selectedAssembly = GetSelectedAssembly();
      PopulateTypes(selectedAssembly);
    }
    /// <summary>
    /// Hides null, EnvDTE, VSLangProj, and names starting with "FensaFen.", plus any assembly whose
    /// company attribute starts with Microsoft or FensaFen. Assemblies without a company attribute
    /// are kept.
    /// </summary>
    private bool FilterOutAssembly(Assembly pAssembly) {
      if (pAssembly == null) {
        return true;
      }

      // Example: an assembly named "FensaFen.UI" is hidden by the prefix check, while
      // "FensaFenTools" passes it and is hidden only if its company attribute starts with
      // FensaFen.
      string str = pAssembly.GetName().Name;
      if (str == "EnvDTE") {
        return true;
      }
      else if (str == "VSLangProj") {
        return true;
      }
      else if (str.StartsWith("FensaFen.")) {
        return true;
      }

      AssemblyCompanyAttribute companyAttr = (AssemblyCompanyAttribute) ReflectionFns.GetAttribute(pAssembly, typeof(AssemblyCompanyAttribute));
      if (companyAttr == null) {
        return false;
      }
      if (companyAttr.Company.StartsWith("Microsoft")) {
        return true;
      }
      if (companyAttr.Company.StartsWith("FensaFen")) {
        return true;
      }

      return false;
    }
    /// <summary>
    /// Returns true to hide a type: DataTable and its subclasses, types whose direct base is
    /// FensaFen.Persistence.Entity, types with no public properties, and types whose direct base is
    /// named RdbEntity in any namespace.
    /// </summary>
    private bool FilterOutType(Type pType) {
      if (typeof(DataTable).IsAssignableFrom(pType)) {
        return true;
      }
      // Only the immediate base type is compared, so deeper descendants of Entity are not hidden
      // by this check.
      if (pType.BaseType == typeof(FensaFen.Persistence.Entity)) {
        return true;
      }
      // a member type may have no properties.  for example, a metaclass 
      // with no non-metameta properties has no members.
      if (pType.GetProperties().Length == 0) {
        return true;
      }

      if (pType.BaseType != null && pType.BaseType.Name == "RdbEntity") {
        return true;
      }
      return false;
    }
    /// <summary>
    /// Clears the combo box and refills it from mAssemblies. This method does not restore the
    /// selection; the Assemblies setter calls ReflectSelectedTypeChanged afterwards for that.
    /// mAssemblies must be non-null here, since the foreach would throw on null.
    /// </summary>
    private void PopulateAssemblies() {
      mComboBox.Items.Clear();
      foreach (Assembly assembly in mAssemblies) {
        if (mShowAllAssembliesCheckBox.Checked || !FilterOutAssembly(assembly)) {
          mComboBox.Items.Add(new AssemblyAdapter(assembly));
        }
      }
    }
    private void PopulateTypes(Assembly pSelectedAssembly) {
      IList types = GetTypes(pSelectedAssembly);
      mListBox.Items.Clear();
      foreach (Type type in types) {
        mListBox.Items.Add(type);
      }
    }
    /// <summary>
    /// A null type clears both selections. Otherwise the assembly is matched by simple name.
    /// Setting the combo's SelectedItem raises SelectedValueChanged, and AssemblyChangedHandler
    /// then refills the list box before the type search below runs. If the type's assembly is
    /// filtered out, the combo ends with no selection.
    /// </summary>
    private void ReflectSelectedTypeChanged() {
      if (mSelectedType == null) {
        mComboBox.SelectedItem = null;
        mListBox.SelectedItem = null;
        return;
      }

      string assemblyName = mSelectedType.Assembly.GetName().Name;
      AssemblyAdapter selectedAssembly = null;
      foreach (AssemblyAdapter assemblyAdapter in mComboBox.Items) {
        if (assemblyAdapter.AssemblyName == assemblyName) {
          selectedAssembly = assemblyAdapter;
          break;
        }
      }
      // Set to null when no adapter matched, which clears the combo selection.
      mComboBox.SelectedItem = selectedAssembly;

      // Matching uses the simple Name, so for two types Ns1.Foo and Ns2.Foo in one assembly the
      // first one in sorted order is selected.
      string selectedTypeName = SelectedType.Name;
      Type selectedType = null;
      foreach (Type t in mListBox.Items) {
        if (t.Name == selectedTypeName) {
          selectedType = t;
          break;
        }
      }
      // The matched item, if any, is selected; the resulting list box change goes back through
      // TypeChangedHandler to the SelectedType setter.
      mListBox.SelectedItem = selectedType;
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
      this.mComboBox = new System.Windows.Forms.ComboBox();
      this.mComboBoxLabel = new System.Windows.Forms.Label();
      this.mListBoxLabel = new System.Windows.Forms.Label();
      this.mListBox = new System.Windows.Forms.ListBox();
      this.mShowAllAssembliesCheckBox = new System.Windows.Forms.CheckBox();
      this.mShowAllTypesCheckBox = new System.Windows.Forms.CheckBox();
      this.SuspendLayout();
      // 
      // mComboBox
      // 
      this.mComboBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
      this.mComboBox.Location = new System.Drawing.Point(4, 20);
      this.mComboBox.Name = "mComboBox";
      this.mComboBox.Size = new System.Drawing.Size(128, 21);
      this.mComboBox.TabIndex = 0;
      // 
      // mComboBoxLabel
      // 
      this.mComboBoxLabel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
      this.mComboBoxLabel.Location = new System.Drawing.Point(4, 4);
      this.mComboBoxLabel.Name = "mComboBoxLabel";
      this.mComboBoxLabel.Size = new System.Drawing.Size(128, 16);
      this.mComboBoxLabel.TabIndex = 1;
      this.mComboBoxLabel.Text = "Select Assembly:";
      // 
      // mListBoxLabel
      // 
      this.mListBoxLabel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
      this.mListBoxLabel.Location = new System.Drawing.Point(4, 48);
      this.mListBoxLabel.Name = "mListBoxLabel";
      this.mListBoxLabel.Size = new System.Drawing.Size(128, 16);
      this.mListBoxLabel.TabIndex = 2;
      this.mListBoxLabel.Text = "Select Type:";
      // 
      // mListBox
      // 
      this.mListBox.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
      this.mListBox.Location = new System.Drawing.Point(4, 64);
      this.mListBox.Name = "mListBox";
      this.mListBox.Size = new System.Drawing.Size(128, 108);
      this.mListBox.TabIndex = 3;
      // 
      // mShowAllAssembliesCheckBox
      // 
      this.mShowAllAssembliesCheckBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
      this.mShowAllAssembliesCheckBox.Location = new System.Drawing.Point(4, 176);
      this.mShowAllAssembliesCheckBox.Name = "mShowAllAssembliesCheckBox";
      this.mShowAllAssembliesCheckBox.Size = new System.Drawing.Size(128, 16);
      this.mShowAllAssembliesCheckBox.TabIndex = 4;
      this.mShowAllAssembliesCheckBox.Text = "Show all assemblies";
      // 
      // mShowAllTypesCheckBox
      // 
      this.mShowAllTypesCheckBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
      this.mShowAllTypesCheckBox.Location = new System.Drawing.Point(4, 196);
      this.mShowAllTypesCheckBox.Name = "mShowAllTypesCheckBox";
      this.mShowAllTypesCheckBox.Size = new System.Drawing.Size(128, 16);
      this.mShowAllTypesCheckBox.TabIndex = 5;
      this.mShowAllTypesCheckBox.Text = "Show all types";
      // 
      // ClassTypeSelector
      // 
      this.Controls.Add(this.mShowAllTypesCheckBox);
      this.Controls.Add(this.mShowAllAssembliesCheckBox);
      this.Controls.Add(this.mListBox);
      this.Controls.Add(this.mListBoxLabel);
      this.Controls.Add(this.mComboBox);
      this.Controls.Add(this.mComboBoxLabel);
      this.Name = "ClassTypeSelector";
      this.Size = new System.Drawing.Size(136, 216);
      this.ResumeLayout(false);

    }
    #endregion
  }
}
