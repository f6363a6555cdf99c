/*
 * Keeps one process-wide registry of DataGridView column binders and exposes static lookups by
 * control type, by converter or by binder type. Each lookup casts the base map's result to
 * DataGridViewColumnBinder.
 */
namespace FensaFen.UI.WinForms.DotnetControls {
using System;
using System.Collections;

public class DataGridViewBinderMap : UIDataBinderMap {
  #region Properties - Overridable - Public

  public new static IList Binders {
    get {
      return (DataGridViewBinderMap.msInstance.GetBinders());
    }
  }

  public static DataGridViewBinderMap Instance {
    get {
      return DataGridViewBinderMap.msInstance;
    }
  }
  #endregion
  #region Methods - Public/Static

  public new static DataGridViewColumnBinder GetDataBinder(Type pControlType) {
    return (DataGridViewColumnBinder)(DataGridViewBinderMap.msInstance.GetBinder(pControlType));
  }

  public static DataGridViewColumnBinder GetDataBinder(IDataConverter pConverter) {
    return (DataGridViewColumnBinder)(DataGridViewBinderMap.msInstance.GetBinder(pConverter));
  }

  public new static DataGridViewColumnBinder GetDataBinderOfType(Type pBinderType) {
    return (DataGridViewColumnBinder)(DataGridViewBinderMap.msInstance.GetBinderOfType(pBinderType));
  }
  #endregion
  #region Constructors/Destructors

  private DataGridViewBinderMap() {
    // Only this assembly and the DataGridViewColumnBinder base type are handed to UpdateMap, once,
    // when the singleton is created.
    UpdateMap(this.GetType().Assembly, typeof(DataGridViewColumnBinder));
  }

  /// <summary>
  /// The private constructor makes this static field the only instance; it is built the first time
  /// the class is used.
  /// </summary>
  private static readonly DataGridViewBinderMap msInstance = new DataGridViewBinderMap();
  #endregion
}
}
