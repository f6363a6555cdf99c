/*
 * An abstract component that keeps a WinForms BindingSource, a bound item type and a collection of
 * BindingDescriptors in step, binding each descriptor through the derived class's BindCore and
 * UnbindCore. Assigning a BindingSource validates its item type, unhooks the old source, fills a
 * missing data source, derives BoundType and hooks DataSourceChanged and ListChanged. At runtime,
 * data sources that are neither adaptive lists nor BindingSources are wrapped into lists, and the
 * type's property descriptor list is rebuilt from the descriptors' property descriptors. BeginInit
 * and EndInit hold binding back during initialization, and site-based design mode skips binding
 * entirely.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.Remoting;
using System.Windows.Forms;
using System.Xml.Serialization;

using FensaFen.Util;

namespace FensaFen.UI.WinForms {

  ///<summary>
  /// NOT Documented
  ///</summary>
  [ToolboxItem(false)]
  public abstract class BindingManager : Component, ISupportInitialize {

    /// <summary>
    /// This static initializer builds an XmlSerializer for FensaFenConfig once, when the type is
    /// first initialised, before any instance exists.
    /// </summary>
    private static object mHack = new XmlSerializer(typeof(FensaFenConfig));

    #region Instance Fields
    /// <summary>
    /// Cache for IsDesignMode; null until first read, so the process lookup runs at most once per
    /// instance.
    /// </summary>
    private bool? mDesignMode;
    private BindingSource mBindingSource;
    private Type mBoundType;
    private BindingDescriptorCollection mDescriptors;
    private PropertyDescriptorList mPropertiesList;
    /// <summary>
    /// Version of mPropertiesList captured after the last rebuild; UpdatePropertyDescriptors skips
    /// unforced rebuilds while the list still reports this version.
    /// </summary>
    private string mPropertiesListVersion;
    private bool mSuspendBinding;
    private Control mParentControl;
    /// <summary>
    /// Lets UpdatePropertyDescriptors refuse nested calls, such as those arriving through the
    /// ListChanged handler while it is still running.
    /// </summary>
    private Turnstile mUpdatePropertyDescriptorsTurnstile = new Turnstile();

    #endregion

    #region Properties
    ///<summary>
    /// NOT Documented
    ///</summary>
    [Description("Data source for the binder. Typically a BindableList<>.")]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
    public virtual BindingSource BindingSource {
      get {
        // Lazily creates a BindingSource through SetupBindingSource, so handlers are wired and a
        // data source is filled before it is returned.
        if (mBindingSource == null)
          SetupBindingSource(new BindingSource());
        return mBindingSource;
      }
      set {
        // Any distinct value, including null, runs the full setup: type check, handler rewiring,
        // data source fill and rebinding.
        if (mBindingSource != value)
          SetupBindingSource(value);
      }
    }

    /// <summary>
    /// True when running inside the Visual Studio process.
    /// </summary>
    protected bool IsDesignMode {
      get {
        if (mDesignMode == null)
          mDesignMode = Process.GetCurrentProcess().ProcessName.ToLower() == "devenv";
        return (bool) mDesignMode;
      }
    }

    ///<summary>
    /// NOT Documented
    ///</summary>
    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public CurrencyManager CurrencyManager { get { return BindingSource.CurrencyManager; } }
    ///<summary>
    /// Gets or sets a Data source being supported by this instance.  If DataSource being assigned  has a DataType, this BoundType should be compatible. 
    ///</summary>
    [Description("Data source for the binder. Typically a BindableList<>.")]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public object DataSource {
      get {
        // Reading this has side effects. In design mode an empty source receives the Type itself;
        // at runtime a null or Type source is replaced by an empty BindableList of BoundType.
        // Either assignment raises DataSourceChanged into OnDataSourceChanged.
        if (DesignMode) {
          if (BindingSource.DataSource == null)
            BindingSource.DataSource = BoundType;
        }
        else if (BindingSource.DataSource == null || BindingSource.DataSource is Type) {
          if (BoundType != null)
            BindingSource.DataSource = BuildEmptyDataSource(BoundType);
        }
        // With a DataMember set, the member's list is returned rather than the parent object.
        if (string.IsNullOrEmpty(BindingSource.DataMember)) return BindingSource.DataSource;
        return BindingSource.List;
      }
    }

    ///<summary>
    /// Type of object that is being bound to
    ///</summary>
    [Description("Type of object that is being bound to.")]
    [DefaultValue(null)]
    [TypeConverter("FensaFen.UI.WinForms.Design.ClassTypeTypeConverter, FensaFen.UI.WinForms.Design")]
    [Editor("FensaFen.UI.WinForms.Design.ClassTypeUITypeEditor, FensaFen.UI.WinForms.Design", typeof(System.Drawing.Design.UITypeEditor))]
    public Type BoundType {
      get { return mBoundType; }
      set {
        if (mBoundType == value) return;
        if (Descriptors != null) {
          // Only a typed, non-empty descriptor collection constrains the new type. Either type
          // assignable to the other, or an equal assembly-qualified name, is accepted. Example:
          // descriptors typed Customer accept object, but an unrelated Order throws.
          if (Descriptors.BoundType != null && Descriptors.Count > 0) {
            Type currentType = Descriptors.BoundType;
            if (!value.IsAssignableFrom(currentType) && !currentType.IsAssignableFrom(value) &&
                value.AssemblyQualifiedName != currentType.AssemblyQualifiedName)
              throw new InvalidOperationException(string.Format("The item type [{0}] " +
                "of the datasource being assigned " +
                " does not match " +
                " the type [{1}] of the descriptors managed by this BindingManager.", value, currentType));
          }
          else {
            // An empty or untyped collection simply adopts the new type.
            Descriptors.SetBoundType(value);
          }
        }
        // Only the field changes here; nothing is rebound.
        mBoundType = value;
      }
    }

    ///<summary>
    /// Gets or sets the parent control of this manager.
    ///</summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    [Browsable(false)]
    public Control ParentControl {
      get { return mParentControl; }
      set { mParentControl = value; }
    }

    ///<summary>
    /// Gets or Sets the BindingDescriptors associated with this manager.
    ///</summary>
    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
    public BindingDescriptorCollection Descriptors {
      get { return mDescriptors; }
    }
    #endregion
    #region CTors
    ///<summary>
    /// NOT Documented
    ///</summary>
    public BindingManager() {
      // This runs the derived override of CreateBindingDescriptorCollection before the derived
      // constructor body, so that override must not rely on fields assigned there. SetDescriptors
      // also subscribes DescriptorsChangedHandler.
      SetDescriptors(CreateBindingDescriptorCollection());
    }

    ///<summary>
    /// NOT Documented
    ///</summary>
    public BindingManager(IContainer pContainer) : this() {
      // Adding to the container ties this component's disposal to the container's.
      if (pContainer != null)
        pContainer.Add(this);
    }
    #endregion

    #region Hidden or confusing properties/methods

    /// <summary>
    /// This can be confusing
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public override ISite Site {
      get { return base.Site; }
      set { base.Site = value; }
    }
    /// <summary>
    /// This can be confusing
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public new IContainer Container {
      get { return base.Container; }
    }

    #endregion

    #region protected methods
    /// <summary>
    /// Parent controls that need to be rebound should set this flag so that BeginInit and EndInit don't rebind.
    /// </summary>
    protected bool SuspendBinding {
      get { return mSuspendBinding; }
      set { mSuspendBinding = value; }
    }
    ///<summary>
    /// NOT Documented
    ///</summary>
    protected abstract BindingDescriptorCollection CreateBindingDescriptorCollection();
    ///<summary>
    /// NOT Documented
    ///</summary>
    protected abstract void BindCore(BindingDescriptor pDescriptor);
    ///<summary>
    /// NOT Documented
    ///</summary>
    protected abstract void UnbindCore(BindingDescriptor pDescriptor);
    #endregion

    #region Public methods
    ///<summary>
    /// NOT Documented
    ///</summary>
    public virtual void BeginInit() {
      // Descriptor additions and BindingSource changes made during initialization then skip
      // individual binding.
      SuspendBinding = true;
    }

    /// <summary>
    /// NOT Documented
    /// </summary>
    public virtual void EndInit() {
      // Binds only when BeginInit was called first and outside design mode. Forcing the update
      // rebuilds the property list even when its version has not changed.
      if (SuspendBinding && !DesignMode) {
        UpdatePropertyDescriptors(true);
        BindAll();
      }
      // Cleared on every path, so later changes bind immediately.
      SuspendBinding = false;
    }
    #region Depricated methods

    /// <summary>
    /// This method has been depricated
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public override ObjRef CreateObjRef(Type pRequestedType) {
      return base.CreateObjRef(pRequestedType);
    }
    /// <summary>
    /// This method has been depricated
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public new object GetLifetimeService() {
      return base.GetLifetimeService();
    }
    /// <summary>
    /// This method has been depricated
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public override object InitializeLifetimeService() {
      return base.InitializeLifetimeService();
    }

    #endregion

    #endregion

    #region Methods for derived classes

    ///<summary>
    /// NOT Documented
    ///</summary>
    protected void Bind(BindingDescriptor pDescriptor) {
      // DesignMode is the component's site-based flag, distinct from the process-based
      // IsDesignMode.
      if (!DesignMode)
        BindCore(pDescriptor);
    }

    ///<summary>
    /// NOT Documented
    ///</summary>
    protected void Unbind(BindingDescriptor pDescriptor) {
      if (!DesignMode)
        UnbindCore(pDescriptor);
    }

    /// <summary>
    /// Binds without unbinding first; OnBindingSourceChanged and OnDataSourceChanged call UnbindAll
    /// beforehand, but EndInit does not.
    /// </summary>
    protected virtual void BindAll() {
      if (Descriptors == null) return;
      foreach (BindingDescriptor item in Descriptors)
        Bind(item);
    }

    protected virtual void UnbindAll() {
      if (Descriptors == null) return;
      foreach (BindingDescriptor item in Descriptors)
        Unbind(item);
    }

    protected bool UpdateBindingSourceDependencies() {
      if (BindingSource == null) return false;
      if (Descriptors == null) return false;
      // The source's item type wins unless it is null or object, in which case the descriptors'
      // type fills an empty BoundType. Example: a BindableList<Customer> source makes BoundType
      // and the descriptors' type Customer. The BoundType setter may throw on a mismatch.
      Type dataSourceType = GetBindingSourceItemType(BindingSource);
      if (dataSourceType != null && dataSourceType != typeof(object))
        BoundType = dataSourceType;
      if (BoundType == null) 
        BoundType = Descriptors.BoundType;
      else
        Descriptors.SetBoundType(BoundType);
      // Returns true only when the property descriptor list was actually rebuilt, which callers
      // use to decide on rebinding.
      return UpdatePropertyDescriptors(false);
    }

    ///<summary>
    /// NOT Documented
    ///</summary>
    ///<returns>False if BindingSource is null.</returns>
    protected virtual bool UpdatePropertyDescriptors(bool pForceUpdate) {
      if (mUpdatePropertyDescriptorsTurnstile.InUse) return false;
      using (mUpdatePropertyDescriptorsTurnstile.Handle) {
        // The version check comes before the null checks, so an unforced call with an unchanged
        // list returns false without touching anything.
        if (!pForceUpdate && mPropertiesList != null && mPropertiesList.Version == mPropertiesListVersion) return false;
        if (BindingSource == null) return false;
        if (BoundType == null) return false;
        if (Descriptors == null) return false;
        // Starts from the type's own property descriptor list and adds each descriptor's property
        // descriptor, so paths defined by the descriptors become bindable columns.
        mPropertiesList = PropertyDescriptorList.Get(BoundType);
        // Suppresses list-change notifications during the additions; ResetBindings below announces
        // the result once.
        BindingSource.RaiseListChangedEvents = false;
        foreach (BindingDescriptor descriptor in Descriptors) {
          mPropertiesList.Add(descriptor.ViewDescriptor.PropertyDescriptor);
        }
        BindingSource.RaiseListChangedEvents = true;
        // Recorded before ResetBindings, whose metadata ListChanged reaches
        // BindingSourceListChangedHandler; that re-entry is refused by the turnstile and would
        // also find a matching version.
        mPropertiesListVersion = mPropertiesList.Version;
        BindingSource.ResetBindings(true);
        return true;
      }
    }

    /// <summary>
    /// Unified means of fetching object type currently in a BindingSource's DataSource.
    /// </summary>
    public Type GetBindingSourceItemType(BindingSource pBindingSource) {
      return ReflectionFns.GetBindingSourceItemType(pBindingSource);
    }

    /// <summary>
    /// Returns an empty data source entirely based on the specified type.
    /// </summary>
    protected IList BuildEmptyDataSource(Type pType) {
      // A null type yields a BindableList<object>.
      Type targetType = pType == null ? typeof(object) : pType;
      return (IList)TypeFns.ConstructGenericInstance(typeof(BindableList<>), new Type[] { targetType });
    }

    /// <summary>
    /// NOT Documented
    /// </summary>
    private void SetupBindingSource(BindingSource pBindingSource) {
      // Order matters: validate, detach the old source keeping its data, attach the new one, fill
      // its data source, derive BoundType, wire handlers and notify. Handlers are wired only after
      // the fill, so those assignments do not raise OnDataSourceChanged, which is called
      // explicitly at the end.
      object storedSource;
      // The compatibility check uses the same rule as the BoundType setter and is skipped when
      // either side is missing.
      if (BoundType != null && pBindingSource != null) {
        Type bsSourceType = GetBindingSourceItemType(pBindingSource);
        if (bsSourceType != null &&
            !bsSourceType.IsAssignableFrom(BoundType) && !BoundType.IsAssignableFrom(bsSourceType) &&
            bsSourceType.AssemblyQualifiedName != BoundType.AssemblyQualifiedName)
          throw new InvalidOperationException(string.Format("The item type of " +
            "the BindingSource that you selected [{0}] does not match " +
            " the BoundType of this BindingManager [{1}].",
             bsSourceType, BoundType));
      }
      // Do not throw an ArgumentNullException
      // an FensaFenBindingControl does not initially have a BindingSource
      storedSource = null;
      if (mBindingSource != null) {
        mBindingSource.DataSourceChanged -= BindingSourceDataSourceChangedHandler;
        mBindingSource.CurrentChanged -= BindingSourceCurrentChangedHandler;
        mBindingSource.ListChanged -= BindingSourceListChangedHandler;
        // Kept so a replacement BindingSource without data inherits the previous one's data.
        storedSource = mBindingSource.DataSource;
      }
      mBindingSource = pBindingSource;

      if (mBindingSource != null) {
        if (mBindingSource.DataSource == null) {
          // should use the existing data source whenever possible
          if (storedSource != null) {
            mBindingSource.DataSource = storedSource;
          } else if (DesignMode) {
            // In design mode the Type itself serves as the data source, exposing its schema
            // without instances.
            mBindingSource.DataSource = BoundType;
          } else if (BoundType != null) {
            mBindingSource.DataSource = BuildEmptyDataSource(BoundType);
          }
        }
        Type sourceType = GetBindingSourceItemType(mBindingSource);
        // Any item type other than object overwrites BoundType through its setter, which may throw
        // on a mismatch with typed descriptors.
        if (sourceType != typeof(object))
          BoundType = sourceType;
        mBindingSource.DataSourceChanged += BindingSourceDataSourceChangedHandler;
        mBindingSource.CurrentChanged += BindingSourceCurrentChangedHandler;
        mBindingSource.ListChanged += new ListChangedEventHandler(BindingSourceListChangedHandler);
      }

      // Rebinding happens before the data source is normalized in OnDataSourceChanged.
      OnBindingSourceChanged();
      OnDataSourceChanged();
    }

    /// <summary>
    /// NOT Documented
    /// </summary>
    protected virtual void OnBindingSourceChanged() {
      // Uses the process-based IsDesignMode, unlike Bind and Unbind, which check the site-based
      // DesignMode.
      if (!SuspendBinding && !IsDesignMode) {
        UnbindAll();
        BindAll();
      }
    }

    /// <summary>
    /// Guards OnDataSourceChanged against re-entry, since it assigns BindingSource.DataSource and
    /// so raises DataSourceChanged into itself.
    /// </summary>
    private bool mInDataSourceChanged;

    /// <summary>
    /// NOT Documented
    /// </summary>
    protected virtual void OnDataSourceChanged() {
      if (Descriptors == null) return;
      if (mInDataSourceChanged) return;
      mInDataSourceChanged = true;
      try {
        object source = BindingSource.DataSource;
        if (source != null) {
          // At design time any concrete instance or list is replaced by BoundType, so only the
          // schema is exposed.
          if (DesignMode) {
            if (!(source is BindingSource) && !(source is Type))
              BindingSource.DataSource = BoundType;
          }
          else {
            GetBindingSourceItemType(BindingSource);
            // At runtime the source is normalized into a list: an IList is wrapped by
            // AdaptiveList.Adapter with its item type, a Type becomes an empty BindableList, and
            // any single object becomes a BindableList of its type holding that one item. Example:
            // assigning a Customer instance yields a one-item BindableList<Customer>.
            if (!(source is IAdaptiveList) && !(source is BindingSource)) {
              IList list = source as IList;
              if (list != null) {
                Type listType = ReflectionFns.GetListItemType(list);
                list = AdaptiveList.Adapter(list, listType);
              }
              else if (source is Type) {
                list = BuildEmptyDataSource(source as Type);
              }
              else {
                list = BuildEmptyDataSource(source.GetType());
                list.Add(source);
              }
              BindingSource.DataSource = list;
            }
          }
        }
        bool changed = UpdateBindingSourceDependencies();
        // Rebinds only when the property list was rebuilt and binding is not suspended.
        if (!SuspendBinding & changed) {
          UnbindAll();
          BindAll();
        }
      } finally {
        // Reset in finally so an exception does not leave the guard set and block later
        // notifications.
        mInDataSourceChanged = false;
      }
    }

    /// <summary>
    /// NOT Documented
    /// </summary>
    protected virtual void BindingSourceDataSourceChangedHandler(object sender, EventArgs e) {
      OnDataSourceChanged();
    }

    /// <summary>
    /// NOT Documented
    /// </summary>
    protected void BindingSourceListChangedHandler(object pSender, ListChangedEventArgs pArgs) {
      // Only schema changes trigger a rebuild; item additions, deletions and edits are ignored.
      if (pArgs.ListChangedType == ListChangedType.PropertyDescriptorAdded ||
          pArgs.ListChangedType == ListChangedType.PropertyDescriptorChanged ||
          pArgs.ListChangedType == ListChangedType.PropertyDescriptorDeleted)
        UpdatePropertyDescriptors(false);
    }

    private void BindingSourceCurrentChangedHandler(object sender, EventArgs e) {
    }

    /// <summary>
    /// NOT Documented
    /// </summary>
    protected virtual void DescriptorsChangedHandler(object pSender, CollectionChangeEventArgs pArgs) {
      // Element is null for Refresh (raised by Clear), but it is only used for Add and Remove.
      BindingDescriptor descriptor = (BindingDescriptor)pArgs.Element;
      if (pArgs.Action == CollectionChangeAction.Add) {
        // In design mode an added descriptor gets its refresh suspended and dynamic converter
        // resolution disabled.
        if (DesignMode) {
          descriptor.SuspendRefresh();
          descriptor.ViewDescriptor.DisableDynamicConverterResolution();
        } else {
          // Checks the field rather than the property so the lazy getter does not create a
          // BindingSource just to bind.
          if (!SuspendBinding && mBindingSource != null)
            Bind(descriptor);
        }
      }
      if (pArgs.Action == CollectionChangeAction.Remove)
        if (!DesignMode)
          Unbind(descriptor);
      // Raised by Clear. CollectionBase calls OnClear before emptying the list, so UnbindAll still
      // sees every descriptor.
      if (pArgs.Action == CollectionChangeAction.Refresh)
        if (!DesignMode)
          UnbindAll();
    }

    /// <summary>
    /// NOT Documented
    /// </summary>
    void SetDescriptors(BindingDescriptorCollection pDescriptors) {
      // Moves the CollectionChanging subscription from the old collection to the new one.
      if (mDescriptors != pDescriptors) {
        if (mDescriptors != null)
          mDescriptors.CollectionChanging -= new CollectionChangeEventHandler(DescriptorsChangedHandler);
        mDescriptors = pDescriptors;
        if (mDescriptors != null)
          mDescriptors.CollectionChanging += new CollectionChangeEventHandler(DescriptorsChangedHandler);
      }
    }

    ///<summary>
    /// NOT Documented
    ///</summary>
    protected override void Dispose(bool disposing) {
      try {
        if (disposing) {
          // Cleanup runs only when neither the site-based nor the process-based design-mode check
          // is true.
          if (!DesignMode && !this.IsDesignMode) {
            DisposeDescriptors();
            // Descriptors are already gone, so the notifications from SetupBindingSource(null)
            // find a null collection and return early after the handlers are detached.
            BindingSource = null;
          }
        }
      } finally {
        // Runs even if cleanup throws.
        base.Dispose(disposing);
      }
    }

    private void DisposeDescriptors() {
      if (mDescriptors != null) {
        // Each Dispose unhooks the descriptor's refresh handlers. Clear then raises Refresh while
        // still subscribed, which at runtime unbinds the descriptors before SetDescriptors(null)
        // detaches the handler.
        foreach (BindingDescriptor item in mDescriptors)
          item.Dispose();
        mDescriptors.Clear();
      }
      SetDescriptors(null);
    }
    #endregion
  }
}
