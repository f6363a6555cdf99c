/*
 * Holds the DataGridBindingDescriptor entries of a grid, with a typed indexer and creation
 * helpers. Add overloads that take a title and property path build a descriptor against the
 * collection's BoundType. Those that take a ViewDescriptor wrap it directly. All of them end in
 * Add(DataGridBindingDescriptor). Lookup and removal work by descriptor, by column style or by
 * property path.
 */
namespace FensaFen.UI.WinForms.DotnetControls {

using System;
using System.Windows.Forms;

public class DataGridBindingDescriptorCollection : BindingDescriptorCollection {
#region Properties - Overridden

  public new DataGridBindingDescriptor this[int pIndex] {
    get {
      return (DataGridBindingDescriptor) base[pIndex];
    }
  }

  protected override Type CollectionType {
    get {
      return typeof(DataGridBindingDescriptor);
    }
  }

#endregion
#region DataGridBindingDescriptor Creation

  public DataGridBindingDescriptor Add(string pColumnTitle, string pPropertyPath) {
    return Add(pColumnTitle, pPropertyPath, (IDataConverter) null, (Type) null);
  }

  public DataGridBindingDescriptor Add(string pColumnTitle, string pPropertyPath,
      IDataConverter pConverter) {
    return Add(pColumnTitle, pPropertyPath, pConverter, (Type) null);
  }

  public DataGridBindingDescriptor Add(string pColumnTitle, string pPropertyPath, Type pControlType) {
    return Add(pColumnTitle, pPropertyPath, null, pControlType);
  }

  /// <summary>
  /// BoundType becomes the new descriptor's object type, so it must already be set; otherwise this
  /// throws InvalidOperationException and nothing is added.
  /// </summary>
  public DataGridBindingDescriptor Add(string pColumnTitle, string pPropertyPath,
      IDataConverter pConverter, Type pControlType) {
    if (BoundType == null) {
      throw new InvalidOperationException(
          "Datasource or BoundType must be set before adding bindings with this signature.");
    }

    DataGridBindingDescriptor info = new DataGridBindingDescriptor(pColumnTitle, BoundType, pPropertyPath, pConverter, pControlType);
    Add(info);
    return info;
  }

  public DataGridBindingDescriptor Add(ViewDescriptor pViewDescriptor) {
    return Add(pViewDescriptor, (Type) null);
  }

  public DataGridBindingDescriptor Add(ViewDescriptor pViewDescriptor, Type pControlType) {
    DataGridBindingDescriptor info =
        new DataGridBindingDescriptor(pControlType, pViewDescriptor);

    Add(info);
    return info;
  }

#endregion
#region Add/Get/Remove Methods

  public DataGridBindingDescriptor Add(DataGridBindingDescriptor pDescriptor) {
    // No duplicate check is made, so the same descriptor can be added twice. The argument is
    // returned so the caller can keep using it.
    List.Add(pDescriptor);
    return pDescriptor;
  }

  /// <summary>
  /// Linear search by reference. Descriptors not yet bound have a null ColumnStyle, so passing null
  /// returns the first unbound one.
  /// </summary>
  public DataGridBindingDescriptor Get(DataGridColumnStyle pColumnStyle) {
    foreach (DataGridBindingDescriptor info in List) {
      if (info.ColumnStyle == pColumnStyle) {
        return info;
      }
    }
    return null;
	}

  public new DataGridBindingDescriptor Get(string pPropertyPath) {
    return (DataGridBindingDescriptor) base.Get(pPropertyPath);
  }

  /// <summary>
  /// Null is ignored, so removing by a column style that no descriptor holds does nothing.
  /// </summary>
  public void Remove(DataGridBindingDescriptor pDescriptor) {
    if (pDescriptor != null) {
      List.Remove(pDescriptor);
    }
  }

  public void Remove(DataGridColumnStyle pColumnStyle) {
    DataGridBindingDescriptor info = Get(pColumnStyle);
    Remove(info);
  }

  public void Remove(string pPropertyPath) {
    DataGridBindingDescriptor info = Get(pPropertyPath);
    Remove(info);
  }

#endregion
}
}
