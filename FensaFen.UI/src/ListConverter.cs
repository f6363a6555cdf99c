using System;
using System.ComponentModel;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Xml.Serialization;
using System.Linq;
using System.Windows.Forms;

using log4net;
using FensaFen.Util;

namespace FensaFen.UI
{
  /// <summary>
  /// Converts data into list items, and modifications of list items into values.  Can be bound
  /// to objects implementing the <see cref="IList"/> interface.  A List will accept any value and return any value.
  /// </summary>
  /// <example>
  /// <code>
  /// var converter = new ListConverter(typeof(NorthwindEntities.Employee));
  /// converter.SetList(_entityList);
  /// converter.DisplayMember = "LastName";
  /// </code>
  /// </example>
  /// 
  /// <seealso cref="IAdaptiveList"/>
  /// <seealso cref="AdaptiveList"/>
  [TypeConverter(typeof(ConverterTypeConverter))]
  public class ListConverter : DataConverter
  {
    /* Private fields */

    private IList mInnerList;
    private IAdaptiveList mAdaptedList;
    private string mDisplayMember;
    private IPropertyAdapter mDisplayAdapter;
    private string mValueMember;
    private IPropertyAdapter mValueAdapter;

    private static ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    /* Properties */
    [DefaultValue(Editability.Optional)]
    public override Editability Editability
    {
      get
      {
        return base.Editability;
      }
      set
      {
        base.Editability = value;
      }
    }

    public BindingSource ListSource
    {
      get
      {
        return InnerList as BindingSource;
      }
      set
      {
        SetList(value);
      }
    }

    /// <summary>
    /// Gets the list of items used to populate a ComboBox-style control.
    /// If the datatype is an enumeration or boolean, the list is automatically populated with the enumerated values.
    /// </summary>
    [Browsable(false), Description("The list of items used to populate a ComboBox-style control.  If the datatype is an enumeration or boolean, the list is automatically populated with the enumerated values."), ReadOnly(true)]
    public IList List
    {
      get
      {
        // A BindingSource is returned as is, so controls bind to it rather than to the adapter
        // behind it.
        var list = InnerList as BindingSource;
        if (list != null) {
          return list;
        }
        return AdaptedList;                
      }
    }
    
    /// <summary>
    /// Gets or sets which property on the list items is used for display.  If set to __Self, returns the item itself and displays item.ToString().
    /// </summary>
    [TypeConverter(typeof(ListConverterPropertyTypeConverter))]
    [Description("Property on the list items that is used for display in the control. If set to __Self, returns the item itself and displays item.ToString().")]
    [DefaultValue("__Self")]
    public string DisplayMember
    {
      get { return mDisplayMember; }
      set
      {
        // Null or empty input always re-resolves the adapter, even when the member is already
        // __Self. The constructors rely on this to create the initial adapter.
        if (value == null || value == string.Empty)
        {
          mDisplayMember = "__Self";
        }
        else
        {
          // Setting the same name again returns here, without a new adapter or a change
          // notification.
          if (mDisplayMember == value)
          {
            return;
          }
          mDisplayMember = value;
        }
        mDisplayAdapter = GetPropertyAdapter(mDisplayMember);
        OnPropertyChanged("DisplayMember");
      }
    }

    /// <summary>
    /// Gets or sets which property on the list items is returned by the control.  If set to __Self, returns the item itself.
    /// This property is rarely set to anything other than __Self, and can only be set in code.
    /// </summary>
    [TypeConverter(typeof(ListConverterPropertyTypeConverter))]
    [ReadOnly(true)]
    [DefaultValue("__Self")]
    [Description("Property on the list items that is returned by the control. If set to __Self, returns the item itself.This property is rarely set to anything other than __Self, and can only be set in code.")]
    public string ValueMember
    {
      get { return mValueMember; }
      set
      {
        if (value == null || value == string.Empty)
        {
          mValueMember = "__Self";
        }
        else
        {
          if (mValueMember == value)
          {
            return;
          }
          mValueMember = value;
        }
      mValueAdapter = GetPropertyAdapter(mValueMember);
        OnPropertyChanged("ValueMember");
      }
    }

    /// <summary>
    /// Gets the property adapter for this ListConverter's DisplayMember
    /// </summary>
    [Browsable(false)]
    public IPropertyAdapter DisplayPropertyAdapter
    {
      get { return mDisplayAdapter; }
    }

    /// <summary>
    /// Gets the property adapter for this ListConverter's ValueMember
    /// </summary>
    [Browsable(false)]
    public IPropertyAdapter ValuePropertyAdapter
    {
      get { return mValueAdapter; }
    }

    private IList InnerList
    {
      get
      {
        // The default list is created through the setter, so the item type, auto-population and
        // change tracking apply to it as well.
        if (mInnerList == null)
        {
          if (mDataType == null)
          {
            throw new NotSupportedException(
              "Unable to create an internal list for this ListConverter without a datatype");
          }
          var innerList = TypeFns.ConstructGenericInstance(typeof(BindableList<>), mDataType);
          InnerList = (IList)innerList;
        }
        return mInnerList;
      }
      set
      {
        // preserve backreference to datatype if new list has objects or supports it
        var type = ReflectionFns.GetListItemType(value);
        // An item type read from the new list replaces the current datatype. A list with no
        // readable type keeps the existing one, and fails only when there is none.
        if (type != null)
        {
          mDataType = type;
        }
        else if (mDataType == null)
        {
          throw new InvalidOperationException("List must have at least 1 item in it or be a 'Generic List' or the DataType property of the ListConverter must be set");
        }
        // unhook any event handlers and change inner list
        var oldBindingList = mInnerList as IBindingList;
        if (oldBindingList != null)
        {
          oldBindingList.ListChanged -= ListChangedHandler;
        }
        // Clearing the cached adapter makes the AdaptedList getter rebuild it from the new list on
        // next use, instead of reading items from the old one.
        mAdaptedList = null;
        mInnerList = value;
        var bindingSource = mInnerList as BindingSource;
        if (bindingSource != null)
        {
          if (!(bindingSource.DataSource is IAdaptiveList))  // this might be true if circumstantially, if the list came off a BindingSource instance.
          {
            var list = bindingSource.DataSource as IList;
            if (list == null)  // this would only happen if the BindingSource instance has no DataSource
            {
              if (mDataType == null)
              {
                throw new NotSupportedException("Unable to convert datasource to a valid list");
              }
              var bindableList = TypeFns.ConstructGenericInstance(typeof(BindableList<>), mDataType);
              bindingSource.DataSource = bindableList;
            }
            else
            {
              // The BindingSource's own DataSource is swapped for an adaptive wrapper, so anything
              // else bound to that BindingSource sees the wrapper too.
              bindingSource.DataSource = AdaptiveList.Adapter(list, mDataType);
            }
          }
        }
        // Auto-population runs before ListChanged is hooked, so adding enum or bool items raises
        // no per-item notification. SetList raises "List" once afterwards.
        AutopopulateList();

        // hook up event handlers to new list
        var bindingList = mInnerList as IBindingList;
        if (bindingList != null)
        {
          bindingList.ListChanged += ListChangedHandler;
        }
      }
    }

    /* Private properties */

    private IAdaptiveList AdaptedList
    {
      get
      {
        if (mAdaptedList == null)
        {
          var bindingSource = InnerList as BindingSource;
          if (bindingSource != null)
          {
            // This cast relies on the setter having put an IAdaptiveList into every
            // BindingSource's DataSource, either an adapter around the existing list or an empty
            // typed list.
            mAdaptedList = (IAdaptiveList)bindingSource.DataSource;
          }
          else if (InnerList is IAdaptiveList)
          {
            mAdaptedList = InnerList as IAdaptiveList;
          }
          else
          {
            mAdaptedList = AdaptiveList.Adapter(InnerList, mDataType);
          }
          // The lookup adds the __Self descriptor to the newly built adapted list if it is absent,
          // so __Self resolves before any member is set.
          GetPropertyDescriptor("__Self");  // this call forces the __Self descriptor into the adapted list
        }
        return mAdaptedList;
      }
    }

    /* Constructors */
	
    /// <summary>
    /// Initializes a new instance of the ListConverter class, specifying its datatype.
    /// </summary>
    /// <param name="dataType"></param>
    public ListConverter(Type dataType) : this(dataType, Editability.Optional) { }
  
    /// <summary>
    /// Initializes a new instance of the ListConverter class, specifying its datatype and editability.
    /// </summary>
    public ListConverter(Type dataType,	Editability editability) : base(dataType, editability)
    {
      // The list must be set before the members, because resolving a member's adapter builds the
      // adapted list from InnerList.
      SetList(TypeFns.ConstructGenericInstance(typeof(List<>), dataType) as IList);
      DisplayMember = null;
      ValueMember = null;
    }

    /// <summary>
    /// Initializes a new instance of the ListConverter class, specifying its list items, editability, and whether or not to sort the list.
    /// Datatype is deduced from the list type.
    /// </summary>
    /// <param name="list"></param>
    /// <param name="editability"></param>
    /// <param name="sort"></param>
    public ListConverter(IList list, Editability editability, bool sort) : base(null, editability)
    {
      SetList(list);
      DisplayMember = null;
      ValueMember = null;
      // Sorting comes last because it sorts by the DisplayMember set just above.
      if (sort)
      {
        Sort();
      }
    }

    /// <summary>
    /// Initializes a new instance of the ListConverter class, specifying its list items, editability, whether or not to sort the list, and its DisplayMember.
    /// Datatype is deduced from the list type.
    /// </summary>
    /// <param name="list"></param>
    /// <param name="editability"></param>
    /// <param name="sort"></param>
    /// <param name="displayMember"></param>
    public ListConverter(IList list, Editability editability, bool sort, string displayMember) : base(null, editability)
    {
      SetList(list);
      DisplayMember = displayMember;
      ValueMember = null;
      if (sort)
      {
        Sort();
      }
    }

///<summary>
/// Initializes a new instance of the ListConverter class, specifying its list items, editability, whether or not to sort the list, its DisplayMember, and its ValueMember.
/// Datatype is deduced from the list type.
///</summary>
    public ListConverter(IList list,
      Editability editability, bool sort, string displayMember, string valueMember)
      : base(null, editability)
    {
      SetList(list);
      DisplayMember = displayMember;
      ValueMember = valueMember;
      if (sort)
      {
        Sort();
      }
    }

    /* Public methods */

    /// <summary>
    /// Set the list items to contain the specified objects, replacing any existing items.
    /// </summary>
    /// <param name="list"></param>
    public void SetList(IList list)
    {
      // Passing the current list again is ignored and raises no "List" change.
      if (!ReferenceEquals(mInnerList, list))
      {
        InnerList = list;
        OnPropertyChanged("List");
      }
    }
    
    /// <summary>
    /// Sorts the list items, by the DisplayMember, into ascending order.
    /// </summary>
    public void Sort()
    {
      var pd = GetPropertyDescriptor(DisplayMember);
      Sort(pd, ListSortDirection.Ascending);
    }

    /// <summary>
    /// Sorts the list items, by the DisplayMember, into the specified order.
    /// </summary>
    /// <param name="direction"></param>
    public void Sort(ListSortDirection direction)
    {
      var pd = GetPropertyDescriptor(DisplayMember);
      Sort(pd, direction);
    }

    /// <summary>
    /// Sorts the list items, by the specified property, into the specified order.
    /// </summary>
    /// <param name="propertyPath"></param>
    /// <param name="direction"></param>
    public void Sort(string propertyPath, ListSortDirection direction)
    {
      var pd = GetPropertyDescriptor(propertyPath);
      Sort(pd, direction);
    }

    /// <summary>
    /// Sorts the list items, by the specified property descriptor, into the specified order.
    /// </summary>
    /// <param name="propertyDescriptor"></param>
    /// <param name="direction"></param>
    public void Sort(PropertyDescriptor propertyDescriptor, ListSortDirection direction)
    {
      try
      {
        // ArrayList and arrays are tested before IBindingList. Any other IList is sorted in place
        // through an ArrayList wrapper.
        if (InnerList is ArrayList)
        {
          var comparer = new PropertyComparer(propertyDescriptor, direction);
          (InnerList as ArrayList).Sort(comparer);
        }
        else if (InnerList is Array)
        {
          var comparer = new PropertyComparer(propertyDescriptor, direction);
          Array.Sort(InnerList as Array, comparer);
        }
        else if (InnerList is IBindingList)
        {
          (InnerList as IBindingList).ApplySort(propertyDescriptor, direction);
        }
        else
        {
          var comparer = new PropertyComparer(propertyDescriptor, direction);
          ArrayList.Adapter(InnerList).Sort(comparer);
        }
      }
      catch
      {
        throw new FensaFenException("This ListConverter cannot sort because its underlying list does not support sorting");
      }
    }

    protected override object ParseCore(Type desiredType, object value)
    {
      if (IsNull(value)) 
      {
        return base.ParseCore(desiredType, value);
      }

      ValidateRequiredField(value);
      // Mapping is attempted only when the value member's type can be stored in the requested
      // type. Otherwise the input is returned as given.
      if (desiredType.IsAssignableFrom(mValueAdapter.GetPropertyType()))
      {
        // loop through underlying list to see if we can match the DisplayPropertyAdapter for this displayed value
        // can't match on property value because that does not have to be unique, at least not with the PropertyAdapter
        foreach (var item in InnerList)
        {
          if (value.Equals(mDisplayAdapter.GetValue(item)))
          {
            return mValueAdapter.GetValue(item);
          }
        }

        // Text with no matching item is passed through unchanged rather than rejected.
        return value;
      }
      return value;
    }

    protected override object FormatCore(Type desiredType, object value)
    {
      // This needs an exact type match, unlike ParseCore, which accepts any assignable type. A
      // display type that is a subclass or an interface is not mapped.
      if (mDisplayAdapter.GetPropertyType() == desiredType)
      {
        foreach (var item in InnerList)
        {
          // Static Equals is used, so a null value can match an item whose value member is null.
          if (Equals(mValueAdapter.GetValue(item), value))
          {
            return mDisplayAdapter.GetValue(item);
          }
        }
        return value;
      }
      return value;
    }
    
    /// <summary>
    /// This leaves the list, members and adapters unset until they are assigned.
    /// </summary>
    protected ListConverter() { }

    /* Private methods */

    private void ListChangedHandler(object sender, ListChangedEventArgs args)
    {
      OnPropertyChanged("List");
    }

    private void AutopopulateList()
    {
      // if I have a datatype and nothing else, automatically populate my list of Value items.
      if (InnerList.Count > 0 || mDataType == null)
      {
        return;
      }
      if (mDataType.IsEnum)
      {
        // Enum values are added in the order Enum.GetValues returns, which is sorted by underlying
        // value rather than by declaration.
        foreach (var v in Enum.GetValues(mDataType))
        {
          InnerList.Add(v);
        }
      }
      if (mDataType == typeof(bool))
      {
        // For bool, true is always listed before false.
        InnerList.Add(true);
        InnerList.Add(false);
      }
    }

    private IPropertyAdapter GetPropertyAdapter(string propertyPath)
    {
      return PropertyAdapterFactory.GetAdapter(GetPropertyDescriptor(propertyPath));
    }

    private PropertyDescriptor GetPropertyDescriptor(string propertyPath)
    {
      // Descriptors are cached in the adapted list. Only the first request for a path resolves it
      // by reflection on the datatype and adds it.
      var desc = AdaptedList.GetPropertyDescriptor(propertyPath);
      if (desc == null)
      {
        desc = PropertyDescriptorFns.GetPropertyDescriptor(mDataType, propertyPath);
        AdaptedList.AddPropertyDescriptor(desc);
      }
      return desc;
    }
  }
}
