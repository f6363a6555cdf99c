/*
 * Named sets of instance generators and export filters, kept in a static registry keyed by name.
 * Each With* method changes only a copy of the context, and naming a copy through WithName
 * registers it, replacing any context already held under that name. GetByName asks each exported
 * ICompositionContextResolver first and the registry second. The base filter compares an export's
 * IsFake metadata with the context's IsFake flag, and a per-type filter replaces it for its type.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Primitives;
using System.Linq;
using System.Reflection;

using FensaFen.Core;
using FensaFen.Core.Metadata;

namespace FensaFen.Core.Composition {
  public class CompositionContext {

    /// <summary>
    /// The values are copied into a new list inside the lock, so later registrations do not change
    /// a list already handed out.
    /// </summary>
    public static IEnumerable<CompositionContext> RegisteredContexts {
      get {
        lock (__compositionContextMap) {
          return __compositionContextMap.Values.ToList();
        }
      }

    }


    /// <summary>
    /// A null or empty name gives Default without asking any resolver. The first resolver to return
    /// non-null wins, and the registry is only checked when every resolver returns null.
    /// </summary>
    public static CompositionContext GetByName(string compositionContextName) {
      if (String.IsNullOrEmpty(compositionContextName)) {
        return Default;
      }
      var compositionContextResolvers = CompositionHost.Instance.GetExportedInstances<ICompositionContextResolver>();
      CompositionContext result = null;
      foreach (var resolver in compositionContextResolvers) {
        result = resolver.GetCompositionContext(compositionContextName);
        if (result != null) {
          // Reading Name on an unnamed result throws FensaFenException before the comparison can
          // run.
          if (result.Name != compositionContextName) {
            var msg = String.Format("The 'Name' of the CompositionContext returned by by ICompositionContextResolver: {0}  does not match the value of the 'compositionContextName' parameter: {1}. ", result.Name, compositionContextName);
            throw new InvalidOperationException(msg);
          }
          return result;
        }
      }
      result = GetRegisteredCompositionContext(compositionContextName);
      if (result != null) {
        return result;
      }
      throw new FensaFenException("Unable to find a compositionContext with the name: " + compositionContextName);
    }


    /// <summary>
    /// The call to this(name) sets Name, which registers this instance before IsFake is set and the
    /// generators are added. The registry holds the same object, so those later changes show
    /// through it as well.
    /// </summary>
    public CompositionContext(string name, bool isFake, params Type[] types) : this(name) { 
      IsFake = isFake;
      types.ForEach(t => AddGenerator(t));
    }

    /// <summary>
    /// Maps a contract type to its generator functions in the order they were added;
    /// GetExportedInstance uses only the first.
    /// </summary>
    Dictionary<Type, List<Func<Object>>> _exportTypeMap = new Dictionary<Type, List<Func<Object>>>();
    /// <summary>
    /// Per-type filters; WithTypeFilter stores them already combined with the base filter.
    /// </summary>
    Dictionary<Type, Func<Export, Boolean>> _exportFilterMap = new Dictionary<Type, Func<Export, Boolean>>();

    /// <summary>
    /// The copy is unnamed and stays out of the registry until WithName is used. Each generator
    /// list is copied too, so AddGenerator on the copy leaves the source unchanged.
    /// </summary>
    CompositionContext(CompositionContext cc) {
      _name = cc._name;
      IsNamed = false;
      IsFake = cc.IsFake;
      // The field is copied rather than the property, so a base filter that was never read is
      // still chosen lazily from the copy's IsFake.
      _baseFilter = cc._baseFilter;
      _exportFilterMap = cc._exportFilterMap.ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
      _exportTypeMap = cc._exportTypeMap.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.ToList());
    }

    CompositionContext(string name) {
      Name = name;
      IsFake = false;

    }

    private String _name;
    public String Name {
      get {
        if (!IsNamed) {
          throw new FensaFenException("This composition context does not yet have a name.  Use the WithName() method to give it one.");
        }
        return _name;
      }
      private set {
        _name = value;
        IsNamed = true;
        // Register reads the Name getter, which throws unless IsNamed is already true, so IsNamed
        // must be set before this call.
        Register();
      }
    }

    public bool IsNamed { get; private set; }

    public bool IsFake { get; protected set; }

    /// <summary>
    /// The receiver is left unchanged. Naming a copy "-IbDefault-" would replace Default in the
    /// registry, while the static Default field would still point to the old object.
    /// </summary>
    public CompositionContext WithName(string name) {
      // set name causes us to be registered.
      return new CompositionContext(this) { Name = name } ;
    }

    public CompositionContext WithGenerator(IEnumerable<Type> types) {
      var cc = new CompositionContext(this);
      types.ForEach(t => cc.AddGenerator(t));
      return cc;
    }

    public CompositionContext WithGenerator(Type type) {
      var cc = new CompositionContext(this);
      cc.AddGenerator(type);
      return cc;
    }

    public CompositionContext WithGenerator(Type type, Func<Object> generatorFunc) {
      var cc = new CompositionContext(this);
      cc.AddGenerator(type, generatorFunc);
      return cc;
    }

    /// <summary>
    /// Repeated calls accumulate: calling WithFilter(a) and then WithFilter(b) gives base AND a AND
    /// b.
    /// </summary>
    public CompositionContext WithFilter(Func<Export, Boolean> exportFilter) {
      var cc = new CompositionContext(this);
      cc.BaseFilter = AndFilters(BaseFilter, exportFilter);
      return cc;
    }

    /// <summary>
    /// The stored filter uses the base filter as it is now and replaces any earlier filter for the
    /// type. Later WithFilter calls do not reach it, because GetTypeFilter returns the per-type
    /// entry instead of the base filter.
    /// </summary>
    public CompositionContext WithTypeFilter(Type type, Func<Export, Boolean> exportFilter) {
      var cc = new CompositionContext(this);
      cc.AddFilter(type, AndFilters(BaseFilter, exportFilter));
      return cc;
    }

    CompositionContext Register() {
      lock (__compositionContextMap) {
        // The indexer overwrites an existing entry, so the last context registered under a name
        // wins.
        __compositionContextMap[Name] = this;
        return this;
      }
    }

    internal static CompositionContext GetRegisteredCompositionContext(string compositionContextName) {
      CompositionContext result = null;
      lock (__compositionContextMap) {
        // The result stays null on a miss; a null name makes the Dictionary throw
        // ArgumentNullException.
        __compositionContextMap.TryGetValue(compositionContextName, out result);
      }
      return result;

    }
    public Object GetExportedInstance(Type type) {
      var list = GetExportedInstanceFuncs(type, false);
      if (list != null) {
        return list.First()();
      } else {
        return null;
      }
    }

    public System.Collections.IEnumerable GetExportedInstances(Type type) {
      var list = GetExportedInstanceFuncs(type, false);
      if (list != null) {
        // ToList runs every generator now, once each, rather than each time the result is
        // enumerated.
        return list.Select(func => func()).ToList();
      } else {
        return null;
      }
    }


    /// <summary>
    /// Lookup order: a null type gives the base filter, then the per-type entry, then the base
    /// filter.
    /// </summary>
    public Func<Export, Boolean> GetTypeFilter(Type type) {
      if (type == null) {
        return BaseFilter;
      }
      Func<Export, Boolean> filter = null;
      bool found = _exportFilterMap.TryGetValue(type, out filter);
      if (found) {
        return filter;
      }
      if (BaseFilter != null) {
        return BaseFilter;
      }
      return NullFilter;
    }

    /// <summary>
    /// Exports without the key pass. Values of the same runtime type are compared with Equals.
    /// Otherwise an enumerable value matches when any element's string equals keyValue's string.
    /// For example, metadata new[] {"a","b"} with key value "b" passes, and a bool false with key
    /// value true fails.
    /// </summary>
    public static Func<Export, Boolean> BuildExportFilter(string metadataKey, Object keyValue) {
      return (e =>
            {
              if (e.Metadata.ContainsKey(metadataKey) == false) return true;

              Object metadataValue = e.Metadata[metadataKey];

              if ((metadataValue.GetType() == keyValue.GetType())) {
                return metadataValue.Equals(keyValue);
              }

              var enumeration = metadataValue as System.Collections.IEnumerable;
              if (enumeration != null) {
                var stringList = enumeration.OfType<Object>().Select(o => o.ToString()).ToList();
                return stringList.Contains(keyValue.ToString());
              }

              return false;
            });
    }

    public static Func<Export, Boolean> AndFilters(Func<Export, Boolean> filter1, Func<Export, Boolean> filter2) {
      return (e =>
            {
              // The && evaluates filter2 only when filter1 accepts the export.
              return filter1(e) && filter2(e);
            });
    }

    /// <summary>
    /// Returns the live list, so callers that add to it change this context. Null is returned when
    /// the type is absent and createIfNotFound is false.
    /// </summary>
    public List<Func<Object>> GetExportedInstanceFuncs(Type type, Boolean createIfNotFound) {
      List<Func<Object>> result = null;
      if (!_exportTypeMap.TryGetValue(type, out result)) {
        if (createIfNotFound) {
          result = new List<Func<object>>();
          _exportTypeMap[type] = result;
        }
      }
      return result;
    }


    Func<Export, Boolean> _baseFilter;
    Func<Export, Boolean> BaseFilter {
      get {
        if (_baseFilter == null) {
          // Fake contexts pass only exports whose IsFake is true, other contexts only those with
          // false; exports without the key pass both. The choice is fixed at the first read.
          _baseFilter = IsFake ? __fakeFilter : __defaultFilter;
        }
        return _baseFilter;
      }
      set {
        _baseFilter = value;
      }
    }

    /// <summary>
    /// The generator is stored under the contract type, not the concrete type, so
    /// GetExportedInstance must be given the contract type.
    /// </summary>
    protected void AddGenerator(Type type) {
      var contractType = GetExportContractType(type);
      if (contractType == null) {
        var msg = string.Format("CompositionContext - Unable to determine any composable base type or interface for: {0}.", type);
        throw new ArgumentException(msg);
      }
      Func<Object> createFunction = type.BuildCreateInstance();
      AddGenerator(contractType, createFunction);
    }

    protected void AddGenerator(Type type, Func<Object> instanceFunc) {
      var funcs = GetExportedInstanceFuncs(type, true);
      // Duplicates are not checked: adding the same type twice gives two generators.
      funcs.Add(instanceFunc);
    }

    private void AddFilter(Type type, Func<Export, Boolean> exportFilter) {
      _exportFilterMap[type] = exportFilter;
    }
    /// <summary>
    /// DefaultExportAttribute takes precedence over InterfaceExportAttribute.
    /// </summary>
    private static Type GetExportContractType(Type type) {
      var result = GetExportContractType(type, typeof(DefaultExportAttribute));
      if (result != null) return result;
      result = GetExportContractType(type, typeof(InterfaceExportAttribute));
      return result;
    }

    private static Type GetExportContractType(Type type, Type attributeType) {
      var typeList = type.GetSelfAndBaseTypes().ToList();
      // The false argument checks only attributes declared on each type, and the first matching
      // type in GetSelfAndBaseTypes order supplies the contract.
      var defaultBaseTypes = typeList.Where(t => t.GetCustomAttributes(attributeType, false).Length > 0);
      if (defaultBaseTypes.Any()) {
        var exportAttr = (ExportAttribute)defaultBaseTypes.First().GetCustomAttributes(attributeType,false).First();
        return exportAttr.ContractType;
      }
      return null;
    }

    public override bool Equals(object obj) {
      var other = obj as CompositionContext;
      if (other == null) return false;
      // Two named contexts with the same name are equal even when they are different objects; any
      // unnamed side falls back to reference equality.
      if (other.IsNamed && this.IsNamed) {
        return String.Equals(Name, other.Name);
      } else {
        return Object.ReferenceEquals(this, obj);
      }
    }

    public override int GetHashCode() {
      if (IsNamed) {
        return Name.GetHashCode();
      } else {
        // Every unnamed context hashes to 0, which stays consistent with reference equality and
        // avoids the throwing Name getter.
        return 0;
      }
    }


    static Func<Export, Boolean> NullFilter {
      get {
        return (e => true);
      }

    }


    /// <summary>
    /// Every read and write of this map, including RegisteredContexts, takes a lock on the map
    /// itself.
    /// </summary>
    static Dictionary<String, CompositionContext> __compositionContextMap = new Dictionary<String, CompositionContext>();
    static Func<Export, Boolean> __fakeFilter = BuildExportFilter(CompositionExportKey.IsFake, true);
    static Func<Export, Boolean> __defaultFilter = BuildExportFilter(CompositionExportKey.IsFake, false);

    // defaultContext
    public static CompositionContext Fake          = new CompositionContext("-IbFake-", true);
    /// <summary>
    /// Static initializers run in textual order, so the map and both filters above exist before
    /// Fake and Default register themselves.
    /// </summary>
    public static CompositionContext Default       = new CompositionContext("-IbDefault-", false);

  }
}
