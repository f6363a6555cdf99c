/*
 * Base for binders that turn a ViewDescriptor into a DataGrid column style. Subclasses create the
 * style, and BindColumn then links it to the property, titles it and sets its read-only state.
 */
namespace FensaFen.UI.WinForms.DotnetControls {

using System.Windows.Forms;

public abstract class DataGridColumnBinder : DataBinder {
#region Properties - Overridden

  /// <summary>
  /// Ties every DataGrid column binder to the shared DataGridBinderMap singleton.
  /// </summary>
  public override UIDataBinderMap BinderMap {
    get {
      return DataGridBinderMap.Instance;
    }
  }

#endregion
#region Methods - Public/Overridable

  /// <summary>
  /// The DataGrid matches column styles to list properties by MappingName, so the property
  /// descriptor's name is used. The header shows the display name. The descriptor's DataConverter
  /// must be non-null because its Editability is read at the end.
  /// </summary>
  public virtual void  BindColumn(DataGridColumnStyle pColumnStyle, ViewDescriptor pViewDescriptor) {

    IDataConverter dataConverter = pViewDescriptor.DataConverter;

    // Specify the bindings into the GridColumnStyle
    pColumnStyle.PropertyDescriptor = pViewDescriptor.PropertyDescriptor;
    pColumnStyle.MappingName = pViewDescriptor.PropertyDescriptor.Name;

    pColumnStyle.HeaderText = pViewDescriptor.DisplayName;

    // Go ahead and set style since it will be "by the book"
    SetControlEditability(pColumnStyle, dataConverter.Editability);
  }

  /// <summary>
  /// The column is read-only exactly when EditabilityFns reports the Editability as not editable.
  /// Subclasses can override this to express editability differently.
  /// </summary>
  protected virtual void SetControlEditability(DataGridColumnStyle pColumnStyle, Editability pEditability) {
    pColumnStyle.ReadOnly = !(EditabilityFns.IsEditable(pEditability));
  }
#endregion 
  #region Methods - Abstract
	public abstract DataGridColumnStyle CreateColumnStyle();
	#endregion
}
}
