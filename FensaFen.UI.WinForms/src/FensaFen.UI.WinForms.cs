/*
 * Binds Windows Forms controls to properties of a bound type or data source. A
 * ControlBindingManager keeps a ControlBindingDescriptorCollection that maps each control to a
 * property. For each descriptor, BindCore looks up a ControlDataBinder for the control's type in
 * ControlBinderMap, registers the property descriptor with the data source and attaches a
 * FensaFenBinding. The binder routes values through the descriptor's IDataConverter in Parse,
 * Format and Validating handlers, and FensaFenBinding reports errors to an ErrorProvider the
 * manager shares. DataBinder scores how well a control kind fits a converter, ControlSuite loads
 * binder assemblies through UIAssemblyFns, and FontFns shares equal Font instances.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using System.Collections;
using System.Drawing;
using System.Drawing.Design;
using Reflect=System.Reflection;
using FensaFen;
using FensaFen.Util;
using log4net;
namespace FensaFen.UI.WinForms {
/// <summary>
/// Holds at most one descriptor per control: every Add path ends in Add(ControlBindingDescriptor),
/// which removes an existing descriptor for the same control before appending the new one.
/// </summary>
public class ControlBindingDescriptorCollection : BindingDescriptorCollection {
public ControlBindingDescriptor this[int pIndex] {
get { return (ControlBindingDescriptor) base[pIndex]; }
}// this[]
protected override Type CollectionType { get { return typeof(ControlBindingDescriptor); } }//CollectionType	
/// <summary>
/// Passes a null converter to the three-argument overload, so the same BoundType precondition
/// applies.
/// </summary>
public ControlBindingDescriptor Add(Control pControl, string pPropertyPath) {
return this.Add(pControl, pPropertyPath, null);
} // Add
/// <summary>
/// Builds the descriptor by resolving the property path against BoundType, which must already be
/// set, otherwise InvalidOperationException is thrown before anything is added.
/// </summary>
public ControlBindingDescriptor Add(Control pControl, string pPropertyPath, IDataConverter pConverter) {
if (this.BoundType == null) 
throw new InvalidOperationException("Datasource or BoundType must be set before adding bindings with this signature.");
ControlBindingDescriptor lBindingDescriptor = new ControlBindingDescriptor(pControl, this.BoundType, pPropertyPath, pConverter);
Add(lBindingDescriptor);
return lBindingDescriptor;
} // Add
public ControlBindingDescriptor Add( Control pControl, ViewDescriptor pViewDescriptor) {
ControlBindingDescriptor lBindingDescriptor = new ControlBindingDescriptor(pControl, pViewDescriptor);
Add(lBindingDescriptor);
return lBindingDescriptor;
} // Add
/// <summary>
/// Lookup is by control reference, so re-adding a control replaces its old descriptor, and the
/// replacement moves to the end of the list.
/// </summary>
public ControlBindingDescriptor Add(ControlBindingDescriptor pDescriptor) {
ControlBindingDescriptor lOldControlDescriptor = this.Get(pDescriptor.Control);
if (lOldControlDescriptor != null) 
// Remove existing descriptor for this control
Remove(lOldControlDescriptor);
this.List.Add(pDescriptor);
return pDescriptor;
} // Add
/// <summary>
/// Adds one descriptor per direct child of the container, all sharing one view descriptor;
/// grandchildren are not visited, and a child already in the collection is replaced.
/// </summary>
public void AddGroup(Control pContainerControl, ViewDescriptor pViewDescriptor) {
foreach (Control lControl in pContainerControl.Controls) {
Add(lControl, pViewDescriptor);
}
} // AddGroup
/// <summary>
/// Binds the control first, then writes the view descriptor's DisplayName into the label control.
/// </summary>
public void AddWithLabel(Control pControl, Control pLabelControl, ViewDescriptor pViewDescriptor) {
this.Add(pControl, pViewDescriptor);
this.SetLabelText(pLabelControl, pViewDescriptor);
} // AddWithLabel
public void AddGroupWithLabel(Control pContainerControl, Control pLabelControl, ViewDescriptor pViewDescriptor) {
this.AddGroup(pContainerControl, pViewDescriptor);
this.SetLabelText(pLabelControl, pViewDescriptor);
} // AddWithLabel
/// <summary>
/// Linear search by reference equality that returns null on a miss, which the Remove overloads pass
/// straight on.
/// </summary>
public ControlBindingDescriptor Get(Control pControl) {
foreach (ControlBindingDescriptor lDescriptor in this.List) {
if (lDescriptor.Control == pControl)
return lDescriptor;
}
return null;
} // Get
public ControlBindingDescriptor Get(string pPropertyPath) { return (ControlBindingDescriptor) base.Get(pPropertyPath); }
/// <summary>
/// Null is ignored, so a failed lookup in Remove(Control) or Remove(string) removes nothing.
/// </summary>
public void Remove(ControlBindingDescriptor pDescriptor) {
if (pDescriptor != null)
this.List.Remove(pDescriptor);
} // Remove
public void Remove(Control pControl) {
ControlBindingDescriptor lDescriptor = Get(pControl);
Remove(lDescriptor);
} // Remove
public void Remove(string pPropertyPath) {
ControlBindingDescriptor lDescriptor = this.Get(pPropertyPath);
Remove(lDescriptor);
} // Remove
/// <summary>
/// The label text is written through the binder registered for the label's own control type, so any
/// control type that ControlBinderMap knows can act as the label.
/// </summary>
protected void SetLabelText(Control pLabelControl, ViewDescriptor pViewDescriptor) {
ControlDataBinder lDataBinder = ControlBinderMap.Instance.GetDataBinder(pLabelControl.GetType());
lDataBinder.SetControlValue(pLabelControl, pViewDescriptor.DisplayName);
} // SetLabelText
} // class ControlBindingDescriptorCollection
} // namespace FensaFen.UI.WinForms





namespace FensaFen.UI.WinForms {
/// <summary>
/// Binds every descriptor's control to the manager's BindingSource through BindCore, and hands its
/// one ErrorProvider to each binding that has none of its own.
/// </summary>
[DesignerAttribute("FensaFen.UI.WinForms.Design.ControlBindingManagerDesigner, FensaFen.UI.WinForms.Design")]
[ToolboxBitmap(typeof(Bitmap))]
[ToolboxItem(true)]
public class ControlBindingManager : BindingManager {
[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
[Browsable(false)]
public ControlBindingDescriptorCollection Descriptors {
// The cast holds because CreateBindingDescriptorCollection below supplies a
// ControlBindingDescriptorCollection.
get { return (ControlBindingDescriptorCollection) base.Descriptors; }
}//Descriptors	
/// <summary>
/// One ErrorProvider shared by all bindings this manager creates; each constructor creates it.
/// </summary>
private ErrorProvider mErrorProvider;
public ControlBindingManager() {
this.mErrorProvider = new ErrorProvider();
} // ctor
public ControlBindingManager(IContainer pContainer) : base(pContainer) {
this.mErrorProvider = new ErrorProvider();
} // ctor
  /// <summary>
  /// Constructs a ControlBindingManager for use with an entity type
  /// </summary> 
  public ControlBindingManager(Type pBoundType) : this() {
    // Setting BoundType here meets the precondition of Descriptors.Add(Control, string).
    this.BoundType = pBoundType;
  }
  /// <summary>
  /// Constructs a ControlBindingManager for use with a BindingSource
  /// </summary>    
  public ControlBindingManager(BindingSource pBindingSource) : this() {
    this.BindingSource = pBindingSource;
  }
  /// <summary>
  /// Constructs a ControlBindingManager for use with a DataView or a List
  /// </summary>    
  public ControlBindingManager(object pDataSource) : this() {
    // Sets the data source on the manager's existing BindingSource instead of replacing the
    // BindingSource itself.
    this.BindingSource.DataSource = pDataSource;
  }
/// <summary>
/// Factory hook that makes Descriptors hold ControlBindingDescriptor items, which the Descriptors
/// cast depends on.
/// </summary>
protected override BindingDescriptorCollection CreateBindingDescriptorCollection() {
return new ControlBindingDescriptorCollection();
} // CreateBindingDescriptorCollection
/// <summary>
/// Per-descriptor binding: checks DataSource, finds the binder for the control's runtime type,
/// makes the property descriptor known to the data source, registers BoundType with
/// BoundTypeDescriptionProvider, and only then creates the binding.
/// </summary>
protected override void BindCore(BindingDescriptor pDescriptor) {
ControlBindingDescriptor lDescriptor = (ControlBindingDescriptor) pDescriptor;
Control lCtrl = lDescriptor.Control;
if (this.DataSource == null)
throw new InvalidOperationException("Can't bind to a null datasource");
ControlDataBinder lDataBinder = ControlBinderMap.Instance.GetDataBinder(lCtrl.GetType());
// A null binder from ControlBinderMap stops binding with NotSupportedException naming the control
// type.
if (lDataBinder == null)
throw new NotSupportedException("Could not locate a suitable binder for a " + lCtrl.GetType().Name + ". Are you missing an assembly reference?");
PropertyDescriptor lPropertyDesc = lDescriptor.ViewDescriptor.PropertyDescriptor;
// An IAdaptiveList takes the property descriptor itself; any other source gets it through the
// PropertyDescriptorList kept for BoundType. Either way this happens before Bind creates the
// binding.
if (this.DataSource is IAdaptiveList) {
IAdaptiveList lList = this.DataSource as IAdaptiveList;
lList.AddPropertyDescriptor(lPropertyDesc);
} else
PropertyDescriptorList.Get(this.BoundType).Add(lPropertyDesc);
BoundTypeDescriptionProvider.Register(this.BoundType);
FensaFenBinding lBinding = lDataBinder.Bind(this.BindingSource, lDescriptor);
// A binder may already have given the binding its own provider; only bindings without one get the
// shared provider.
if (lBinding.ErrorProvider == null) lBinding.ErrorProvider = this.mErrorProvider;
} // BindCore
/// <summary>
/// Unbinding goes through the binder for the control's type, which removes both the binding and the
/// Validating handler.
/// </summary>
protected override void UnbindCore(BindingDescriptor pDescriptor) {
ControlBindingDescriptor lDescriptor = (ControlBindingDescriptor) pDescriptor;
Control lCtrl = lDescriptor.Control;
ControlDataBinder lDataBinder = ControlBinderMap.Instance.GetDataBinder(lCtrl.GetType());
lDataBinder.Unbind(lCtrl);
} // UnbindCore
} // class ControlBindingManager
} // namespace FensaFen.UI.WinForms





namespace FensaFen.UI.WinForms {
/// <summary>
/// Binds one kind of control through the single control property named by BindingPropertyName,
/// reads and writes that property by reflection, and converts values through the descriptor's
/// IDataConverter.
/// </summary>
public abstract class ControlDataBinder : DataBinder {
public override UIDataBinderMap BinderMap { get { return ControlBinderMap.Instance; } }
/// <summary>
/// Resolved by reflection on every access, from ControlType and BindingPropertyName.
/// </summary>
protected System.Reflection.PropertyInfo ControlValueProperty {
get { return ReflectionFns.GetProperty(this.ControlType, this.BindingPropertyName); }
} // ControlValueProperty
public abstract string BindingPropertyName { get; }

/// <summary>
/// True when the control already has a binding on this binder's property; a null control counts as
/// unbound.
/// </summary>
public bool AlreadyBound(Control pControl) {
if (pControl == null) return false;
return (pControl.DataBindings[this.BindingPropertyName] != null);
}
/// <summary>
/// The order matters: the descriptor hook runs, the control gets its editability, any existing
/// binding on the same property is removed so DataBindings.Add is not given a duplicate, and
/// handlers are attached before the binding is added.
/// </summary>
public FensaFenBinding Bind(object pDataSource, ControlBindingDescriptor pBindingDescriptor) {
UpdateBindingDescriptor(pBindingDescriptor);
Control lControl = pBindingDescriptor.Control;
ViewDescriptor lDescriptor = pBindingDescriptor.ViewDescriptor;
this.InitializeControl(lControl, lDescriptor);
if (lControl.DataBindings[this.BindingPropertyName] != null) this.Unbind(lControl);
FensaFenBinding lBinding = new FensaFenBinding(this.BindingPropertyName, pDataSource, pBindingDescriptor);
// Parse and the Validating check are wired only when the converter can parse; Format is wired only
// when it can format.
if (lDescriptor.DataConverter.CanParse) lBinding.Parse += new ConvertEventHandler(this.ParseHandler);
if (lDescriptor.DataConverter.CanFormat) lBinding.Format += new ConvertEventHandler(this.FormatHandler);
// The Unbind call above has already detached an earlier Validating subscription, so rebinding does
// not stack handlers.
if (lDescriptor.DataConverter.CanParse) lControl.Validating += new CancelEventHandler(this.ValidatingHandler);
lControl.DataBindings.Add(lBinding);
return lBinding;
} // Bind
/// <summary>
/// UnInitializeControl always runs, but the binding and the Validating handler are detached only
/// when a binding exists on this property.
/// </summary>
public void Unbind(Control pControl) {
Binding lBinding = pControl.DataBindings[this.BindingPropertyName];
UnInitializeControl(pControl);
if (lBinding != null) {
pControl.DataBindings.Remove(lBinding);
pControl.Validating -= new CancelEventHandler(ValidatingHandler);
}
} // Unbind
protected virtual void UpdateBindingDescriptor(BindingDescriptor pBindingDescriptor) {}
/// <summary>
/// Default initialisation only maps the converter's Editability onto Enabled.
/// </summary>
public virtual void InitializeControl(Control pControl, ViewDescriptor pDescriptor) {
SetControlEditability(pControl, pDescriptor.DataConverter.Editability);
} // InitializeControl
public virtual void UnInitializeControl(Control pControl) {} // UnInitializeControl
protected virtual void SetControlEditability(Control pControl, Editability pEditability) {
pControl.Enabled = EditabilityFns.IsEditable(pEditability);
} // SetControlEditability
/// <summary>
/// Reads the bound control property by reflection. ValidatingHandler uses it to fetch the value it
/// test-parses.
/// </summary>
internal protected virtual object GetControlValue(Control pControl) {
return this.ControlValueProperty.GetValue(pControl, null);
} // GetControlValue
internal protected virtual void SetControlValue(Control pControl, object pValue) {
this.ControlValueProperty.SetValue(pControl, pValue, null);
} // SetControlValue
/// <summary>
/// Runs when the binding pushes a control value to the data source; the converter's result for the
/// target type replaces the value.
/// </summary>
protected virtual void ParseHandler(object pSender, ConvertEventArgs pArgs) {
IDataConverter lConverter = ((FensaFenBinding) pSender).BindingDescriptor.DataConverter;
pArgs.Value = lConverter.Parse(pArgs.DesiredType, pArgs.Value);
} // ParseHandler
/// <summary>
/// Runs when a data value is pulled into the control; the converter turns it into the control
/// property's type.
/// </summary>
protected virtual void FormatHandler(object pSender, ConvertEventArgs pArgs) {
IDataConverter lConverter = ((FensaFenBinding) pSender).BindingDescriptor.DataConverter;
pArgs.Value = lConverter.Format(pArgs.DesiredType, pArgs.Value);
} // FormatHandler
/// <summary>
/// Cancels validation, which keeps focus in the control, when the control's value cannot be parsed.
/// For a nested path, a null along the path on the current item shows a message and returns without
/// parsing, which lets validation pass.
/// </summary>
protected virtual void ValidatingHandler(object pSender, System.ComponentModel.CancelEventArgs pArgs) {
Control lControl = (Control) pSender;
// The cast holds because Bind only adds FensaFenBinding instances on this property.
FensaFenBinding lBinding = (FensaFenBinding) lControl.DataBindings[this.BindingPropertyName];
IDataConverter lConverter = lBinding.BindingDescriptor.DataConverter;
ViewDescriptor lViewDescr = lBinding.BindingDescriptor.ViewDescriptor;
string lPropertyPath = lViewDescr.PropertyPath;
if (IsNestedPropertyPath(lPropertyPath)) {
System.Windows.Forms.CurrencyManager lMgr = (System.Windows.Forms.CurrencyManager) lControl.BindingContext[lBinding.DataSource];
// A negative position means there is no current item, so there is nothing to check.
if (lMgr.Position < 0)
return;
if (! ResolvablePropertyPath(lMgr.Current, lPropertyPath)) {
MessageBox.Show("Cannot set value. " + lPropertyPath + " contains a null navigation on " + lViewDescr.PropertyRoot + ".");
return;
}
}
// The parse result is thrown away and only success counts; the value is actually converted in
// ParseHandler when the binding writes it back.
object lValue = this.GetControlValue(lControl);
try {
lConverter.Parse(lConverter.DataType, lValue);
}
catch {
// Any exception from Parse cancels validation.
pArgs.Cancel = true;
}
} // ValidatingHandler
} // class ControlDataBinder
} // namespace FensaFen.UI.WinForms





namespace FensaFen.UI.WinForms {
/// <summary>
/// The walk starts at the descendant's parent, so a control is never reported as its own ancestor.
/// </summary>
public class ControlFns {
public static bool IsAncestorOf(Control pAncestor, Control pDescendant) {
Control lOther = pDescendant.Parent;
while (lOther != null) {
if (pAncestor == lOther) return true;
lOther = lOther.Parent;
} // while
return false;
} //IsAncestorOf
/// <summary>
/// Same test with the arguments swapped.
/// </summary>
public static bool IsDescendantOf(Control pDescendant, Control pAncestor) {
return IsAncestorOf(pAncestor, pDescendant);
} // IsDescendantOf
private ControlFns() {} // disable default constructor
} // ControlFns
} // namespace FensaFen.UI.WinForms





namespace FensaFen.UI.WinForms {
/// <summary>
/// Describes a family of controls by the assembly that holds its binders. The assembly is loaded in
/// the constructor, so a load failure leaves BindersAssembly null.
/// </summary>
public class ControlSuite {
private string mDisplayName;
private string mBindersAssemblyName;
private Reflect.Assembly mBindersAssembly;
  private string[] mSupportedAssemblyNames;
  private Version mSupportedVersion;
  
/// <summary>
/// Usable only when the binders assembly loaded and ControlBinderMap finds designable
/// ControlDataBinder types in it.
/// </summary>
public bool IsUsable {
get {
if (this.BindersAssembly == null) return false;
return ControlBinderMap.Instance.IncludesDesignableBindersFrom(this.BindersAssembly, typeof(ControlDataBinder));
}
}
public bool IsAuthorized {
get {
// A suite whose DisplayName equals the built-in suite's is always authorised; any other suite
// needs the ThirdPartyControls right.
if (this.DisplayName == Dotnet.DisplayName) return true;
return AuthHelper.IsAuthorizedFor(AuthorizationRight.ThirdPartyControls);
}
}
public string DisplayName     { get { return this.mDisplayName; } }
    public string BindersAssemblyName  { get { return this.mBindersAssemblyName; } }
public Reflect.Assembly BindersAssembly { get { return this.mBindersAssembly; } }
public string[] SupportedAssemblyNames {
get { return this.mSupportedAssemblyNames; }
set { this.mSupportedAssemblyNames = value; }
}
public Version SupportedVersion {
get { return this.mSupportedVersion; }
set { this.mSupportedVersion = value; }
}
public bool CanLoadAssembly { get {return this.BindersAssembly != null;} }

/// <summary>
/// Defaults to no supported assembly names and a zero Version.
/// </summary>
private ControlSuite(string pDisplayName, string pBindersAssemblyName) : this(pDisplayName, pBindersAssemblyName, new string[0], new Version()) {
} // ctor
private ControlSuite(string pDisplayName, string pBindersAssemblyName, string[] pSupportedAssemblyNames, Version pSupportedVersion) {
this.mDisplayName = pDisplayName;
this.mBindersAssemblyName = pBindersAssemblyName;
// LoadQualified returns null instead of throwing when the assembly cannot be loaded, so this
// constructor still completes.
this.mBindersAssembly = UIAssemblyFns.LoadQualified(this.BindersAssemblyName);
this.mSupportedAssemblyNames = pSupportedAssemblyNames;
this.mSupportedVersion = pSupportedVersion;
} // ctor
public override string ToString() {
return this.DisplayName;
} // ToString
/// <summary>
/// Static suites are built during type initialisation, and each loads its binders assembly at that
/// time.
/// </summary>
public static ControlSuite Dotnet = new ControlSuite(
".NET (Permanent)",
"FensaFen.UI.WinForms.DotnetControls"
);
    
  public static ControlSuite DevExpress = new ControlSuite(
    "DevExpress",
    "FensaFen.UI.WinForms.DevExpressControls",
    new string[]{"DevExpress.Data.v22.2", "DevExpress.Utils.v22.2", "DevExpress.XtraEditors.v22.2", "DevExpress.XtraGrid.v22.2"},
    new Version(22, 2, 5, 0));

/// <summary>
/// Static initialisers run in textual order, so this array must stay below the suite fields or it
/// would capture nulls.
/// </summary>
public static ControlSuite[] AllSuites = new ControlSuite[] {Dotnet, DevExpress};

} // class ControlSuite
} //namespace FensaFen.UI.WinForms





namespace FensaFen.UI.WinForms {
/// <summary>
/// Base for binders: each reports a ControlType and a fitness score for a converter. The
/// GetStandard helpers give shared scores for common control kinds.
/// </summary>
public abstract class DataBinder : IUIDataBinder, IUIBinder {
private Type mPreferredControlType;
public abstract Type ControlType { get; }
/// <summary>
/// Falls back to ControlType until a preferred type is set; setting null brings the fallback back.
/// </summary>
public virtual Type PreferredControlType {
get {
if (this.mPreferredControlType != null)
return this.mPreferredControlType;
else
return ControlType;
}
set { this.mPreferredControlType = value; }
}
/// <summary>
/// Both public entry points return the subclass's base fitness unchanged.
/// </summary>
public double GetFitness(IDataConverter pConverter) {return GetBaseFitness(pConverter);}
public double GetBaseFitnessInternal(IDataConverter pConverter) {return GetBaseFitness(pConverter);}
protected abstract double GetBaseFitness(IDataConverter pConverter);
/// <summary>
/// Plain strings score High and string-typed list converters ModeratelyHigh. NumericConverter
/// scores ModeratelyHigh, DateTime and bool Low, IList types Minimum and anything else VeryLow; the
/// string test runs first.
/// </summary>
protected double GetStandardTextBoxFitness(IDataConverter pConverter) {
if (pConverter.DataType == typeof(string)) {
if (pConverter is ListConverter)
return UIFitness.ModeratelyHigh;
else
return UIFitness.High;
} // if
if (pConverter is NumericConverter)
return UIFitness.ModeratelyHigh;
if (pConverter.DataType == typeof(DateTime))
return UIFitness.Low;
if (pConverter.DataType == typeof(bool))
return UIFitness.Low;
if (typeof(IList).IsAssignableFrom(pConverter.DataType))
return UIFitness.Minimum;
return UIFitness.VeryLow;
} // GetStandardTextBoxFitness
/// <summary>
/// Combo boxes fit list converters only; every other converter scores None.
/// </summary>
protected double GetStandardComboBoxFitness(IDataConverter pConverter) {
if (pConverter is ListConverter)
return UIFitness.High;
return UIFitness.None;
} // GetStandardComboBoxFitness
protected double GetStandardDatePickerFitness(IDataConverter pConverter) {
if (pConverter.DataType == typeof(DateTime))
return UIFitness.High;
return UIFitness.None;
} // GetStandardDatePickerFitness
protected double GetStandardCheckBoxFitness(IDataConverter pConverter) {
if (pConverter.DataType == typeof(bool))
return UIFitness.High;
return UIFitness.None;
} // GetStandardCheckBoxFitness
public abstract UIDataBinderMap BinderMap {get;}
/// <summary>
/// Walks a dotted path by reflection and returns false at the first null before a segment is read.
/// A null path or a single segment returns true unchecked. Example: with "Order.Customer.Name" and
/// a null Customer, the loop reads Order, then Customer, and returns false before reading Name. A
/// null final value still counts as resolvable.
/// </summary>
protected static bool ResolvablePropertyPath(object pInstance, string pPropertyPath) {
if (pPropertyPath == null) return true;
string[] lProperties = pPropertyPath.Split('.');
object lInstance = pInstance;
if (lProperties.Length > 1) {
for (int i = 0; i < lProperties.Length; i++) {
if (lInstance == null) return false;
lInstance = ReflectionFns.GetProperty(lInstance.GetType(), lProperties[i]).GetValue(lInstance, null);
}
}
return true;
} // ResolvablePropertyPath
protected static bool IsNestedPropertyPath(string pPropertyPath) {
return FensaFen.UI.ViewDescriptor.IsNestedPropertyPath(pPropertyPath);
} // IsNestedPropertyPath
} // abstract class DataBinder
} // namespace FensaFen.UI.WinForms





namespace FensaFen.UI.WinForms {
/// <summary>
/// Hands out shared Font instances: each new font is looked up in a static map, and an equal cached
/// font wins over the new one.
/// </summary>
public class FontFns {
private FontFns() {}
/// <summary>
/// Example: a 9-point font with adjustment 2 yields a cached 11-point font of the same family and
/// style.
/// </summary>
public static Font AdjustFontSize(Font pFont, int pSizeAdjustment) {
return GetExistingFont(new Font(pFont.FontFamily, pFont.Size + pSizeAdjustment, pFont.Style));
} //AdjustFontSize
/// <summary>
/// If the family lacks the requested style, the input font is returned as it is and no new font is
/// made.
/// </summary>
public static Font AdjustFontStyle(Font pFont, FontStyle pFontStyle) {
if (! pFont.FontFamily.IsStyleAvailable(pFontStyle))
  return pFont;
return GetExistingFont(new Font(pFont.FontFamily, pFont.Size, pFontStyle));
} //AdjustFontStyle
/// <summary>
/// An unavailable style falls back to the font's current style, while the size change still
/// applies.
/// </summary>
public static Font AdjustFont(Font pFont, int pSizeAdjustment, FontStyle pFontStyle) {
if (! pFont.FontFamily.IsStyleAvailable(pFontStyle))
  pFontStyle = pFont.Style;
return GetExistingFont(new Font(pFont.FontFamily, pFont.Size + pSizeAdjustment, pFontStyle));
} //AdjustFont
public static Font FontFromString(string pFontDescr) {
return GetExistingFont((Font) mFontConverter.ConvertFromString(pFontDescr));
} // FontFromString
private static TypeConverter mFontConverter = System.ComponentModel.TypeDescriptor.GetConverter(typeof(Font));
/// <summary>
/// Keyed by Font equality. Entries are never removed or disposed by this class.
/// </summary>
private static IDictionary mFontMap = new Hashtable();
private static Font GetExistingFont(Font pFont) {
Font lTest  = (Font) mFontMap[pFont];
if (lTest != null) {
// A different instance equal to a cached font is disposed, so callers must use the returned font
// and never the one they passed in.
if (pFont != lTest) pFont.Dispose();
return lTest;
}
mFontMap[pFont] = pFont;
return pFont;
} // GetExistingFont
} // FontFns
} // namespace FensaFen.UI.WinForms





namespace FensaFen.UI.WinForms {
/// <summary>
/// ColumnTitle mirrors the view descriptor's DisplayName. mControlType is set only by subclasses,
/// so ControlType is null until they set it.
/// </summary>
public abstract class GridBindingDescriptor : BindingDescriptor {
protected Type mControlType;
public string ColumnTitle { get { return this.ViewDescriptor.DisplayName; } }
public Type ControlType { get { return this.mControlType; } }
public GridBindingDescriptor(ViewDescriptor pViewDescriptor ) : base (pViewDescriptor) {
} // ctor
} // GridBindingDescriptor
} // namespace FensaFen.UI.WinForms





namespace FensaFen.UI.WinForms {
  /// <summary>
  /// Common base class for binding-managers which bind a grid control
  /// </summary>
  [ToolboxItem(false)]
  public abstract class GridBindingManager : BindingManager {
    public GridBindingManager() {
    }
    public GridBindingManager(IContainer pContainer) : base(pContainer) {
    }
    /// <summary>
    /// Grid control which is bound
    /// </summary>    
    [Browsable(false)]
    public abstract Control BoundControl { get; }
  }
} // namespace FensaFen.UI.WinForms





namespace FensaFen.UI.WinForms {
/// <summary>
/// Wraps a raw integer window handle as an IWin32Window, so it can be passed where Windows Forms
/// expects a window, such as a dialog owner.
/// </summary>
public class HWndAdapter : IWin32Window {
public IntPtr Handle {get {return mHWnd;}}
public HWndAdapter(int pHWnd) {
mHWnd = new IntPtr(pHWnd);
} // ctor
private IntPtr mHWnd;
} // class HWndAdapter
} // namespace FensaFen.UI.WinForms





namespace FensaFen.UI.WinForms {
/// <summary>
/// Binding that carries its descriptor, reports completion results to an ErrorProvider, and writes
/// null back to reference-typed properties for empty input.
/// </summary>
public class FensaFenBinding : Binding {
public BindingDescriptor BindingDescriptor { get { return this.mBindingDescriptor; } }

public ErrorProvider ErrorProvider {
get { return this.mErrorProvider; }
set { this.mErrorProvider = value; }
}
public bool CancelEditOnError {
get { return this.BindingDescriptor.CancelEditOnError; }
}
internal FensaFenBinding(string pControlPropertyName, object pDataSource, BindingDescriptor pBindingDescriptor) : this(pControlPropertyName, pDataSource, pBindingDescriptor, null) {} // ctor
/// <summary>
/// Binds the control property to the descriptor's BindingName. Setting FormattingEnabled is what
/// makes Windows Forms raise the BindingComplete event that OnBindingComplete handles, and the
/// update mode comes from the descriptor.
/// </summary>
internal FensaFenBinding(string pControlPropertyName, object pDataSource, BindingDescriptor pBindingDescriptor, ErrorProvider pErrorProvider) : 
base(pControlPropertyName, pDataSource, pBindingDescriptor.ViewDescriptor.BindingName) {
this.mBindingDescriptor = pBindingDescriptor;
this.mErrorProvider = pErrorProvider;
this.FormattingEnabled = true; //the more normal setting
this.DataSourceUpdateMode = this.mBindingDescriptor.DataSourceUpdateMode;
} // ctor
private BindingDescriptor mBindingDescriptor;
private ErrorProvider mErrorProvider;

/// <summary>
/// Control whose Leave event is subscribed while a deferred refresh is pending; null when nothing
/// is subscribed.
/// </summary>
private Control mControl; 
/// <summary>
/// Re-entrancy guard: ReadValue inside OnBindingComplete can raise BindingComplete again, and the
/// nested call is ignored.
/// </summary>
private bool mUpdatingBinding;

protected override void OnBindingComplete(BindingCompleteEventArgs e) {
if (this.mUpdatingBinding) return;
try{
this.mUpdatingBinding = true;
base.OnBindingComplete(e);
if (e.BindingCompleteState == BindingCompleteState.Success) {
// In OnValidation mode a successful transfer is followed by a refresh, so the control shows the
// source value as formatted.
if (this.DataSourceUpdateMode == DataSourceUpdateMode.OnValidation) {
this.ReadValue();
}
else if (this.DataSourceUpdateMode == DataSourceUpdateMode.OnPropertyChanged && this.Control != null && this.Control.Focused && this.mControl == null) {
this.mControl = this.Control;
this.mControl.Leave += new EventHandler(this.ControlLeaveHandler);
}
// Success clears any earlier error shown on the control.
if (this.mErrorProvider != null && this.Control != null)
this.mErrorProvider.SetError(this.Control, string.Empty);
} else {
// On failure the descriptor's error handlers may ask to cancel the current edit or mark the error
// Handled; otherwise the ErrorText is shown next to the control.
BindingErrorEventArgs lErrorEventArgs = new BindingErrorEventArgs(e);
this.BindingDescriptor.OnError(lErrorEventArgs);
if (lErrorEventArgs.CancelEdit && this.BindingManagerBase != null)
this.BindingManagerBase.CancelCurrentEdit();
if (!lErrorEventArgs.Handled && this.mErrorProvider != null && this.Control != null)
this.mErrorProvider.SetError(this.Control, lErrorEventArgs.ErrorText);
}
}
finally{
this.mUpdatingBinding = false;
}
}
/// <summary>
/// Refreshes the control once when focus leaves, then unsubscribes so a later focused edit can
/// subscribe again.
/// </summary>
private void ControlLeaveHandler(object sender, EventArgs e) {
this.ReadValue();
if (this.mControl != null) {
this.mControl.Leave -= new EventHandler(this.ControlLeaveHandler);
this.mControl = null;
}
}
/// <summary>
/// Raises the Parse event.
/// </summary>
/// <param name="pArgs">A System.Windows.Forms.ConvertEventArgs that contains the event data.</param>
protected override void OnParse(ConvertEventArgs pArgs) {
// After normal parsing, a null or DBNull value for a reference-typed property is written straight
// to the current item as null, and as DBNull if null is rejected.
base.OnParse(pArgs);
if (! IsNull(pArgs.Value))
return;
System.Windows.Forms.CurrencyManager lCurMgr = this.BindingManagerBase as System.Windows.Forms.CurrencyManager;
// Without a current item there is nothing to write to.
if (lCurMgr == null || lCurMgr.Position < 0 || lCurMgr.Count <= 0)
return;
object lCurrent = lCurMgr.Current;
PropertyDescriptor lDesc = GetPropertyDescriptor(this.DataSource, lCurrent);
// Value-typed properties cannot hold null, so they are left to default handling.
if (lDesc == null || lDesc.PropertyType.IsValueType)
return;
// Exceptions from both attempts are swallowed.
try {
lDesc.SetValue(lCurrent, null);
} catch {
try {
lDesc.SetValue(lCurrent, DBNull.Value);
} catch {
} // try
} // try
} // OnParse
private static bool IsNull(object pValue) {
if (pValue == null)
return true;
if (pValue is DBNull)
return true;
return false;
} // IsNull
/// <summary>
/// Uses the list's own item properties for an ITypedList, otherwise the item's properties, then
/// looks up the descriptor's BindingName; a missing name gives null.
/// </summary>
private PropertyDescriptor GetPropertyDescriptor(object pDatasource, object pItem) {
ITypedList lTypedList = pDatasource as ITypedList;
PropertyDescriptorCollection lPropColl = null;
if (lTypedList != null)
lPropColl = lTypedList.GetItemProperties(null);
else if (pItem != null) 
lPropColl = TypeDescriptor.GetProperties(pItem);
if (lPropColl == null) return null;
return lPropColl[this.BindingDescriptor.ViewDescriptor.BindingName];
} // GetPropertyDescriptor
} // class FensaFenBinding
} // namespace FensaFen.UI.WinForms





namespace FensaFen.UI.WinForms {
  /// <summary>
  /// Special list converter for ImageIndex.
  /// </summary>
public class ImageListConverter : ListConverter {
/// <summary>
/// ImageList and ImagesOnly are stored here only; the list conversion comes from ListConverter.
/// </summary>
public ImageList ImageList {
get {return this.mImageList;}
set {this.mImageList = value;}
}
public bool ImagesOnly {
get { return this.mImagesOnly; }
set { this.mImagesOnly = value;}
}
private ImageList mImageList;
private bool mImagesOnly;
public ImageListConverter(IList pValueList, ImageList pImageList, Editability pEditability, bool pSort, string pDisplayMember, bool pImagesOnly):
base(pValueList, pEditability, pSort, pDisplayMember) {
this.mImageList = pImageList;
this.mImagesOnly = pImagesOnly;
}
}
} //namespace FensaFen.UI.WinForms





namespace FensaFen.UI.WinForms {
public class NamespaceDoc {
} // class NamespaceDoc
} // namespace FensaFen.UI.WinForms





namespace FensaFen.UI.WinForms {
/// <summary>
/// Maps values to CheckState when that type is requested: CheckState values pass through, values
/// DataConverter.IsNull accepts become Indeterminate, and the rest go through the base bool
/// conversion to Checked or Unchecked. Other target types go to the base converter.
/// </summary>
[TypeConverter(typeof(ConverterTypeConverter))]
public class ThreeStateBooleanConverter : BooleanConverter {
private bool mThreeState;
  /// <summary>
  /// If True, the checkbox will be a tri-state editor, i.e. it can be set to True, False or Null.
  /// Default = False.
  /// </summary>
[Description("Indicates whether the checkbox-style editor will allow three check states rather than two.")]
public bool ThreeState {
get {
return this.mThreeState;
}
set {
this.mThreeState = value;
}
}
/// <summary>
/// The default editability is Optional.
/// </summary>
public ThreeStateBooleanConverter() : this(Editability.Optional) {
}
public ThreeStateBooleanConverter(Editability pEditability) : base (pEditability) {
}
/// <summary>
/// Example: a value the base parses as true, requested as CheckState, returns Checked.
/// </summary>
protected override object ParseCore(Type pDesiredType, object pValue) {
if (pDesiredType == typeof(CheckState)) {
if (pValue is CheckState) {
return pValue;} 
else if (DataConverter.IsNull(pValue)) {
return CheckState.Indeterminate;
} 
else {
bool lValue = (bool) base.ParseCore(typeof(bool), pValue);
return this.BoolToCheckState(lValue);
}
} //if pDesiredType == typeof(CheckState)
else {
return base.ParseCore(pDesiredType, pValue);
}
} // ParseCore
/// <summary>
/// Mirrors ParseCore for the formatting direction, so a CheckState control gets the same mapping
/// both ways.
/// </summary>
protected override object FormatCore(Type pDesiredType, object pValue) {
if (pDesiredType == typeof(CheckState)) {
if (pValue is CheckState) {
return pValue;
} 
else if (DataConverter.IsNull(pValue)) {
return CheckState.Indeterminate;
} 
else {
bool lValue = (bool) base.FormatCore(typeof(bool), pValue);
return this.BoolToCheckState(lValue);
} // if
} 
else {
return base.FormatCore(pDesiredType, pValue);
}
} // FormatCore
  private CheckState BoolToCheckState(bool pValue) {
    if (pValue)
      return CheckState.Checked;
    else
      return CheckState.Unchecked;
  } // BoolToCheckState
} // class ThreeStateBooleanConverter
} // namespace FensaFen.UI.WinForms





namespace FensaFen.UI.WinForms {
/// <summary>
/// Loads assemblies by simple name with a fixed version qualifier appended.
/// </summary>
public class UIAssemblyFns {
public const string AssemblyQualifier = ", Version=3.6.5.4";
private UIAssemblyFns() {}
public static Reflect.Assembly LoadQualified(string pSimpleAssemblyName) {
string lFullyQualifiedAssemblyName = pSimpleAssemblyName.Trim() + AssemblyQualifier;
try {
return Reflect.Assembly.Load(lFullyQualifiedAssemblyName);
} //try
catch {
return null;
}
} //LoadQualified
} // UIAssemblyFns
} // namespace FensaFen.UI.WinForms
