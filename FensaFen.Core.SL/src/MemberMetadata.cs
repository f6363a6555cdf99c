using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel;

#if silverlight
using System.Windows.Markup;
#endif


namespace FensaFen.Core {

  /// <summary>
  /// The purpose of this class is to allow the FensaFen generic infrastructure to store
  /// various metadata about the members of any form of entity.
  /// </summary>
  public sealed class MemberMetadataMap {
    #region Ctors and singleton
    private Func<MemberInfo, MemberMetadata> _memberMetadataCtor;
    private Dictionary<Type, Type> _extendedMetadataTypeMap = new Dictionary<Type, Type>();
    private Dictionary<MemberInfo, MemberMetadata> _map = new Dictionary<MemberInfo, MemberMetadata>();
    private Object _lock = new Object();


    private MemberMetadataMap() { }

    private static readonly MemberMetadataMap __instance = new MemberMetadataMap();
    public static MemberMetadataMap Instance { get { return __instance; } }

    #endregion

    internal MemberMetadata GetMemberMetadata(MemberInfo member, Func<MemberInfo, MemberMetadata> memberMetadataCtor = null) {
      lock (_lock) {
        MemberMetadata memberMetadata;
        if (!_map.TryGetValue(member, out memberMetadata)) {
          // allows microsoft's metadata w/ates to work independent of our own over time...
          if (memberMetadataCtor != null) {
            MemberMetadataCtor = memberMetadataCtor;
          }
          memberMetadata = MemberMetadataCtor(member);
          _map[member] = memberMetadata;
        }
        return memberMetadata;
      }
    }
 
    internal Func<MemberInfo, MemberMetadata> MemberMetadataCtor {
      get {
        lock (_lock) {
          if (_memberMetadataCtor == null) {
            InitializeEntityMemberMetadata();
            if (_memberMetadataCtor == null) {
              return (mi => new MemberMetadata(mi));
            } else {
              return _memberMetadataCtor;
            }
          } else {
            return _memberMetadataCtor;
          }
        }
      }
      set {
        if (_memberMetadataCtor == value) return;
        _memberMetadataCtor = value;
      }
    }

    private void InitializeEntityMemberMetadata() {
      // When this class is accessed it creates a readonly static instance of 'EntityMemberMetadata.Empty' which
      // in turns assigns the MemberMetadataCtor to create an EntityMemberMetadata in the ctor of essmember 
      var createEntityMdType = InternalFns.GetFensaFenType("FensaFen.EntityModel.EntityMemberMetadata", false);
      if (createEntityMdType != null) {
        TypeFns.InitializeType(createEntityMdType);
      }
    }
  }
    

  public class MemberMetadata {
 
    private String _displayName;
    private String _shortName;
    private String _description;

    private List<ValidationAttribute> _validationAttributes;


    internal MemberMetadata(MemberInfo info) {
      this.Member = info;
      Initialize();
    }


    public static MemberMetadata NullInstance = new MemberMetadata(null);

    public MemberInfo Member { get; private set; }

    public String DisplayName {
      get {
        if (_displayName != null) return _displayName;
        if (_description != null) return _description;
        return Member.Name;
      }
      set {
        _displayName = value;
      }
    }

    public String Description {
      get {
        if (_description != null) return _description;
        if (_displayName != null) return _displayName;
        return Member.Name;
      }
      set {
        _description = value;
      }
    }

    public String ShortName {
      get {
        return _shortName;
      }
      set {
        _shortName = value;
      }

    }

    public bool? ReadOnly { get; set; }

    public List<ValidationAttribute> ValidationAttributes {
      get {
        if (_validationAttributes == null) {
          _validationAttributes = Member.GetCustomAttributes(typeof(ValidationAttribute), true).Cast<ValidationAttribute>().ToList();
        }
        return _validationAttributes;
      }
    }

    public bool? Bindable { get; set; }
    public BindingDirection BindingDirection { get; set; }

    
    protected virtual void Merge(MemberMetadata other) {
      if (!this.Bindable.HasValue) {
        Bindable = other.Bindable;
      }

      if (other.BindingDirection == BindingDirection.TwoWay) {
        BindingDirection = BindingDirection.TwoWay;
      }

      if (String.IsNullOrEmpty(this.Description)) {
        this.Description = other.Description;
      }

      if (String.IsNullOrEmpty(this.DisplayName)) {
        this.DisplayName = other.DisplayName;
      }
    }

    private void Initialize() {
      if (Member == null) {
        // NullInstance case.
        DisplayName = "{Null Property}";
        return;
      }

      var dpf = ReflectionFns.GetAttribute<DescriptionAttribute>(Member);
      if (dpf != null) {
        this.Description = dpf.Description;
      }
      var roa = ReflectionFns.GetAttribute<ReadOnlyAttribute>(Member);
      if (roa != null) {
        this.ReadOnly = roa.IsReadOnly;
      }
      var ba = ReflectionFns.GetAttribute<BindableAttribute>(Member);
      if (ba != null) {
        this.Bindable = ba.Bindable;
        this.BindingDirection = ba.Direction;
      }

      var edi = ReflectionFns.GetAttribute<EditableAttribute>(Member);
      var dia = ReflectionFns.GetAttribute<DisplayAttribute>(Member);

      if (dia != null) {
        var desc = dia.GetDescription();
        if (!String.IsNullOrEmpty(desc)) {
          this.Description = desc;
        }
        var nm = dia.GetName();
        if (!String.IsNullOrEmpty(nm)) {
          this.DisplayName = nm;
        } else {
          this.DisplayName = this.Description;
        }
        this.ShortName = dia.GetShortName();
      } 
    }


  }



}
