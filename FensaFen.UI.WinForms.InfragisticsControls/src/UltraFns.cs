/*
 * Helpers that turn a ListConverter's list into value-list items and prepare adaptive lists for
 * binding. BuildValueList clears the target, optionally adds a null entry, then adds one item per
 * list element. Each item's value and text come from the converter's property adapters, with the
 * text falling back from display value to data value to NullValueText.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using FensaFen.Util;
using Infragistics.Win;

namespace FensaFen.UI.WinForms.InfragisticsControls {

  public class UltraFns {

    /// <summary>
    /// Updates an AdaptiveList so that both its display and value members are represented.
    /// </summary>
    public static void UpdateAdaptiveList(IList pList, ListConverter pListConverter) {
      // Plain lists are left unchanged; only an IAdaptiveList gets descriptors added.
      IAdaptiveList list = pList as IAdaptiveList;
      if (list == null) {
        return;
      }
      Type itemType = ReflectionFns.GetListItemType(pList);
      PropertyDescriptor pdRef;
      // Each member's descriptor is added only if the list lacks one under that name, so repeated
      // calls add no duplicates.
      if (list.GetPropertyDescriptor(pListConverter.DisplayMember) == null) {
        pdRef = PropertyDescriptorFns.GetPropertyDescriptor(itemType, pListConverter.DisplayMember);
        list.AddPropertyDescriptor(pdRef);
      }
      if (list.GetPropertyDescriptor(pListConverter.ValueMember) == null) {
        pdRef = PropertyDescriptorFns.GetPropertyDescriptor(itemType, pListConverter.ValueMember);
        list.AddPropertyDescriptor(pdRef);
      }
    }

    /// <summary>
    /// Creates a string that represents the display and value members of an list converter, the converter's type, and its
    /// editability.
    /// </summary>
    public static string ValueListKey(ListConverter pListConverter) {
      // Joins four parts with dots: a converter whose ToString is "A", with Int32 data, Optional
      // editability and hash code 42, gives "A.System.Int32.Optional.42".
      return pListConverter.ToString() + "." + pListConverter.DataType.ToString() + "." + pListConverter.Editability.ToString() + "." +  pListConverter.GetHashCode().ToString();
    }

    public static void GetValueList(ValueListItemsCollection pValueListItems, ListConverter pListConverter, bool pAddNullValue) {
      BuildValueList(pValueListItems, pListConverter, pAddNullValue);
    }

    public static ValueList GetValueList(ListConverter pListConverter, bool pAddNullValue) {
      ValueList valueList = new ValueList();
      BuildValueList(valueList.ValueListItems, pListConverter, pAddNullValue);
      return valueList;
    }

    private static void BuildValueList(ValueListItemsCollection pValueListItems, ListConverter pListConverter, bool pAddNullValue) {

      // Clearing first makes each call replace the items rather than append to them.
      pValueListItems.Clear();
      ValueListItem vli = null;
      if (pAddNullValue) {
        vli = new ValueListItem();
        vli.DataValue = null;
        vli.DisplayText = NullValueText;
        pValueListItems.Add(vli);
      }

      foreach (object item in pListConverter.List) {
        vli = CreateValueListItem(pListConverter, item);
        pValueListItems.Add(vli);
      }
    }

    private static ValueListItem CreateValueListItem(ListConverter pListConverter, object pItem) {
      ValueListItem valueListItem = new ValueListItem();
      valueListItem.DataValue = pListConverter.ValuePropertyAdapter.GetValue(pItem);
      valueListItem.DisplayText = GetDisplayText(pListConverter.DisplayPropertyAdapter.GetValue(pItem), valueListItem.DataValue);
      return valueListItem;
    }
    
    private static string GetDisplayText(object pDisplayValue, object pDataValue) {
      // For example, a null display value with data value 5 gives "5", and both null give
      // NullValueText.
      if (pDisplayValue != null) {
        return pDisplayValue.ToString();
      }
      if (pDataValue != null) {
        return pDataValue.ToString();
      }
      return NullValueText;
    }

    /// <summary>
    /// Public and writable; assigning it changes the null text used by calls made afterwards.
    /// </summary>
    public static string NullValueText = "(none)";
  }

}
