// Stand-in for the Infragistics editor controls (UltraWinEditors, UltraWinMaskedEdit, UltraWinEditors.UltraWinCalc,
// UltraWinSchedule, Misc) that FensaFen.UI.WinForms.InfragisticsControls binds. Only the called members; each
// control derives from a WinForms control and its bound property ("Value", "Text", "CheckState", "Color",
// "Image", "ValueObject") holds its value and raises its changed event.
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using Infragistics.Win.UltraWinGrid;

namespace Infragistics.Win.UltraWinEditors {
  public enum NumericType { Integer, Double, Decimal }

  /// <summary>A text-box editor whose Value is its text read as the editor's value type (null when empty).</summary>
  public abstract class UltraValueEditorBase : TextBox {
    private object mValue;
    private bool mSetting;
    public event EventHandler ValueChanged;
    public bool Nullable { get; set; }
    public string NullText { get; set; }
    public string FormatString { get; set; }

    [Bindable(true)]
    public object Value {
      get { return mValue; }
      set {
        if (Equals(mValue, value)) return;
        mValue = value;
        mSetting = true;
        try { Text = FormatValue(value); } finally { mSetting = false; }
        OnValueChanged(EventArgs.Empty);
      }
    }

    protected virtual void OnValueChanged(EventArgs e) {
      if (ValueChanged != null) ValueChanged(this, e);
    }

    protected override void OnTextChanged(EventArgs e) {
      base.OnTextChanged(e);
      if (mSetting) return;
      mValue = ReadText(Text);
      OnValueChanged(EventArgs.Empty);
    }

    protected virtual string FormatValue(object pValue) {
      if (pValue == null || pValue is DBNull) return "";
      var formattable = pValue as IFormattable;
      return formattable != null ? formattable.ToString(FormatString, CultureInfo.CurrentCulture) : pValue.ToString();
    }

    // Text that doesn't read as the value type stays a string, for the binding's parser to refuse.
    protected virtual object ReadText(string pText) {
      if (string.IsNullOrEmpty(pText)) return null;
      return pText;
    }
  }

  public class UltraTextEditor : TextBox { }

  public class UltraNumericEditor : UltraValueEditorBase {
    public string MaskInput { get; set; }
    public NumericType NumericType { get; set; }
    protected override object ReadText(string pText) {
      if (string.IsNullOrEmpty(pText)) return null;
      if (NumericType == NumericType.Integer) {
        int i;
        if (int.TryParse(pText, NumberStyles.Integer, CultureInfo.CurrentCulture, out i)) return i;
      } else {
        double d;
        if (double.TryParse(pText, NumberStyles.Float, CultureInfo.CurrentCulture, out d)) return d;
      }
      return pText;
    }
  }

  public class UltraCurrencyEditor : UltraValueEditorBase {
    public event EventHandler ValueObjectChanged;
    [Bindable(true)]
    public object ValueObject { get { return Value; } set { Value = value; } }
    protected override void OnValueChanged(EventArgs e) {
      base.OnValueChanged(e);
      if (ValueObjectChanged != null) ValueObjectChanged(this, e);
    }
    protected override object ReadText(string pText) {
      decimal d;
      if (decimal.TryParse(pText, NumberStyles.Currency, CultureInfo.CurrentCulture, out d)) return d;
      return base.ReadText(pText);
    }
  }

  public class UltraDateTimeEditor : UltraValueEditorBase {
    protected override object ReadText(string pText) {
      DateTime d;
      if (DateTime.TryParse(pText, CultureInfo.CurrentCulture, DateTimeStyles.None, out d)) return d;
      return base.ReadText(pText);
    }
  }

  public class UltraColorPicker : TextBox {
    private Color mColor;
    public event EventHandler ColorChanged;
    public Color Color {
      get { return mColor; }
      set { if (mColor == value) return; mColor = value; Text = value.Name; if (ColorChanged != null) ColorChanged(this, EventArgs.Empty); }
    }
  }

  public class UltraPictureBox : PictureBox {
    public event EventHandler ImageChanged;
    public new Image Image {
      get { return base.Image; }
      set { if (base.Image == value) return; base.Image = value; if (ImageChanged != null) ImageChanged(this, EventArgs.Empty); }
    }
  }

  /// <summary>A check box; CheckState and ThreeState come from the WinForms check box.</summary>
  // Its own toolbox item, as the real editor has (the WinForms check box's is missing from Mono's System.Design).
  [ToolboxItem(true)]
  public class UltraCheckEditor : CheckBox { }

  /// <summary>A combo over a list data source; Value is the selected item's ValueMember value.</summary>
  public class UltraComboEditor : ComboBox {
    public event EventHandler ValueChanged;
    public bool Nullable { get; set; }
    public string NullText { get; set; }
    public bool ReadOnly { get; set; }
    public new Infragistics.Win.DropDownStyle DropDownStyle { get; set; }
    [Bindable(true)]
    public object Value { get { return SelectedValue; } set { SelectedValue = value; } }
    public void SetDataBinding(object pDataSource, string pDataMember) {
      DataSource = pDataSource;
    }
    protected override void OnSelectedValueChanged(EventArgs e) {
      base.OnSelectedValueChanged(e);
      if (ValueChanged != null) ValueChanged(this, e);
    }
  }


  /// <summary>A set of options; Value is the checked item's data value.</summary>
  public class UltraOptionSet : ListBox {
    private readonly ValueListItemsCollection mItems = new ValueListItemsCollection();
    private int mCheckedIndex = -1;
    public event EventHandler ValueChanged;
    public new ValueListItemsCollection Items { get { return mItems; } }
    public int FocusedIndex { get { return mItems.Count > 0 ? 0 : -1; } }
    public ValueListItem CheckedItem { get { return mCheckedIndex >= 0 && mCheckedIndex < mItems.Count ? mItems[mCheckedIndex] : null; } }
    public int CheckedIndex {
      get { return mCheckedIndex; }
      set { if (mCheckedIndex == value) return; mCheckedIndex = value; if (ValueChanged != null) ValueChanged(this, EventArgs.Empty); }
    }
    [Bindable(true)]
    public object Value {
      get { return CheckedItem == null ? null : CheckedItem.DataValue; }
      set {
        int index = -1;
        for (int i = 0; i < mItems.Count; i++) if (Equals(mItems[i].DataValue, value)) index = i;
        CheckedIndex = index;
      }
    }
  }
}

namespace Infragistics.Win.UltraWinMaskedEdit {
  public enum MaskMode { Raw, IncludeLiterals, IncludePromptChars, IncludeBoth, IncludeLiteralsWithPadding }

  public class UltraMaskedEdit : Infragistics.Win.UltraWinEditors.UltraValueEditorBase {
    public string InputMask { get; set; }
    public MaskMode ClipMode { get; set; }
    public MaskMode DisplayMode { get; set; }
    public MaskMode DataMode { get; set; }
  }
}

namespace Infragistics.Win.UltraWinEditors.UltraWinCalc {
  public class UltraCalculator : TextBox { }
  public class UltraCalculatorDropDown : Infragistics.Win.UltraWinEditors.UltraValueEditorBase {
    protected override object ReadText(string pText) {
      decimal d;
      if (decimal.TryParse(pText, NumberStyles.Number, CultureInfo.CurrentCulture, out d)) return d;
      return base.ReadText(pText);
    }
  }
}

namespace Infragistics.Win.UltraWinSchedule {
  public class UltraCalendarCombo : Infragistics.Win.UltraWinEditors.UltraDateTimeEditor { }
}

namespace Infragistics.Win.Misc {
  // Its own toolbox item, as the real label has (the WinForms label's is missing from Mono's System.Design).
  [ToolboxItem(true)]
  public class UltraLabel : Label {
    private readonly Appearance mAppearance = new Appearance();
    public Appearance Appearance { get { return mAppearance; } }
  }
  public class UltraButton : Button { }
}
