using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Reflection;

using System.ComponentModel;
using System.ComponentModel.Design;
using System.Drawing;

using FensaFen.Util;
using FensaFen.UI;
using FensaFen.UI.WinForms;
using FensaFen.UI.WinForms.Design;
using FensaFen.UI.WinForms.DotnetControls;
using VSLangProj;

namespace FensaFen.UI.WinForms.Design {
  /// <summary>
  /// User control for autopopulating controls on a form. 
  /// </summary>

  [ToolboxItem(false)]
  public class AutopopControl : BindingControl {

    /// <summary>
    /// Initializes the <see cref="AutopopControl">new instance</see>.
    /// </summary>
    public AutopopControl() {
      mGrid.CellEnter += GridCellEnterHandler;
      mGrid.CellValidated += GridCellValidatedHandler;
      mGrid.CellFormatting += GridCellFormattingHandler;

      // Ensure that design mode control-binder maps are included in AllMaps
      BindingDesignFns.InitializeControlBinderMap();

      // Autopopulation requires the design-time control-binder map.
      this.DataBinderMap = ControlBinderMap.Instance;
      // The include filter is set on the shared map instance, so it also applies to every other
      // user of ControlBinderMap.Instance.
      this.DataBinderMap.IncludeBinderDelegate = new IncludeBinderDelegate(BindingDesignFns.IncludeBinder);
    }

    #region Public Methods

    /// <summary>
    /// Autopopulates the controls on the target form surface.
    /// </summary>
    public void Autopopulate() {

      if (Designer == null) {
        return;
      }

      IDesignerHost host = DesignerHost;
      IComponentChangeService changeService = ComponentChangeService;
      PropertyDescriptor member = DesigneeControlsDescriptor;
      DesignerTransaction transaction;
      BindingDeclaration decl = null;
      Point offset = new Point(8, 8);
      Size step = new Size(250, 24);

      Dictionary<Control, Point> growList = new Dictionary<Control, Point>();
      Point grow;
      Control control;

      bool growContainers = false;

      if (host == null) {
        MessageBox.Show("Can't get designer host");
        return;
      }

      transaction = host.CreateTransaction();
      changeService.OnComponentChanging(Designee, member);
      try {

        Control currentParent = null;

        foreach (BindingDeclaration d in this.Declarations) {
          decl = d;
          if (d.IsAutopop) {
            // Reset to top of container if declaration lists a new container
            if (currentParent != d.UIControlTarget) {
              // The offset is reset only when the container changes from the previous declaration,
              // so declarations that share a container continue where the last pair ended.
              offset = new Point(8, 8);
            }
            currentParent = d.UIControlTarget;
            // A GroupBox at the top of its container starts at Y 16 rather than 8, so the first
            // pair sits below the group caption.
            if (typeof(GroupBox).IsAssignableFrom(currentParent.GetType()) && offset.Y == 8) {
              offset.Y = 16;
            }

            offset = BindingDesignFns.FindOpenLocation(currentParent, offset, 24, step);
            // The question is asked once per run; after a Yes, later pairs that do not fit are
            // placed without asking, and the containers are enlarged at the end.
            if (!currentParent.ClientRectangle.Contains(offset + step) && !growContainers) {
              if (MessageBox.Show("Some controls could not be created because there was not enough empty space.\nShould the container be enlarged?",
                "Autopopulate",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question) == DialogResult.No) {
                // Answering No stops the loop, but the pairs already created are kept, because the
                // transaction is still committed below.
                break;
              }
              growContainers = true;
            }

            CreateControl(d, offset, host, currentParent);
            if (growContainers) {
              control = d.UIControl as Control;
              if (!growList.TryGetValue(currentParent, out grow)) {
                // The recorded point is the bottom-right corner of the new control, e.g. a control
                // at (120, 40) sized 100x20 gives (220, 60).
                grow = new Point(control.Width + control.Location.X, control.Height + control.Location.Y);
                growList.Add(currentParent, grow);
              } else {
                // Each container keeps the largest right and bottom edge of all its new controls,
                // so only one resize per container is needed.
                grow.X = Math.Max(grow.X, control.Width + control.Location.X);
                grow.Y = Math.Max(grow.Y, control.Height + control.Location.Y);
                growList[currentParent] = grow;
              }
            }
          }
        }

        if (growContainers) {
          ResizeContainers(growList);
        }

        // The same collection is passed as old and new value; the notification exists so the
        // designer serialises the changed Controls.
        changeService.OnComponentChanged(Designee, member, Designee.Controls, Designee.Controls);
        transaction.Commit();

      } catch (Exception ex) {
        // Cancelling the transaction rolls back every pair created in this run, not only the one
        // that failed.
        transaction.Cancel();
        // decl is the last declaration reached in the loop, so the message names the control type
        // that was being created.
        String msg = String.Format("Unable to create control of type {0}.\n", decl.UIControlType.Name);
        // Controls created through reflection wrap their own failure, so the inner message is the
        // one that means something to the user.
        if (ex is TargetInvocationException && ex.InnerException != null) {
          msg += "\n" + ex.InnerException.Message;
        } else {
          msg += "\n" + ex.Message;
        }
        MessageBox.Show(msg);
        TraceFns.WriteLine(msg);
      }
      // This runs on success and on failure, so the grid always reflects the names and controls
      // written into the declarations.
      Declarations.ResetBindings();
    }

    /// <summary>
    /// Changes naming convention used by autopopulator for labels and controls.
    /// </summary>
    public void ChangeNamingConventions() {
      NamingConventionForm form = new NamingConventionForm();
      form.NamingConventionControl.FormatString = BindingDesignFns.NamingConventionFormatString;
      form.NamingConventionControl.UseLowerCamelCase = BindingDesignFns.UseLowerCamelCase;
      if (form.ShowDialog(mGrid) == DialogResult.OK) {
        BindingDesignFns.NamingConventionFormatString = form.NamingConventionControl.FormatString;
        BindingDesignFns.UseLowerCamelCase = form.NamingConventionControl.UseLowerCamelCase;
        UpdateNamingConvention();
        ResetGrid();
      }
    }

    #endregion

    #region Autopop Helpers

    /// <summary>
    /// Gets the designer host, via the Designer.
    /// </summary>
    protected IDesignerHost DesignerHost {
      get {
        if (Designer == null) {
          return null;
        }
        return (IDesignerHost)Designer.GetService(typeof(IDesignerHost));
      }
    }

    /// <summary>
    /// Gets the Component service change, via the Designer.
    /// </summary>
    protected IComponentChangeService ComponentChangeService {
      get {
        if (Designer == null) {
          return null;
        }
        return (IComponentChangeService)Designer.GetService(typeof(IComponentChangeService));
      }
    }

    /// <summary>
    /// Gets the property descripter of the form Controls.
    /// </summary>
    protected PropertyDescriptor DesigneeControlsDescriptor {
      get {
        return TypeDescriptor.GetProperties(this.Designee)["Controls"];
      }
    }

    /// <summary>
    /// Overridden method for adding custom columns.
    /// </summary>
    protected override void InitializeGridBindings() {
      GridAddBindingCodeColumn();
      GridAddPropertyPathColumns();
      GridAddControlTypeColumn();

      mGridBinder.Descriptors.Add("Control Name", "UIControlName");
      // The list of containers is built once, when the grid is bound, so containers added later do
      // not appear until the bindings are set up again.
      ListConverter converter = new ListConverter(GetContainerControls(), Editability.Optional, false, "Name");
      mGridBinder.Descriptors.Add("Container", "UIControlTarget", converter);
      GridAddConverterColumns();
    }

    /// <summary>
    /// Gets the accessible container controls: Panels, SplitPanels, GroupBoxes, TabPages, TreeViewPages.
    /// </summary>
    private List<Control> GetContainerControls() {
      List<Control> controls = BindingDesignFns.GetBindableControls(Designee);
      List<Control> containers = new List<Control>();

      foreach (Control c in controls) {
        if (typeof(Panel).IsAssignableFrom(c.GetType()) ||
          typeof(GroupBox).IsAssignableFrom(c.GetType())) {
          containers.Add(c);
        }
      }

      containers.Sort(delegate(Control a, Control b) { return a.Name.CompareTo(b.Name); });
      // The designee is always the first entry, ahead of the containers sorted by name.
      containers.Insert(0, Designee);
      return containers;
    }

    /// <summary>
    /// Creates a Label and Control pair at a given location on a container.
    /// </summary>
    /// <param name="pDecl">BindingDeclaration for which the Control will be created.</param>
    /// <param name="pLocation">The location to create the control.</param>
    /// <param name="pHost">Designer host.</param>
    /// /// <param name="pContainer">Container of the new control.</param>
    private void CreateControl(BindingDeclaration pDecl, Point pLocation, IDesignerHost pHost, Control pContainer) {

      String labelName;

      Control label;
      Control control;
      IControlConfigurator configurator = DataBinderMap.GetConfigurator(pDecl.UIControlType);
      Type preferredLabelType = (configurator == null) ? typeof(Label) : configurator.PreferredLabelType;
      labelName = BindingDesignFns.FormatDesignName(pDecl.PropertyPath, preferredLabelType, BindingDesignFns.NamingConventionFormatString, BindingDesignFns.UseLowerCamelCase);
      // Uniqueness is checked over the whole designee, recursively, because design names must be
      // unique across the form, not only within one container.
      labelName = CreateUniqueDesignName(Designee, labelName);
      label = (Control) pHost.CreateComponent(preferredLabelType, labelName);
      if (configurator != null) configurator.ConfigureLabel(label);
      label.Location = pLocation;
      label.Text = StringFns.PropertyNameToDisplayName(pDecl.PropertyPath);
      pContainer.Controls.Add(label);
      label.BringToFront();

      // The declaration is updated with the suffixed name, so the grid shows the name the control
      // actually received.
      pDecl.UIControlName = CreateUniqueDesignName(Designee, pDecl.UIControlName);
      control = (Control)pHost.CreateComponent(pDecl.UIControlType, pDecl.UIControlName);
      // The control starts on the next 8-pixel column after the label's right edge, so it lines up
      // on the grid.
      control.Location = new Point(Ceil8(label.Location.X + label.Width), label.Location.Y);

      IControlConfigurator configurator2 = DataBinderMap.GetConfigurator(control.GetType());
      if (configurator2 == null) {
        throw new Exception("Unable to configure control:" + control.Name);
      }

      configurator2.ConfigureControl(control, pDecl.PropertyType);

      // The label is given the control's height so that both line up on the same row.
      label.Height = control.Height;
      pContainer.Controls.Add(control);
      control.BringToFront();

      // Every assembly the configurator names is added to the project, so the generated designer
      // code compiles.
      foreach (object assemblyReference in configurator2.GetAssemblyReferenceNames(control.GetType())) {
        BindingDesignFns.AddReferenceToCurrentProject((string)assemblyReference, configurator2.UseSpecificVersionReference);
      }

      //setup the backreference
      pDecl.UIControl = control;
    }

    /// <summary>
    /// Returns a version of the input string with numerical suffix if needed.
    /// </summary>
    /// <param name="pContainer"></param>
    /// <param name="pCandidateName"></param>
    /// <returns>Unqiue name as String.</returns>
    private static String CreateUniqueDesignName(Control pContainer, String pCandidateName) {
      String name = pCandidateName;
      int i = 2;
      while (true) {
        if (DesignNameIsUnique(pContainer, name)) {
          return name;
        }
        // Candidates run from the plain name through suffixes 2 to 99; reaching 100 aborts the
        // whole autopopulate run.
        if (i == 100) {
          throw  new Exception("Could not construct a unique design name for Autopopulating control " + pCandidateName);
        }
        name = pCandidateName + i.ToString();
        i++;
      }
    }

    /// <summary>
    /// Checks the sited components of a container, and recursively their children, for the given name.
    /// </summary>
    /// <param name="pContainer"></param>
    /// <param name="pName"></param>
    /// <returns>Unique name as Boolean.</returns>
    private static Boolean DesignNameIsUnique(Control pContainer, String pName) {
      Control c;
      //Recursive for checking child controls
      foreach (Object item in pContainer.Controls) {
        c = (Control)item;
        // Only sited components are checked, and the children of unsited controls are skipped as
        // well.
        if (c.Site != null) {
          // Existing, sited components.
          if (c.Site.Name == pName) {
            return false;
          }
          // Check to see if any of its children have the name.
          if (c.Controls.Count > 0 && !DesignNameIsUnique(c, pName)) {
            return false;
          }
        }
      }
      return true;
    }

    /// <summary>
    /// Ceils an Integer to the next multiple of 8.
    /// </summary>
    /// <param name="pValue"></param>
    /// <returns>Next higher multiple of 8 as Integer.</returns>
    private int Ceil8(int pValue) {
      // Rounds up to a multiple of 8 for non-negative input, e.g. 13 gives (20/8)*8 = 16 and 16
      // stays 16.
      return ((pValue + 7) / 8) * 8;
    }

    /// <summary>
    /// Updates the control and label naming conventions.
    /// </summary>
    private void UpdateNamingConvention() {
      if (Declarations == null) {
        return;
      }
      foreach (BindingDeclaration decl in Declarations) {
        BindingDesignFns.UpdateNamingConvention(decl);
      }
      mGrid.ClearSelection();
    }

    /// <summary>
    /// Reconfigures existing declarations, callled when the framework version changes.
    /// </summary>
    private void ReconfigureDeclarations() {
      foreach (BindingDeclaration decl in this.Declarations) {
        if (decl.IsAutopop) {
          ConfigureDeclaration(decl);
        }
      }
      ResetGrid();
    }

    /// <summary>
    /// Configures an Autopop declaration.
    /// </summary>
    /// <param name="pDecl"></param>
    protected override void ConfigureDeclaration(BindingDeclaration pDecl) {
      base.ConfigureDeclaration(pDecl);

      pDecl.IsAutopop = true;
      IDataConverter converter = BindingDesignFns.GetDefaultConverter(pDecl.DeclaringType, pDecl.PropertyPath);
      DataBinder autopopBinder = (DataBinder)DataBinderMap.GetBinder(converter);
      if (BindingDesignFns.IsSuitableBinder(autopopBinder, converter)) {
        pDecl.UIControlType = autopopBinder.PreferredControlType;
      } else {
        // Throws when no binder suits the property, so the declaration never keeps an unusable
        // control type.
        throw new NotSupportedException(String.Format("There are no controls suitable for binding to {0}.", pDecl.PropertyPath));
      }
      pDecl.UIControlTitle = StringFns.PropertyNameToDisplayName(pDecl.PropertyPath);

      BindingDesignFns.UpdateNamingConvention(pDecl);
      // New declarations target the designee until the user picks another container in the grid.
      pDecl.UIControlTarget = Designee;
    }

    /// <summary>
    /// Resizes containers containing newly added controls to fully contain the controls.
    /// </summary>
    private void ResizeContainers(Dictionary<Control, Point> growList) {
      Point grow;
      int width, height;
      Control control;

      foreach (KeyValuePair<Control, Point> group in growList) {
        control = group.Key;
        grow = group.Value;

        while (control != null) {
          // Containers that already hold the grow point are left as they are, and so are their
          // parents.
          if (control.ClientRectangle.Contains(grow)) {
            break;
          }
          // A TabPage is sized by its tab control, so the tab control is grown instead, with 24
          // added to Y for the tab strip.
          if (typeof(TabPage).IsAssignableFrom(control.GetType())) {
            control = control.Parent;
            grow.Y += 24;
          }
          // The 4 pixels add a margin past the grow point; Math.Max keeps the client size from
          // ever shrinking.
          width = Math.Max(0, grow.X + 4 - control.ClientSize.Width);
          height = Math.Max(0, grow.Y + 4 - control.ClientSize.Height);
          control.ClientSize += new Size(width, height);
          // Growing stops at the first control whose parent has an empty name; otherwise the
          // enlarged bounds are passed up to the parent.
          if (!String.IsNullOrEmpty(control.Parent.Name)) {
            grow = new Point(control.ClientSize.Width + control.Location.X, control.ClientSize.Height + control.Location.Y);
            if (typeof(SplitterPanel).IsAssignableFrom(control.GetType())) {
              if ((control.Parent as SplitContainer).Orientation == Orientation.Vertical) {
                // The two panels of a split container lie side by side, so the parent needs room
                // for two panels plus 16 for the splitter and borders.
                grow.X = control.ClientSize.Width * 2 + 16;
              } else {
                grow.Y = control.ClientSize.Height * 2 + 16;
              }
            }
            control = control.Parent;
          } else {
            control = null;
          }
        }
      }
    }

    #endregion

    #region Autopop Grid Callbacks

    /// <summary>
    /// Disables autopop cells for custom bindings.
    /// </summary>
    private void GridCellFormattingHandler(object sender, DataGridViewCellFormattingEventArgs pArgs) {
      BindingDeclaration decl = GetDecl(pArgs.RowIndex);
      if (decl == null) return;
      DataGridViewCell cell = mGrid[pArgs.ColumnIndex, pArgs.RowIndex];
      EnableCell(cell, decl.IsAutopop);
    }

    /// <summary>
    /// Populates cell lists for the Autopopulator when a cell is entered.
    /// </summary>

    private void GridCellEnterHandler(object sender, DataGridViewCellEventArgs pArgs) {
      // GetDecl returns null for a row with no declaration, as in the formatting handler.
      BindingDeclaration decl = GetDecl(pArgs.RowIndex);
      if (decl == null || !decl.IsAutopop) return;
      if (pArgs.ColumnIndex == mControlTypeDescriptor.Column.Index) {
        this.PopulateControlTypeList(pArgs.RowIndex);
      } else if (pArgs.ColumnIndex == mConverterTypeDescriptor.Column.Index) {
        this.PopulateUIConverterList(pArgs.RowIndex, false);
      }
    }

    /// <summary>
    /// Populates cell values for Autopopulator.
    /// </summary>

    private void GridCellValidatedHandler(object sender, DataGridViewCellEventArgs pArgs) {
      if (pArgs.ColumnIndex == mControlTypeDescriptor.Column.Index) {
        BindingDeclaration decl = GetDecl(pArgs.RowIndex);
        if (decl == null || !decl.Bound) return;
        if (decl.BindingCode == "E") return;

        PopulateUIConverterList(pArgs.RowIndex, true);
      }
    }

    /// <summary>
    /// Forces new cell population to occur if a new framework version is selected.
    /// </summary>
    internal void ControlSuiteChange() {
      // Clearing the cached control types makes the lists be rebuilt from the newly selected
      // control suite.
      BindableControlTypes = null;
      BindingDesignFns.RefreshAssemblies();
      ReconfigureDeclarations();
    }
    #endregion
  }
}
