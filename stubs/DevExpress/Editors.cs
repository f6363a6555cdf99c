// Stand-in for DevExpress.XtraEditors and DevExpress.XtraEditors.Repository (the editors and their repository
// items) that FensaFen.UI.WinForms.DevExpressControls binds. Only the called members. Each editor is a WinForms
// control: EditValue (and CheckState, Value) hold the value and raise their changed events, the shown text
// goes through the repository item's FormatEditValue and DisplayFormat, typed text through ParseEditValue,
// and the control's Validating also raises the repository item's Validating with the editor as sender.
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;

namespace DevExpress.XtraEditors.Repository {
  public class RepositoryItem : Component {
    private readonly FormatInfo mDisplayFormat = new FormatInfo();
    private readonly FormatInfo mEditFormat = new FormatInfo();
    private readonly AppearanceObject mAppearanceDisabled = new AppearanceObject();
    public RepositoryItem() { Enabled = true; }
    public event CancelEventHandler Validating;
    public event ConvertEditValueEventHandler FormatEditValue;
    public event ConvertEditValueEventHandler ParseEditValue;
    /// <summary>
    /// ReadOnly, Enabled, BorderStyle and AppearanceDisabled are only stored, and nothing in this
    /// stub reads them. DevExpress applies them to the editor's input and look.
    /// </summary>
    public bool ReadOnly { get; set; }
    public bool Enabled { get; set; }
    public BorderStyles BorderStyle { get; set; }
    public FormatInfo DisplayFormat { get { return mDisplayFormat; } }
    public FormatInfo EditFormat { get { return mEditFormat; } }
    public AppearanceObject AppearanceDisabled { get { return mAppearanceDisabled; } }

    /// <summary>The editor type this item configures.</summary>
    protected virtual Type EditorType { get { return typeof(BaseEdit); } }
    public virtual BaseEdit CreateEditor() { return (BaseEdit)Activator.CreateInstance(EditorType); }

    public virtual string GetDisplayText(object pSender, object pEditValue) {
      var args = new ConvertEditValueEventArgs(pEditValue);
      RaiseFormatEditValue(pSender, args);
      return DisplayFormat.GetDisplayText(args.Value);
    }
    public void RaiseFormatEditValue(object pSender, ConvertEditValueEventArgs pArgs) {
      if (FormatEditValue != null) FormatEditValue(pSender, pArgs);
    }
    public void RaiseParseEditValue(object pSender, ConvertEditValueEventArgs pArgs) {
      if (ParseEditValue != null) ParseEditValue(pSender, pArgs);
    }
    public void RaiseValidating(object pSender, CancelEventArgs pArgs) {
      if (Validating != null) Validating(pSender, pArgs);
    }
  }

  public class RepositoryItemTextEdit : RepositoryItem {
    /// <summary>
    /// MaxLength is never applied in this stub. DevExpress limits the typed text to it, where 0
    /// means no limit.
    /// </summary>
    public int MaxLength { get; set; }
    protected override Type EditorType { get { return typeof(TextEdit); } }
  }

  public class RepositoryItemButtonEdit : RepositoryItemTextEdit {
    private readonly EditorButtonCollection mButtons = new EditorButtonCollection();
    public event ButtonPressedEventHandler ButtonPressed;
    public EditorButtonCollection Buttons { get { return mButtons; } }
    public int ActionButtonIndex { get; set; }
    public void CreateDefaultButton() { if (mButtons.Count == 0) mButtons.Add(new EditorButton()); }
    public void RaiseButtonPressed(object pSender, ButtonPressedEventArgs pArgs) {
      if (ButtonPressed != null) ButtonPressed(pSender, pArgs);
    }
    protected override Type EditorType { get { return typeof(ButtonEdit); } }
  }

  public class RepositoryItemMemoEdit : RepositoryItemTextEdit {
    protected override Type EditorType { get { return typeof(MemoEdit); } }
  }
  public class RepositoryItemMemoExEdit : RepositoryItemButtonEdit {
    public bool WordWrap { get; set; }
    protected override Type EditorType { get { return typeof(MemoExEdit); } }
  }
  public class RepositoryItemCheckEdit : RepositoryItem {
    public bool AllowGrayed { get; set; }
    protected override Type EditorType { get { return typeof(CheckEdit); } }
  }
  public class RepositoryItemDateEdit : RepositoryItemButtonEdit {
    protected override Type EditorType { get { return typeof(DateEdit); } }
  }
  public class RepositoryItemTimeEdit : RepositoryItemButtonEdit {
    protected override Type EditorType { get { return typeof(TimeEdit); } }
  }
  public class RepositoryItemSpinEdit : RepositoryItemButtonEdit {
    /// <summary>
    /// MinValue and MaxValue are only stored, so SpinEdit.Value accepts any decimal here.
    /// DevExpress keeps the value within them when they are set.
    /// </summary>
    public decimal MaxValue { get; set; }
    public decimal MinValue { get; set; }
    protected override Type EditorType { get { return typeof(SpinEdit); } }
  }
  public class RepositoryItemCalcEdit : RepositoryItemButtonEdit {
    protected override Type EditorType { get { return typeof(CalcEdit); } }
  }
  public class RepositoryItemColorEdit : RepositoryItemButtonEdit {
    protected override Type EditorType { get { return typeof(ColorEdit); } }
  }
  public class RepositoryItemComboBox : RepositoryItemButtonEdit {
    protected override Type EditorType { get { return typeof(ComboBoxEdit); } }
  }
  public class RepositoryItemPopupContainerEdit : RepositoryItemButtonEdit {
    protected override Type EditorType { get { return typeof(PopupContainerEdit); } }
  }
  public class RepositoryItemImageEdit : RepositoryItemButtonEdit {
    protected override Type EditorType { get { return typeof(ImageEdit); } }
  }
  public class RepositoryItemPictureEdit : RepositoryItem {
    protected override Type EditorType { get { return typeof(PictureEdit); } }
  }

  /// <summary>A lookup over a list: the edit value is an item's ValueMember, the text its DisplayMember.</summary>
  public class RepositoryItemLookUpEditBase : RepositoryItemButtonEdit {
    public RepositoryItemLookUpEditBase() { NullText = "[EditValue is null]"; }
    public object DataSource { get; set; }
    public string DisplayMember { get; set; }
    public string ValueMember { get; set; }
    public string NullText { get; set; }

    public override string GetDisplayText(object pSender, object pEditValue) {
      if (pEditValue == null || pEditValue is DBNull) return NullText;
      var list = DataSource == null ? null : ListBindingHelper.GetList(DataSource) as IList;
      if (list != null) {
        foreach (object item in list) {
          if (Equals(Member(item, ValueMember), pEditValue)) return Convert.ToString(Member(item, DisplayMember));
        }
      }
      return base.GetDisplayText(pSender, pEditValue);
    }

    private static object Member(object pItem, string pMember) {
      if (string.IsNullOrEmpty(pMember)) return pItem;
      var pd = TypeDescriptor.GetProperties(pItem)[pMember];
      return pd == null ? pItem : pd.GetValue(pItem);
    }
  }

  public class RepositoryItemLookUpEdit : RepositoryItemLookUpEditBase {
    private readonly LookUpColumnInfoCollection mColumns = new LookUpColumnInfoCollection();
    public bool ShowHeader { get; set; }
    public LookUpColumnInfoCollection Columns { get { return mColumns; } }
    protected override Type EditorType { get { return typeof(LookUpEdit); } }
  }

  public class RepositoryItemGridLookUpEdit : RepositoryItemLookUpEditBase {
    private readonly DevExpress.XtraGrid.Views.Grid.GridView mView = new DevExpress.XtraGrid.Views.Grid.GridView();
    public DevExpress.XtraGrid.Views.Grid.GridView View { get { return mView; } }
    protected override Type EditorType { get { return typeof(GridLookUpEdit); } }
  }

  public class RepositoryItemImageComboBox : RepositoryItemComboBox {
    private readonly ImageComboBoxItemCollection mItems = new ImageComboBoxItemCollection();
    public ImageComboBoxItemCollection Items { get { return mItems; } }
    public ShowDropDown ShowDropDown { get; set; }
    public object SmallImages { get; set; }
    public object LargeImages { get; set; }
    public bool CycleOnDblClick { get; set; }
    public override string GetDisplayText(object pSender, object pEditValue) {
      foreach (ImageComboBoxItem item in mItems)
        if (Equals(item.Value, pEditValue)) return item.Description;
      return base.GetDisplayText(pSender, pEditValue);
    }
    protected override Type EditorType { get { return typeof(ImageComboBoxEdit); } }
  }
}

namespace DevExpress.XtraEditors {
  public enum LabelAutoSizeMode { Default, None, Horizontal, Vertical }

  /// <summary>The base editor: EditValue with EditValueChanged, shown as the repository item formats it.</summary>
  public class BaseEdit : Control {
    private RepositoryItem mProperties;
    private object mEditValue;
    private bool mSettingText;
    public event EventHandler EditValueChanged;

    public BaseEdit() { SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true); }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
    public RepositoryItem Properties {
      get { if (mProperties == null) mProperties = CreateRepositoryItem(); return mProperties; }
    }
    protected virtual RepositoryItem CreateRepositoryItem() { return new RepositoryItem(); }

    [Bindable(true)]
    public object EditValue {
      get { return mEditValue; }
      set {
        if (Equals(mEditValue, value)) return;
        mEditValue = value;
        OnEditValueChanged();
      }
    }

    protected virtual void OnEditValueChanged() {
      RefreshText();
      if (EditValueChanged != null) EditValueChanged(this, EventArgs.Empty);
    }

    public void RefreshText() {
      mSettingText = true;
      try { Text = Properties.GetDisplayText(this, mEditValue); } finally { mSettingText = false; }
      Invalidate();
    }

    // Text set from outside is what the user typed: it becomes the edit value through ParseEditValue.
    protected override void OnTextChanged(EventArgs e) {
      base.OnTextChanged(e);
      if (mSettingText) return;
      var args = new ConvertEditValueEventArgs(Text);
      Properties.RaiseParseEditValue(this, args);
      mEditValue = args.Value;
      if (EditValueChanged != null) EditValueChanged(this, EventArgs.Empty);
      Invalidate();
    }

    protected override void OnValidating(CancelEventArgs e) {
      base.OnValidating(e);
      Properties.RaiseValidating(this, e);
    }

    protected override void OnPaint(PaintEventArgs e) {
      base.OnPaint(e);
      TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, ForeColor, TextFormatFlags.VerticalCenter);
    }
  }

  public class TextEdit : BaseEdit {
    public new RepositoryItemTextEdit Properties { get { return (RepositoryItemTextEdit)base.Properties; } }
    protected override RepositoryItem CreateRepositoryItem() { return new RepositoryItemTextEdit(); }
  }

  public class ButtonEdit : TextEdit {
    public new RepositoryItemButtonEdit Properties { get { return (RepositoryItemButtonEdit)base.Properties; } }
    protected override RepositoryItem CreateRepositoryItem() { return new RepositoryItemButtonEdit(); }
  }

  public class MemoEdit : TextEdit {
    public new RepositoryItemMemoEdit Properties { get { return (RepositoryItemMemoEdit)base.Properties; } }
    protected override RepositoryItem CreateRepositoryItem() { return new RepositoryItemMemoEdit(); }
  }

  public class MemoExEdit : ButtonEdit {
    public new RepositoryItemMemoExEdit Properties { get { return (RepositoryItemMemoExEdit)base.Properties; } }
    protected override RepositoryItem CreateRepositoryItem() { return new RepositoryItemMemoExEdit(); }
  }

  public class DateEdit : ButtonEdit {
    public new RepositoryItemDateEdit Properties { get { return (RepositoryItemDateEdit)base.Properties; } }
    protected override RepositoryItem CreateRepositoryItem() { return new RepositoryItemDateEdit(); }
  }

  public class TimeEdit : ButtonEdit {
    public new RepositoryItemTimeEdit Properties { get { return (RepositoryItemTimeEdit)base.Properties; } }
    protected override RepositoryItem CreateRepositoryItem() { return new RepositoryItemTimeEdit(); }
  }

  public class SpinEdit : ButtonEdit {
    public new RepositoryItemSpinEdit Properties { get { return (RepositoryItemSpinEdit)base.Properties; } }
    protected override RepositoryItem CreateRepositoryItem() { return new RepositoryItemSpinEdit(); }
    public decimal Value { get { return EditValue == null ? 0m : Convert.ToDecimal(EditValue); } set { EditValue = value; } }
  }

  public class CalcEdit : ButtonEdit {
    public new RepositoryItemCalcEdit Properties { get { return (RepositoryItemCalcEdit)base.Properties; } }
    protected override RepositoryItem CreateRepositoryItem() { return new RepositoryItemCalcEdit(); }
  }

  public class ColorEdit : ButtonEdit {
    public new RepositoryItemColorEdit Properties { get { return (RepositoryItemColorEdit)base.Properties; } }
    protected override RepositoryItem CreateRepositoryItem() { return new RepositoryItemColorEdit(); }
  }

  public class ComboBoxEdit : ButtonEdit {
    public new RepositoryItemComboBox Properties { get { return (RepositoryItemComboBox)base.Properties; } }
    protected override RepositoryItem CreateRepositoryItem() { return new RepositoryItemComboBox(); }
  }

  public class PopupContainerEdit : ButtonEdit {
    public new RepositoryItemPopupContainerEdit Properties { get { return (RepositoryItemPopupContainerEdit)base.Properties; } }
    protected override RepositoryItem CreateRepositoryItem() { return new RepositoryItemPopupContainerEdit(); }
  }

  public class ImageEdit : ButtonEdit {
    public new RepositoryItemImageEdit Properties { get { return (RepositoryItemImageEdit)base.Properties; } }
    protected override RepositoryItem CreateRepositoryItem() { return new RepositoryItemImageEdit(); }
  }

  public class PictureEdit : BaseEdit {
    public new RepositoryItemPictureEdit Properties { get { return (RepositoryItemPictureEdit)base.Properties; } }
    protected override RepositoryItem CreateRepositoryItem() { return new RepositoryItemPictureEdit(); }
  }

  public class ImageComboBoxEdit : ComboBoxEdit {
    public event EventHandler ValueChanged;
    public new RepositoryItemImageComboBox Properties { get { return (RepositoryItemImageComboBox)base.Properties; } }
    protected override RepositoryItem CreateRepositoryItem() { return new RepositoryItemImageComboBox(); }
    [Bindable(true)]
    public object Value { get { return EditValue; } set { EditValue = value; } }
    protected override void OnEditValueChanged() {
      base.OnEditValueChanged();
      if (ValueChanged != null) ValueChanged(this, EventArgs.Empty);
    }
  }

  /// <summary>A lookup editor; closing its drop-down raises CloseUp with the chosen value.</summary>
  public class LookUpEditBase : ButtonEdit {
    public event CloseUpEventHandler CloseUp;
    /// <summary>Closes the drop-down with a chosen value (null: nothing chosen).</summary>
    public void ClosePopup(object pValue) {
      var args = new CloseUpEventArgs(pValue);
      if (CloseUp != null) CloseUp(this, args);
      if (args.AcceptValue && args.Value != null) EditValue = args.Value;
    }
  }

  public class LookUpEdit : LookUpEditBase {
    public new RepositoryItemLookUpEdit Properties { get { return (RepositoryItemLookUpEdit)base.Properties; } }
    protected override RepositoryItem CreateRepositoryItem() { return new RepositoryItemLookUpEdit(); }
  }

  public class GridLookUpEdit : LookUpEditBase {
    public new RepositoryItemGridLookUpEdit Properties { get { return (RepositoryItemGridLookUpEdit)base.Properties; } }
    protected override RepositoryItem CreateRepositoryItem() { return new RepositoryItemGridLookUpEdit(); }
  }

  /// <summary>A check editor: CheckState with CheckStateChanged; EditValue is true, false or null.</summary>
  public class CheckEdit : BaseEdit {
    private CheckState mCheckState;
    public event EventHandler CheckStateChanged;
    public new RepositoryItemCheckEdit Properties { get { return (RepositoryItemCheckEdit)base.Properties; } }
    protected override RepositoryItem CreateRepositoryItem() { return new RepositoryItemCheckEdit(); }
    [Bindable(true)]
    public CheckState CheckState {
      get { return mCheckState; }
      set {
        if (mCheckState == value) return;
        mCheckState = value;
        EditValue = value == CheckState.Indeterminate ? (object)null : value == CheckState.Checked;
        if (CheckStateChanged != null) CheckStateChanged(this, EventArgs.Empty);
      }
    }
    public bool Checked { get { return mCheckState == CheckState.Checked; } set { CheckState = value ? CheckState.Checked : CheckState.Unchecked; } }
  }

  // Its own toolbox item, as the real label has (the WinForms label's is missing from Mono's System.Design).
  [ToolboxItem(true)]
  public class LabelControl : Label {
    /// <summary>
    /// AutoSizeMode is only stored here, and the WinForms label's own AutoSize still governs
    /// sizing. In DevExpress this mode sets how the label resizes.
    /// </summary>
    public LabelAutoSizeMode AutoSizeMode { get; set; }
  }
}
