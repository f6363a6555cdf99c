// Stand-in for DevExpress.Utils, DevExpress.Data and DevExpress.XtraEditors.Controls (format info, appearances,
// editor event arguments, buttons, lookup columns, image combo items) that FensaFen.UI.WinForms.DevExpressControls
// calls. Only the called members.
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;

namespace DevExpress.Utils {
  public enum FormatType { None, Numeric, DateTime, Custom }
  public enum DefaultBoolean { True, False, Default }
  public enum HorzAlignment { Default, Near, Center, Far }

  public class FormatInfo {
    public FormatType FormatType { get; set; }
    public string FormatString { get; set; }
    /// <summary>The value formatted by FormatString, or its plain text.</summary>
    public string GetDisplayText(object pValue) {
      if (pValue == null || pValue is DBNull) return "";
      var formattable = pValue as IFormattable;
      if (FormatType != FormatType.None && !string.IsNullOrEmpty(FormatString) && formattable != null)
        return formattable.ToString(FormatString, null);
      return pValue.ToString();
    }
  }

  public class TextOptions {
    public HorzAlignment HAlignment { get; set; }
  }

  public class AppearanceObject {
    private readonly TextOptions mTextOptions = new TextOptions();
    public Color ForeColor { get; set; }
    public TextOptions TextOptions { get { return mTextOptions; } }
  }
}

namespace DevExpress.Data {
  public enum UnboundColumnType { Bound, Integer, Decimal, DateTime, String, Boolean, Object }
}

namespace DevExpress.XtraPrinting {
  // The callers only import this namespace; a namespace exists in an assembly only through a type.
  internal static class NamespaceMarker { }
}

namespace DevExpress.XtraEditors.Controls {
  public enum ButtonPredefines { Ellipsis, Glyph, Down, Up, Left, Right, Combo, SpinUp, SpinDown, Close, OK, Plus, Minus, Redo, Undo, Delete, Search, Clear }
  public enum ShowDropDown { SingleClick, DoubleClick, Never }
  public enum BorderStyles { Default, NoBorder, Simple, Flat, HotFlat, UltraFlat, Style3D, Office2003 }
  public enum ExceptionMode { DisplayError, ThrowException, NoAction, Ignore }

  public class ConvertEditValueEventArgs : EventArgs {
    public ConvertEditValueEventArgs(object pValue) { Value = pValue; }
    public object Value { get; set; }
    public bool Handled { get; set; }
  }
  public delegate void ConvertEditValueEventHandler(object sender, ConvertEditValueEventArgs e);

  public class CloseUpEventArgs : EventArgs {
    public CloseUpEventArgs(object pValue) { Value = pValue; AcceptValue = true; }
    public object Value { get; set; }
    public bool AcceptValue { get; set; }
  }
  public delegate void CloseUpEventHandler(object sender, CloseUpEventArgs e);

  public class EditorButton {
    public EditorButton() : this(ButtonPredefines.Ellipsis) { }
    public EditorButton(ButtonPredefines pKind) { Kind = pKind; }
    public ButtonPredefines Kind { get; set; }
  }

  public class EditorButtonCollection : CollectionBase {
    public EditorButton this[int pIndex] { get { return (EditorButton)List[pIndex]; } }
    public int Add(EditorButton pButton) { return List.Add(pButton); }
    public void Insert(int pIndex, EditorButton pButton) { List.Insert(pIndex, pButton); }
  }

  public class ButtonPressedEventArgs : EventArgs {
    public ButtonPressedEventArgs(EditorButton pButton) { Button = pButton; }
    public EditorButton Button { get; private set; }
  }
  public delegate void ButtonPressedEventHandler(object sender, ButtonPressedEventArgs e);

  public class LookUpColumnInfo {
    public LookUpColumnInfo(string pFieldName) { FieldName = pFieldName; }
    public string FieldName { get; set; }
  }

  public class LookUpColumnInfoCollection : CollectionBase {
    public LookUpColumnInfo this[int pIndex] { get { return (LookUpColumnInfo)List[pIndex]; } }
    public int Add(LookUpColumnInfo pColumn) { return List.Add(pColumn); }
  }

  public class ImageComboBoxItem {
    public ImageComboBoxItem(string pDescription, object pValue, int pImageIndex) {
      Description = pDescription; Value = pValue; ImageIndex = pImageIndex;
    }
    public string Description { get; set; }
    public object Value { get; set; }
    public int ImageIndex { get; set; }
  }

  public class ImageComboBoxItemCollection : CollectionBase {
    public ImageComboBoxItem this[int pIndex] { get { return (ImageComboBoxItem)List[pIndex]; } }
    public int Add(ImageComboBoxItem pItem) { return List.Add(pItem); }
  }

  public class InvalidValueExceptionEventArgs : EventArgs {
    public InvalidValueExceptionEventArgs(string pErrorText, object pValue) {
      ErrorText = pErrorText; Value = pValue; ExceptionMode = ExceptionMode.DisplayError;
    }
    public ExceptionMode ExceptionMode { get; set; }
    public object Value { get; private set; }
    public string ErrorText { get; set; }
  }
  public delegate void InvalidValueExceptionEventHandler(object sender, InvalidValueExceptionEventArgs e);
}
