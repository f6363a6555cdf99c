using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;
using System.ComponentModel;
using System.Drawing;
using Infragistics.Win;
using Infragistics.Win.UltraWinGrid;
using FensaFen.UI;
using FensaFen.Util;

namespace FensaFen.UI.WinForms.InfragisticsControls
{
  /// <summary>
  /// Manages the binding between an <see cref="UltraGrid" /> control or an <see cref="UltraGridBand">UltraGridBand</see> of an
  /// <see cref="UltraGrid" />  and a data collection.
  /// </summary>
  [
  Designer("FensaFen.UI.WinForms.InfragisticsControls.Design.UltraGridBindingManagerDesigner, FensaFen.UI.WinForms.InfragisticsControls.v17_1.Design"),
  ToolboxItem(true),
  ToolboxBitmap(typeof(Bitmap)),
  Description("FensaFen DevForce grid binding support for the Infragistics UltraGrid Vol 17.1")
  ]
  public class UltraGridBindingManager : GridBindingManager
  {
    /// <summary>
    /// Instantiates a new <see cref="UltraGridBindingManager" />.
    /// </summary>
    public UltraGridBindingManager()
    {
    }

    public UltraGridBindingManager(System.ComponentModel.IContainer pContainer)
      : base(pContainer)
    {
    }
    /// <summary>
    /// Instantiates a new <see cref="UltraGridBindingManager" /> to bind the
    /// type <hpHelp>typeparamref  name="pBoundType"</hpHelp>. after <see cref="BindingManager.EndInit">EndInit</see> is called, a <see cref="BindingSource" />
    /// bound to this type will be instantiated automatically.
    /// </summary>
    /// <param name="pBoundType">The type to bind</param>
    public UltraGridBindingManager(Type pBoundType)
        : this()
    {
      BoundType = pBoundType;
    }

    /// <summary>
    /// Instantiates a new <see cref="UltraGridBindingManager" /> to bind the
    /// specified <see cref="UltraGrid" /> to the type <see cref="IBindingAware.BoundType">BoundType</see>. After <see cref="BindingManager.EndInit">EndInit</see>
    /// is called, a <see cref="BindingSource" /> bound to this type will be instantiated automatically.
    /// </summary>
    /// <param name="pUltraGrid">The control to bind.</param>
    /// <param name="pBoundType">The type to bind.</param>
    public UltraGridBindingManager(UltraGrid pUltraGrid, Type pBoundType)
        : this()
    {
      BoundType = pBoundType;
      UltraGrid = pUltraGrid;
    }

    /// <summary>
    /// Instantiates a new <see cref="UltraGridBindingManager" /> to bind the
    /// specified <see cref="UltraGrid" /> and <see cref="BindingSource" />.
    /// </summary>
    /// <param name="pUltraGrid">The grid to bind.</param>
    /// <param name="pBindingSource">The binding source to use.</param>
    public UltraGridBindingManager(UltraGrid pUltraGrid, BindingSource pBindingSource)
      : this()
    {
      BindingSource = pBindingSource;
      UltraGrid = pUltraGrid;
    }

    /// <summary>
    /// Gets or sets the <see cref="UltraGrid" /> that this <see cref="UltraGridBindingManager">UltraGridBindingManager</see> is currently binding.
    /// </summary>
    public UltraGrid UltraGrid
    {
      get
      {
        return mUltraGrid;
      }
      set
      {

        // Reassigning the same grid is a no-op, so the grid's event handlers are never attached
        // twice.
        if (mUltraGrid == value) return;
        if (mUltraGrid != null)
        {
          // Detach from the previous grid before switching, so an old grid stops firing into this
          // manager.
          mUltraGrid.BeforeCellUpdate -= UltraGrid_BeforeCellUpdate;
          mUltraGrid.InitializeLayout -= UltraGrid_InitializeLayout;
        }
        mUltraGrid = value;
        if (mUltraGrid != null)
        {
          // New child bands are shown while new columns start hidden; BindCore un-hides only the
          // columns that have a descriptor.
          mUltraGrid.DisplayLayout.NewBandLoadStyle = NewBandLoadStyle.Show;
          mUltraGrid.DisplayLayout.NewColumnLoadStyle = NewColumnLoadStyle.Hide;
          // The data source is set before the handlers are attached, so the layout pass it
          // triggers does not run EnsureContiguousVisibleColumnPositions.
          SetGridDataSource();
          mUltraGrid.BeforeCellUpdate += UltraGrid_BeforeCellUpdate;
          mUltraGrid.InitializeLayout += UltraGrid_InitializeLayout;
        }
      }
    }


    /// <summary>
    /// Gets the collection of <see cref="UltraGridBindingDescriptor">UltraGridBindingDescriptors</see> that this <see cref="UltraGridBindingManager">UltraGridBindingManager</see> is managing.
    /// </summary>
    [
    DesignerSerializationVisibility(DesignerSerializationVisibility.Content), Browsable(false)
    ]
    public new UltraGridBindingDescriptorCollection Descriptors
    {
      get
      {
        return (UltraGridBindingDescriptorCollection)base.Descriptors;
      }
    }

    /// <summary>
    /// Gets the <see cref="UltraGrid" /> that this binding manager is binding.
    /// </summary>
    public override Control BoundControl
    {
      get { return UltraGrid; }
    }

    /// <summary>
    /// Adds a band for a one-to-many relationship.
    /// </summary>
    /// <param name="pRelatedChildManager">
    /// The related <see cref="UltraGridBindingManager"/> for the child collection.
    /// </param>
    /// <param name="pRelationDisplayName">
    /// The display name to use for the created band.
    /// </param>
    /// <param name="pPropertyPath">
    /// The path to the property used to access the child collection.
    /// </param>
    /// <remarks>
    /// <para>
    /// The <paramref name="pRelatedChildManager"/> should already have been initialized to bind instances of the child type.
    /// </para>
    /// <para>
    /// This method must be called before binding the grid, but after <see cref="BindingManager.EndInit">EndInit</see> has been called.
    /// </para>
    /// </remarks>
    public void AddRelationBand(UltraGridBindingManager pRelatedChildManager, string pRelationDisplayName, string pPropertyPath)
    {
      // The property path is resolved against BoundType, and its descriptor is registered with the
      // source so the grid creates a band for it.
      PropertyDescriptor pd = PropertyDescriptorFns.GetPropertyDescriptor(BoundType, pPropertyPath);
      EnsurePropertyExists(pd);
      // Raises MaxBandDepth and rebinds if needed; without it the child band is not created and
      // the lookup below returns null.
      EnsureBandsExist();
      UltraGridBand band = GetChildBandByBindingName(AssociatedBand, pd.Name);
      // The band keeps the full property path, while the lookup used only the last property's
      // name.
      band.Tag = pPropertyPath;
      band.Header.Caption = pRelationDisplayName;
      AddChildManager(pRelatedChildManager);
      // The child manager is linked before it binds, so later visibility updates find its band
      // through the root manager.
      pRelatedChildManager.InitializeChildBand(band);
    }

    /// <summary>
    /// Gets the band that this control is currently bound to.
    /// </summary>
    /// <value>
    /// The <see cref="UltraGridBand"/> that <see cref="BindingManager.BindingSource">BindingSource</see> is bound to.
    /// If binding is not suspended, this band's parent column will be null.
    /// </value>
    public UltraGridBand AssociatedBand
    {
      get
      {
        // trigger deferred escalation instantiation
        if (mAssociatedBand != null && mAssociatedBand.Columns.Count == 0)
          mAssociatedBand.Columns.Band.ToString();
        return mAssociatedBand;
      }
    }

    /// <summary>
    /// Gets a value indicating the band level of the associated band relative to the root.
    /// </summary>
    public int BandLevel
    {
      get
      {
        return mBandLevel;
      }
    }

    /// <summary>
    /// Gets a value indicating whether this binding manager is binding a child collection.
    /// </summary>
    public bool IsRelationBand
    {
      get
      {
        // The root band is level 1, so any deeper level means a child collection.
        return mBandLevel > 1;
      }
    }

    /// <summary>
    /// Gets an object representing the current filter settings.
    /// </summary>
    public UltraDataFilter DataFilter
    {
      get
      {
        if (mDataFilter == null)
          mDataFilter = new UltraDataFilter(this);
        return mDataFilter;
      }
    }

    protected override void OnBindingSourceChanged()
    {
      base.OnBindingSourceChanged();
      if (mUltraGrid != null && !DesignMode)
        SetGridDataSource();
    }

    protected override void OnDataSourceChanged()
    {
      base.OnDataSourceChanged();
      // Child bands that no manager owns are hidden again when the data source changes.
      UpdateBandsVisibility();
    }

    /// <summary>
    /// Creates a new instance binding descriptor collection.
    /// </summary>
    /// <returns>A new <see cref="BindingDescriptorCollection"/>.</returns>
    protected override BindingDescriptorCollection CreateBindingDescriptorCollection()
    {
      return new UltraGridBindingDescriptorCollection();
    }

    /// <summary>
    /// Binds all the registered properties, taking care to prevent this from being done multiple times.
    /// </summary>
    protected override void BindAll()
    {
      // Nothing is bound until a band exists, either from SetGridDataSource or from
      // InitializeChildBand.
      if (this.AssociatedBand == null) return;
      // Binding changes the grid layout, which can lead back into BindAll; the turnstile drops
      // that nested call.
      if (mBindCoreTurnstile.InUse) return;
      using (mBindCoreTurnstile.Handle)
      {
        base.BindAll();
      }
    }

    /// <summary>
    /// Initiates the binding for the <see paramref="pDescriptor" />.
    /// </summary>
    /// <param name="pDescriptor">The descriptor to bind.</param>
    protected override void BindCore(BindingDescriptor pDescriptor)
    {
      if (this.AssociatedBand == null) return;

      // Register with the column collection.
      var gridDescriptor = (UltraGridBindingDescriptor)pDescriptor;

      // Get or create the column if there isn't already one registered.
      var viewDescriptor = pDescriptor.ViewDescriptor;
      var columnName = viewDescriptor.BindingName;
      EnsurePropertyExists(viewDescriptor.PropertyDescriptor);
      // The first bind hides the bound columns the grid generated, so only columns with a
      // descriptor stay visible.
      HideAllBoundColumnsIfNoDescriptors();
      var column = GetColumnByBindingDescriptor(gridDescriptor);
      if (column == null)
      {
        column = AssociatedBand.Columns.Add(columnName);
      }

      // A known column keeps its saved slot; a new column is appended after the known ones, e.g.
      // with 3 saved columns it gets position 3.
      var visibleIndex = GetVisibleIndex(column);
      column.Header.VisiblePosition = visibleIndex;
      column.ExcludeFromColumnChooser = ExcludeFromColumnChooser.Default;
      column.Hidden = false;
      // Columns laid out at design time keep their designer caption.
      if (!IsDesignTimeColumn(column))
        column.Header.Caption = viewDescriptor.DisplayName;
      gridDescriptor.SetColumn(column);
      GetColumnBinder(gridDescriptor).BindColumn(gridDescriptor);

      // Use the data filter to ensure that character input is bounded according to the data type.
      // NB: As of U.2.2006, IEditorDataFilter can't be listed in the markup, and will cause the
      // contained column to be put in edit mode if it's set during design time, so it's done here.
      column.Editor.DataFilter = DataFilter;

      // Keep track of which columns have had descriptors bound.
      mBindingDescriptorMap[columnName] = pDescriptor;
    }

    /// <summary>
    /// Unbinds a single descriptor from the grid.
    /// </summary>
    /// <param name="pDescriptor">The descriptor to unbind.</param>
    /// <remarks>
    /// Unbinding the gridwill hide the column bound by the <see paramref="pDescriptor" />.
    /// </remarks>
    protected override void UnbindCore(BindingDescriptor pDescriptor)
    {
      if (this.AssociatedBand == null) return;

      var key = pDescriptor.ViewDescriptor.BindingName;
      var columnIndex = AssociatedBand.Columns.IndexOf(key);
      // A column that was never created has nothing to unbind.
      if (columnIndex == -1) return;

      var gridDescriptor = (UltraGridBindingDescriptor)pDescriptor;
      GetColumnBinder(gridDescriptor).UnbindColumn(gridDescriptor);
      if (mBindingDescriptorMap.Contains(key))
        mBindingDescriptorMap.Remove(key);
      // The column is hidden, not removed, so the saved layout and column order survive a rebind.
      AssociatedBand.Columns[columnIndex].Hidden = true;

    }

    protected override void Dispose(bool disposing)
    {
      // Detaching the data source at runtime stops the grid from holding on to the binding source
      // after disposal.
      if (!this.DesignMode && !this.IsDesignMode && mUltraGrid != null
      && mUltraGrid.DataSource != null)
        mUltraGrid.DataSource = null;
      base.Dispose(disposing);
    }

    // Keep track of column ordering.
    private void UltraGrid_InitializeLayout(object sender, InitializeLayoutEventArgs e)
    {
      EnsureContiguousVisibleColumnPositions();
    }

    // Cancel cell update when conversion fails.
    private void UltraGrid_BeforeCellUpdate(object pSender, Infragistics.Win.UltraWinGrid.BeforeCellUpdateEventArgs pEventArgs)
    {
      var cell = pEventArgs.Cell;
      var gridDescriptor = GetBindingDescriptor(cell.Column);

      // Columns without a descriptor are not checked and always accept the value.
      if (gridDescriptor == null) return;
      var converter = gridDescriptor.DataConverter;
      try
      {
        if (converter != null && converter.CanParse)
          converter.Parse(cell.Column.DataType, pEventArgs.NewValue);
      }
      catch (Exception)
      {
        // Any parse failure cancels the edit, so the old cell value is kept and nothing
        // unconvertible reaches the data source.
        pEventArgs.Cancel = true;
        return;
      }
    }

    private void SetGridDataSource()
    {

      // Don't automatically update the grid while ending the initialize phase.
      // This enables properties to be set in any order - like binding properties before the datasource
      // is set.
      if (DesignMode || base.SuspendBinding || this.mUltraGrid == null
      || this.IsRelationBand || mUltraGrid.DataSource == this.BindingSource) return;

      // Clearing first makes the grid rebuild its bands from the new source.
      mUltraGrid.DataSource = null;
      // Limits binding to the root band; AddRelationBand raises this depth per child level.
      mUltraGrid.DisplayLayout.MaxBandDepth = 1;

      // Must be read before SetDataBinding, which changes the layout; it tells whether a designer
      // layout is present.
      var hasColumnsAlready = mUltraGrid.DisplayLayout.BandsSerializer.Count > 0;
      mUltraGrid.SetDataBinding(this.BindingSource, null, true, true);

      if (hasColumnsAlready)
        SaveColumnLocations();

      mAssociatedBand = mUltraGrid.DisplayLayout.Bands[0];
      mAssociatedBand.Hidden = false;
      mBandLevel = 1;

      if (!base.SuspendBinding && !base.DesignMode)
      {
        // Binding and DataBind can replace the band objects, so the root band is fetched again
        // afterwards.
        BindAll();
        UltraGrid.DataBind();
        mAssociatedBand = mUltraGrid.DisplayLayout.Bands[0];
        mAssociatedBand.Hidden = false;
      }
      // Child bands stay hidden until AddRelationBand claims them.
      foreach (UltraGridBand band in mUltraGrid.DisplayLayout.Bands)
      {
        if (band.ParentColumn != null)
          band.Hidden = true;
      }
    }

    private void HideAllBoundColumnsIfNoDescriptors()
    {
      // Hide any pre-existing columns if there are no bound descriptors.
      if (mBindingDescriptorMap.Count > 0) return;
      if (this.AssociatedBand == null) return;
      foreach (var column in this.AssociatedBand.Columns)
      {
        if (column.IsBound && !column.Hidden)
        {
          column.Hidden = true;
          column.ExcludeFromColumnChooser = ExcludeFromColumnChooser.True;
        }
      }
    }

    private void SaveColumnLocations()
    {

      // Early return if there aren't any columns
      if (mUltraGrid == null) return;
      if (mUltraGrid.DisplayLayout.Bands.Count == 0) return;
      var columns = mUltraGrid.DisplayLayout.Bands[0].Columns;

      // Trigger deferred escalations
      columns.Band.ToString();
      if (columns.Count == 0) return;

      // Serialize the column orders to a list of pairs
      var columnPairs = new List<FensaFen.Util.Pair<UltraGridColumn, Int32>>();
      mDesignTimeColumns.Clear();
      foreach (var column in columns)
      {
        if (!column.Hidden)
        {
          mDesignTimeColumns.Add(column);
          columnPairs.Add(new FensaFen.Util.Pair<UltraGridColumn, int>(column, column.Header.VisiblePosition));
        }
      }
      // Sort the pairs so that they can be koshered
      columnPairs.Sort(new FensaFen.Util.Pair<UltraGridColumn, int>.T2Comparer());

      // Koshered the visible position numbers
      var index = 0;
      mColumnLocations.Clear();
      foreach (var pair in columnPairs)
      {
        pair.First.Header.VisiblePosition = index;
        mColumnLocations.Add(new FensaFen.Util.Pair<UltraGridColumn, int>(pair.First, index));
        index++;
      }
    }

    private int GetVisibleIndex(UltraGridColumn pColumn)
    {
      var index = mColumnLocations.FindIndex(pPair => pPair.First == pColumn);
      if (index == -1)
      {
        index = mColumnLocations.Count;
        mColumnLocations.Add(new FensaFen.Util.Pair<UltraGridColumn, Int32>(pColumn, index));
      }
      return index;
    }

    private UltraGridColumn GetColumnByBindingDescriptor(UltraGridBindingDescriptor pBindingDescriptor)
    {
      var columnName = pBindingDescriptor.ViewDescriptor.BindingName;
      var index = this.AssociatedBand.Columns.IndexOf(columnName);
      if (index != -1)
        return this.AssociatedBand.Columns[index];
      return null;
    }

    private static UltraGridColumnBinder GetColumnBinder(UltraGridBindingDescriptor pDescriptor)
    {
      var controlType = pDescriptor.ControlType;
      if (controlType != null)
      {
        var binder = UltraGridBinderMap.GetDataBinder(controlType);
        if (binder == null)
          throw new NotSupportedException("No suitable UltraGridColumnBinder could be found for a " +
                                          controlType.Name + ". Are you missing an assembly reference?");
        return binder;
      }
      else
      {
        var viewDescriptor = pDescriptor.ViewDescriptor;
        var binder = UltraGridBinderMap.GetDataBinder(viewDescriptor.DataConverter);
        if (binder == null)
          throw new NotSupportedException("No UltraGridColumnBinder is compatible with column " +
                                          viewDescriptor.DisplayName + ". Are you missing an assembly reference?");
        return binder;
      }
    }

    private void EnsureContiguousVisibleColumnPositions()
    {
      if (this.AssociatedBand == null) return;
      var lastVisiblePosition = AssociatedBand.Columns.Count - 1;
      foreach (UltraGridColumn column in this.AssociatedBand.Columns)
      {
        // Hidden columns that sit inside the tracked range are moved to the end, so they do not
        // take a slot from a bound column.
        if (column.Hidden && column.Header.VisiblePosition < mColumnLocations.Count)
          column.Header.VisiblePosition = lastVisiblePosition;
      }
    }

    private bool IsDesignTimeColumn(UltraGridColumn pColumn)
    {
      return mDesignTimeColumns.Contains(pColumn);
    }

    private void InitializeChildBand(UltraGridBand pBand)
    {
      mBandLevel = 1;
      mAssociatedBand = pBand;
      UltraGridBand parentBand = pBand;
      // The band level is counted from the root, so a band directly below the root gets level 2.
      while (parentBand.ParentBand != null)
      {
        parentBand = parentBand.ParentBand;
        mBandLevel += 1;
      }
      // A child manager borrows the root band's grid; it does not go through the UltraGrid setter,
      // so no event handlers are attached here.
      mUltraGrid = (UltraGrid)parentBand.Layout.Grid;

      if (!base.SuspendBinding && !base.DesignMode)
      {
        this.BindAll();
        UltraGrid.DataBind();
        // DataBind can rebuild the bands, so the child band is found again by its parent band and
        // key.
        mAssociatedBand = GetChildBandByBindingName(pBand.ParentBand, pBand.Key);
      }
      mAssociatedBand.Hidden = false;
    }

    private void EnsureBandsExist()
    {
      var layout = mUltraGrid.DisplayLayout;
      // The depth is only raised, never lowered, so deeper bands added earlier are kept.
      if (layout.MaxBandDepth >= this.BandLevel + 1) return;
      layout.MaxBandDepth = this.BandLevel + 1;
      mUltraGrid.DataBind();
    }

    private void UpdateBandsVisibility()
    {
      if (mUltraGrid == null) return;
      var rootManager = GetRootManager();
      foreach (UltraGridBand band in mUltraGrid.DisplayLayout.Bands)
      {
        if (band.ParentColumn != null)
          band.Hidden = !rootManager.IsChildBand(band);
      }
    }

    private bool IsChildBand(UltraGridBand pBand)
    {
      foreach (var manager in mChildManagers)
      {
        if (manager.AssociatedBand == pBand) return true;
        if (manager.IsChildBand(pBand)) return true;
      }
      return false;
    }

    private UltraGridBand GetChildBandByBindingName(UltraGridBand pParentBand, string pBindingName)
    {
      foreach (UltraGridBand band in mUltraGrid.DisplayLayout.Bands)
      {
        var column = band.ParentColumn;
        if (column != null && column.Band == pParentBand && column.Key == pBindingName)
          return band;
      }
      return null;
    }

    private UltraGridBindingManager GetRootManager()
    {
      if (mParentManager == null) return this;
      return mParentManager.GetRootManager();
    }

    private void AddChildManager(UltraGridBindingManager pChildManager)
    {
      mChildManagers.Add(pChildManager);
      pChildManager.mParentManager = this;
    }

    internal UltraGridBindingDescriptor GetBindingDescriptor(UltraGridColumn pColumn)
    {
      // Returns null for a column that no descriptor has bound.
      return (UltraGridBindingDescriptor)mBindingDescriptorMap[pColumn.Key];
    }

    private void EnsurePropertyExists(PropertyDescriptor pPropertyDescriptor)
    {
      // Adaptive lists take the property directly; otherwise it is added to the shared property
      // list for BoundType.
      if (this.DataSource is IAdaptiveList)
      {
        ((IAdaptiveList)this.DataSource).AddPropertyDescriptor(pPropertyDescriptor);
      }
      else
      {
        PropertyDescriptorList.Get(this.BoundType).Add(pPropertyDescriptor);
      }
    }

    /// <summary>
    /// Completes the initialization of a <see cref="UltraGridBindingManager"/>.
    /// </summary>
    public override void EndInit()
    {
      // The grid and binding source finish their own initialization first, so SetGridDataSource
      // sees them fully set up.
      if (this.UltraGrid != null)
        ((ISupportInitialize)this.UltraGrid).EndInit();
      if (this.BindingSource != null)
        ((ISupportInitialize)this.BindingSource).EndInit();
      base.EndInit();
      // Manage observable list/grid interaction.
      if (this.UltraGrid == null || this.DesignMode || this.IsRelationBand) return;
      SetGridDataSource();
    }

    private UltraGrid mUltraGrid;
    private UltraGridBand mAssociatedBand;
    // An object for limiting character input by data type (int, double, dates, etc.)
    private UltraDataFilter mDataFilter;
    private Int32 mBandLevel = 1;
    // A collection that associates a column to its UltraGridBindingDescriptor
    private Hashtable mBindingDescriptorMap = new Hashtable();
    // Used to avoid infinite recursion in BindCore.
    private Turnstile mBindCoreTurnstile = new Turnstile();
    private UltraGridBindingManager mParentManager;
    private List<UltraGridBindingManager> mChildManagers = new List<UltraGridBindingManager>();
    private Set<UltraGridColumn> mDesignTimeColumns = new Set<UltraGridColumn>();
    private List<Pair<UltraGridColumn, Int32>> mColumnLocations = new List<Pair<UltraGridColumn, Int32>>();

  }
}
