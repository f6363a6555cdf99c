// Stand-in for Infragistics.Win (Infragistics4.Win.v17.1): value lists, editor data filters, appearances
// and the shared enums that FensaFen.UI.WinForms.InfragisticsControls calls. Only the called members.
using System;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;

namespace Infragistics.Win {
  public enum DefaultableBoolean { Default, True, False }
  public enum HAlign { Default, Left, Center, Right }
  public enum VAlign { Default, Top, Middle, Bottom }
  public enum DropDownStyle { Default, DropDown, DropDownList }
  public enum ConversionDirection { EditorToDisplay, DisplayToEditor, EditorToOwner, OwnerToEditor }

  public class AppearanceBase {
    public HAlign TextHAlign { get; set; }
    public VAlign TextVAlign { get; set; }
  }

  public class Appearance : AppearanceBase { }

  public class ValueListItem {
    public ValueListItem() { }
    public ValueListItem(object pDataValue, string pDisplayText) { DataValue = pDataValue; DisplayText = pDisplayText; }
    public object DataValue { get; set; }
    public string DisplayText { get; set; }
    public override string ToString() { return DisplayText; }
  }

  public class ValueListItemsCollection : CollectionBase {
    public ValueListItem this[int pIndex] { get { return (ValueListItem)List[pIndex]; } }
    public ValueListItem Add(ValueListItem pItem) { List.Add(pItem); return pItem; }
    public ValueListItem Add(object pDataValue, string pDisplayText) { return Add(new ValueListItem(pDataValue, pDisplayText)); }
  }

  /// <summary>Maps data values to display texts for a column or combo.</summary>
  public class ValueList {
    private readonly ValueListItemsCollection mItems = new ValueListItemsCollection();
    public ValueListItemsCollection ValueListItems { get { return mItems; } }
    public ValueListItem FindByDataValue(object pValue) {
      foreach (ValueListItem item in mItems)
        if (Equals(item.DataValue, pValue)) return item;
      return null;
    }
  }

  public class EditorDataFilterConvertArgs {
    public EditorDataFilterConvertArgs(object pContext, object pValue, Type pDestinationType, ConversionDirection pDirection) {
      Context = pContext; Value = pValue; DestinationType = pDestinationType; Direction = pDirection; IsValid = true;
    }
    public object Context { get; private set; }
    public object Value { get; private set; }
    public Type DestinationType { get; private set; }
    public ConversionDirection Direction { get; private set; }
    public bool Handled { get; set; }
    public bool IsValid { get; set; }
  }

  public interface IEditorDataFilter {
    object Convert(EditorDataFilterConvertArgs pArgs);
  }

  /// <summary>The editor a grid column uses; its data filter converts between cell and display values.</summary>
  public class EmbeddableEditorBase {
    public IEditorDataFilter DataFilter { get; set; }
  }
}
