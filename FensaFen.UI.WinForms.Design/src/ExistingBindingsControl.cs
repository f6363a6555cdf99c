using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;

using FensaFen.UI;
using FensaFen.UI.WinForms;
using FensaFen.Util;
using FensaFen.UI.WinForms.DotnetControls;

namespace FensaFen.UI.WinForms.Design
{
  /// <summary>
  /// Control that shows a list of bindings already established
  /// by FensaFen.UI.
  /// </summary>
  [ToolboxItem(false)]
  public class ExistingBindingsControl : BindingControl
  {
    /// <summary>
    /// Kept so the grid event handlers can recognise the control-name column by its index.
    /// </summary>
    private DataGridViewBindingDescriptor mUIControlNameDescriptor;

    public ExistingBindingsControl() : base()
    {
      mGrid.CellEnter += new DataGridViewCellEventHandler(GridCellEnterHandler);
      mGrid.CellValidated += new DataGridViewCellEventHandler(GridCellValidatedHandler);
      mGrid.CellFormatting += new DataGridViewCellFormattingEventHandler(GridCellFormattingHandler);
    }

    protected override void InitializeGridBindings()
    {
      GridAddBindingCodeColumn();
      GridAddPropertyPathColumns();
      mGridBinder.Descriptors.Add("Control Type", "UIControlType.Name", DataConverter.DisabledField);
      ListConverter vUICtrlNameConverter = new ListConverter(GetBindableControlNames(), Editability.Optional, true);
      mUIControlNameDescriptor = mGridBinder.Descriptors.Add("Control Name", "UIControlName", vUICtrlNameConverter);
      GridAddConverterColumns();
    }

    protected override void ConfigureDeclaration(BindingDeclaration pDecl)
    {
      base.ConfigureDeclaration(pDecl);
      // Rows created in this grid are never autopop, so their cells stay editable and their
      // drop-down lists are refilled when a cell is entered.
      pDecl.IsAutopop = false;
    }

    /// <summary>
    /// Get a list of all possible controls that can be bound to a domain object.
    /// </summary>
    private List<string> GetBindableControlNames()
    {
      List<Control> vBindableCtrlList = BindingDesignFns.GetBindableControls(Designee);

      List<string> vUICtrlNameList = new List<string>();
      foreach (Control vControl in vBindableCtrlList)
      {
        vUICtrlNameList.Add(vControl.Name);
      }
      // "[None]" goes first so a row can be set to no control; GetControlByName finds no control
      // for it and returns null.
      vUICtrlNameList.Insert(0, "[None]");

      return vUICtrlNameList;
    }

    /// <summary>
    /// Get a list of all possible controls that are compatible, that is can be
    /// associated with the DataBinder associated with the BindingDeclaration.
    /// </summary>
    private List<string> GetCompatibleControlNames(BindingDeclaration pDecl)
    {
      List<Control> vBindableCtrlList = BindingDesignFns.GetBindableControls(Designee);

      List<string> vUICtrlNameList = new List<string>();
      foreach (Control vControl in vBindableCtrlList)
      {
        ControlDataBinder vControlBinder = ControlBinderMap.Instance.GetDataBinder(vControl.GetType());
        if (vControlBinder == null) continue;
        // Radio buttons are left out even when their binder is suitable for the declaration.
        if (vControlBinder is RadioButtonDataBinder) continue;
        if (!BindingDesignFns.IsSuitableBinder(vControlBinder, pDecl)) continue;
        vUICtrlNameList.Add(vControl.Name);
      }
      vUICtrlNameList.Insert(0, "[None]");

      return vUICtrlNameList;
    }

    private object GetControlByName(string pName)
    {
      List<Control> vBindableCtrlList = BindingDesignFns.GetBindableControls(Designee);

      foreach (Control vControl in vBindableCtrlList)
      {
        if (vControl.Name == pName)
          return vControl;
      }
      // Null for "[None]" or any name not among the bindable controls, which clears the
      // declaration's UIControl.
      return null;
    }

    private void PopulateUIControlNameList(int pRowIndex, bool pForceReset)
    {
      DataGridViewComboBoxCell vCell = (DataGridViewComboBoxCell)mGrid[mUIControlNameDescriptor.Column.Index, pRowIndex];
      // Returns early so that a list the cell already has is not replaced.
      if (HasCustomDataSource(vCell))
        return;

      // Fill the combo box with a list of possible controls.
      BindingDeclaration vDecl = GetDecl(pRowIndex);
      List<string> vBindableCtrlList = GetCompatibleControlNames(vDecl);
      // The sort also moves "[None]", so it is not guaranteed to stay at the top.
      vBindableCtrlList.Sort();
      vCell.DataSource = vBindableCtrlList;
    }

    private void GridCellFormattingHandler(object pSender, DataGridViewCellFormattingEventArgs pArgs)
    {
      BindingDeclaration vDecl = GetDecl(pArgs.RowIndex);
      if (vDecl == null) return;   // This occurs when scrolling down a longer list of declarations.
      DataGridViewCell vCell = mGrid[pArgs.ColumnIndex, pArgs.RowIndex];

      // Read-only cells keep their state; only editable columns are enabled or disabled per row.
      if (vCell.ReadOnly) return;

      // Make the cell enabled if the declarations is not an automatic one derived from a singleton.
      EnableCell(vCell, !vDecl.IsAutopop);
      // An autopop row gets a one-item list holding its current control name, so the combo box can
      // show that value but offers nothing else.
      if (vDecl.IsAutopop && pArgs.ColumnIndex == mUIControlNameDescriptor.Column.Index)
      {
        BindableList<string> bl = new BindableList<string>();
        bl.Add(vDecl.UIControlName);
        ((DataGridViewComboBoxCell)vCell).DataSource = bl;
      }
    }

    private void GridCellEnterHandler(object pSender, DataGridViewCellEventArgs pArgs)
    {
      BindingDeclaration vDecl = GetDecl(pArgs.RowIndex);
      if (vDecl == null || vDecl.IsAutopop)
        return;

      if (pArgs.ColumnIndex == mUIControlNameDescriptor.Column.Index)
      {
        PopulateUIControlNameList(pArgs.RowIndex, false);
      }
      else if (pArgs.ColumnIndex == mConverterTypeDescriptor.Column.Index)
      {
        PopulateUIConverterList(pArgs.RowIndex, false);
      }
    }

    /// <summary>
    /// Custom UI logic to ensure that the properties UIControl and UIControlName are setup correctly.
    /// </summary>
    private void GridCellValidatedHandler(Object pSender, DataGridViewCellEventArgs pArgs)
    {
      if (pArgs.ColumnIndex == mUIControlNameDescriptor.Column.Index)
      {
        BindingDeclaration vDecl = GetDecl(pArgs.RowIndex);
        // Order matters: UIControl is resolved from the edited name first, then other rows holding
        // the same control are cleared, and only then is the converter list rebuilt with a forced
        // reset for the new control.
        vDecl.UIControl = GetControlByName(vDecl.UIControlName);
        CheckAndRemoveDupControl(vDecl);
        PopulateUIConverterList(pArgs.RowIndex, true);
      }
    }

    /// <summary>
    /// In order to simplify the logic of assisgning converters, only one BindingDeclaration can be bound to a particular
    /// UI check.  This will check for any duplicates and remove them.
    /// </summary>
    private void CheckAndRemoveDupControl(BindingDeclaration pDecl)
    {
      foreach (BindingDeclaration vBindDecl in Declarations)
      {
        if (vBindDecl == pDecl) continue;
        // The scan stops at the first match. That is enough only while each edit keeps at most one
        // other row per control.
        if (vBindDecl.UIControl == pDecl.UIControl)
        {
          vBindDecl.UIControl = null;
          // Tells the binding list the item changed, so the grid redraws that row with its cleared
          // control.
          Declarations.ResetItem(vBindDecl);
          return;
        }
      }
    }
  }
}
