/*
 * Describes one DataGridView column: the view descriptor, a control type, and the column once
 * created. A missing control type is resolved at construction by asking DataGridViewBinderMap for
 * a binder matching the converter and taking that binder's PreferredControlType. The other
 * constructors chain down to that form, building a ViewDescriptor when given a title, object type
 * and path. RefreshCore later finds the binder by ControlType and rebinds the existing column.
 */
namespace FensaFen.UI.WinForms.DotnetControls {
using System;
using System.ComponentModel;
using System.Windows.Forms;

[TypeConverter("FensaFen.UI.WinForms.DotnetControls.Design.DataGridViewBindingDescriptorTypeConverter, FensaFen.UI.WinForms.DotnetControls.Design")]
public class DataGridViewBindingDescriptor : GridBindingDescriptor {
  #region Properties - Public

  private DataGridViewColumn mColumn;

  public DataGridViewColumn Column {
    get {
      return mColumn;
    }
  }
  #endregion
  #region Constructors/Destructors

  public DataGridViewBindingDescriptor(ViewDescriptor pViewDescriptor) :
      base(pViewDescriptor) {
  }

  public DataGridViewBindingDescriptor(Type pControlType, ViewDescriptor pViewDescriptor) : base (pViewDescriptor) {
    if (pControlType != null) {
      mControlType = pControlType;
    } else {
      // With no control type given, a binder that accepts the converter must exist now. Otherwise
      // construction fails with NotSupportedException, before any binding is attempted.
      DataGridViewColumnBinder binder = DataGridViewBinderMap.GetDataBinder(pViewDescriptor.DataConverter);
      if (binder == null) {
        throw new NotSupportedException("No DataGridViewColumnBinder is compatible with column " +
          pViewDescriptor.DisplayName + ". Are you missing an assembly reference?");
      }
      mControlType = binder.PreferredControlType;
    }
  }

  /// <summary>
  /// Constructor with neither control type nor converter
  /// </summary>
  public DataGridViewBindingDescriptor(string pColumnTitle, Type pObjectType, string pPropertyPath) :
    this(pColumnTitle, pObjectType, pPropertyPath, null, null) {
  }

  /// <summary>
  /// Constructor with specified control type
  /// </summary>
  public DataGridViewBindingDescriptor(string pColumnTitle, Type pObjectType, string pPropertyPath, Type pControlType) : 
      this(pColumnTitle, pObjectType, pPropertyPath, null, pControlType) {
  }

  /// <summary>
  /// Constructor with no control type specification but with  converter 
  /// </summary>
  public DataGridViewBindingDescriptor(string pColumnTitle, Type pObjectType, string pPropertyPath, IDataConverter pConverter) : 
      this(pColumnTitle, pObjectType, pPropertyPath, pConverter, null) {
  }

  /// <summary>
  /// Constructor with converter and control type
  /// </summary>
  public DataGridViewBindingDescriptor(string pColumnTitle, Type pObjectType, string pPropertyPath, IDataConverter pConverter, Type pControlType) 
      : this(pControlType, new ViewDescriptor(pColumnTitle, pObjectType, pPropertyPath, pConverter)) {
  }
  #endregion
  #region Methods - Overridden/Protected/Internal

  protected override void RefreshCore() {
    if (Column != null) {
      // Only a column that already exists is rebound. The binder found by ControlType reapplies
      // this whole descriptor to it.
      DataGridViewBinderMap.GetDataBinder(ControlType).BindColumn(this);
    }
  }

  /// <summary>
  /// Once a column is stored here, RefreshCore rebinds through it.
  /// </summary>
  internal void SetColumn(DataGridViewColumn pColumn) {
    mColumn = pColumn;
  }
  #endregion
}
}
