/*
 * Keeps one process-wide registry of DataGrid column binders and exposes static lookups by control
 * type, by converter or by binder type. Each lookup casts the base map's result to
 * DataGridColumnBinder.
 */
namespace FensaFen.UI.WinForms.DotnetControls {
using System;
using System.Collections;
using System.Reflection;
using System.Windows.Forms;

public class DataGridBinderMap : UIDataBinderMap {
#region Properties - Overridable - Public

  public new static IList Binders {
    get {
      return (DataGridBinderMap.msInstance.GetBinders());
    }
  }

  public static DataGridBinderMap Instance {
    get {
      return DataGridBinderMap.msInstance;
    }
  }

#endregion
#region Methods - Public/Static

  public new static DataGridColumnBinder GetDataBinder(Type pControlType) {
    return (DataGridColumnBinder)(DataGridBinderMap.msInstance.GetBinder(pControlType));
  }

  public static DataGridColumnBinder GetDataBinder(IDataConverter pConverter) {
    return (DataGridColumnBinder) (DataGridBinderMap.msInstance.GetBinder(pConverter));
  }

  public new static DataGridColumnBinder GetDataBinderOfType(Type pBinderType) {
    return (DataGridColumnBinder) (DataGridBinderMap.msInstance.GetBinderOfType(pBinderType));
  }

#endregion
#region Constructors/Destructors

  private DataGridBinderMap() {
    // Only this assembly and the DataGridColumnBinder base type are handed to UpdateMap, and this
    // happens once, when the static field initializes.
    UpdateMap(this.GetType().Assembly, typeof(DataGridColumnBinder));
	}

  /// <summary>
  /// The private constructor makes this static field the only instance, created when the class is
  /// first used.
  /// </summary>
  private static readonly DataGridBinderMap msInstance = new DataGridBinderMap();
#endregion
}
}
