/*
 * Keeps a process-wide registry of property interceptor actions, grouped by target type, and works
 * out which actions apply to a property get or set. Actions come either from attributed methods,
 * found by reflection when a type's group is first created, or from AddAction calls. GetActions
 * merges a type's named and unnamed actions with those of its base types and sorts them by Order.
 * Registered PropertyInterceptor objects are indexed separately by type and linked to their
 * subclasses, so adding or removing an action resets the registered interceptors that match its
 * type, name and direction. Each manager guards its state with its own lock, and the static
 * instance has a separate lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Reflection;
using FensaFen.Core.Reflection;

namespace FensaFen.Core {

  /// <summary>
  /// Manage access to state in <see cref="PropertyInterceptorAction"/> bound
  /// to a target class through either attribute or manual binding strategies.
  /// </summary>
  public sealed class PropertyInterceptorManager {

    /// <summary>
    /// Core instance of the interceptor manger.
    /// </summary>
    public static PropertyInterceptorManager CurrentInstance {
      get {
        lock (__lock) {
          return __instance;
        }
      }
      // Assigning null builds a fresh manager and leaves the old one untouched; assigning a
      // manager first resets every interceptor registered with the outgoing one, then installs the
      // new one.
      set {
        lock (__lock) {
          if (value == null) {
            __instance = new PropertyInterceptorManager();
          } else {
            __instance.ResetAllActions();
            __instance = value;
          }
        }
      }
    }

    private static object __lock;
    private static PropertyInterceptorManager __instance;
    /// <summary>
    /// The static constructor creates the lock and the first instance before any static member is
    /// used, so CurrentInstance has both from the start.
    /// </summary>
    static PropertyInterceptorManager() {
      __lock = new object();
      __instance = new PropertyInterceptorManager();
    }

    private PropertyInterceptorManager() {
    }

    /// <summary>
    /// Holds one group of actions per target type; a group is created on first lookup, and creating
    /// it also runs attribute discovery for that type.
    /// </summary>
    private Dictionary<Type, TargetGroup> _targetMap = new Dictionary<Type,TargetGroup>();
    /// <summary>
    /// Registered interceptors indexed by type, used to find the interceptors to reset when actions
    /// change or the manager is replaced.
    /// </summary>
    private TypeInterceptorMap _interceptorMap = new TypeInterceptorMap();
    private object _lock = new object();

    /// <summary>
    /// Returns whether an actionarg is allowed to call another actionarg directly as
    /// a side effect of its own execution.  This may lead to infinite recursive loops
    /// and should be avoided when possible.
    /// </summary>
    public bool AllowRecursiveInterceptors { get; set; }

    /// <summary>
    /// Used to identify classes that contain attributed methods.  These methods
    /// will be bound to the intended instances.
    /// </summary>
    /// <param name="typeContainingInterceptors">Type that contains attribute methods</param>
    public void DiscoverInterceptorsFromAttributes(Type typeContainingInterceptors) {
      lock (_lock) {
        // Only the first call for a type scans it; later calls find the existing group and do
        // nothing.
        if (typeContainingInterceptors == null) return;
        GetTargetGroup(typeContainingInterceptors);
      }
    }

    /// <summary>
    /// Add an action to the collection of actions for this target type.
    /// </summary>
    /// <param name="interceptorAction">Action to bind to the property</param>
    public void AddAction(PropertyInterceptorAction interceptorAction) {
      if (interceptorAction == null) return;
      lock (_lock) {
        // The group throws a PropertyInterceptorException when another action of this exact type
        // already uses the key; keys of base types are not compared.
        var targetGroup = GetTargetGroup(interceptorAction.TargetType);
        targetGroup.AddAction(interceptorAction);
        // Resets the registered interceptors for the action's type and its subclasses that match
        // its name and its get or set direction.
        ResetRelatedInterceptors(interceptorAction);
      }
    }

    /// <summary>
    /// Remove an action from the collection of actions for this target type.
    /// </summary>
    /// <param name="interceptorAction">Action to bind to the property</param>
    public bool RemoveAction(PropertyInterceptorAction interceptorAction) {
      if (interceptorAction == null) return false;
      lock (_lock) {
        var targetGroup = GetTargetGroup(interceptorAction.TargetType);
        // Removal matches by Key in the named or unnamed list chosen by the action's TargetName;
        // interceptors are reset only when something was removed.
        if (targetGroup.RemoveAction(interceptorAction)) {
          ResetRelatedInterceptors(interceptorAction);
          return true;
        }
        return false;
      }
    }

    /// <summary>
    /// Returns the actions bound to the target type and property name for the given mode,
    /// sorted by their order.
    /// </summary>
    /// <typeparam name="TArgs">Type of the interceptor args</typeparam>
    /// <param name="targetType">Type whose actions are returned</param>
    /// <param name="targetName">Name of the target property</param>
    /// <param name="mode">Interceptor mode</param>
    /// <returns>Sorted list of actions</returns>
    public IList<PropertyInterceptorAction<TArgs>> GetActions<TArgs>(Type targetType, string targetName, PropertyInterceptorMode mode) 
        where TArgs : PropertyInterceptorArgs {
      if (targetType == null) throw new ArgumentNullException("targetType");

      lock (_lock) {
        // Looking up an unseen type creates its group, so a query can also trigger discovery of
        // attributed methods on that type and its base types.
        var targetGroup = GetTargetGroup(targetType);
        return targetGroup.GetActions<TArgs>(targetName, mode);
      }
    }

    private void ResetAllActions() {
      // Called from the CurrentInstance setter while holding the static lock, not this manager's
      // lock.
      _interceptorMap.GetAllPropertyInterceptors()
        .ForEach(pi => { pi.Reset(); });
    }

    internal void Register(PropertyInterceptor propertyInterceptor) {
      lock (_lock) {
        _interceptorMap.Add(propertyInterceptor);
      }
    }

    /// <summary>
    /// Runs inside _lock from AddAction and RemoveAction. Example: a set-mode action on Base for
    /// "Name" resets Base's Name set interceptor if one is registered, and otherwise the matching
    /// interceptors in subclass collections.
    /// </summary>
    private void ResetRelatedInterceptors(PropertyInterceptorAction interceptorAction) {
      var all = _interceptorMap.GetPropertyInterceptors(interceptorAction);
      all.ForEach(pi => { pi.Reset(); });
    }

    /// <summary>
    /// Callers hold _lock. The TargetGroup constructor fetches the base type's group first, so
    /// groups are built from the root type down; the new group is stored before discovery, so a
    /// discovery that reaches this type again reuses it instead of scanning twice.
    /// </summary>
    private TargetGroup GetTargetGroup(Type targetType) {
      TargetGroup group;
      if (!_targetMap.TryGetValue(targetType, out group)) {
        group = new TargetGroup(this, targetType);
        _targetMap[targetType] = group;
        group.DiscoverInterceptorsFromAttributes(this);
      }
      return group;
    }

    /// <summary>
    /// Indexes registered interceptors by target type; each type's collection is linked into its
    /// base type's collection, so a lookup on a base type also walks subclass interceptors.
    /// </summary>
    internal class TypeInterceptorMap {

      public TypeInterceptorMap() {
      }

      private static IEnumerable<PropertyInterceptor> EmptyPropertyInterceptors = Enumerable.Empty<PropertyInterceptor>();
      /// <summary>
      /// Until the first Add, lookups return an empty sequence without creating collections for the
      /// queried type.
      /// </summary>
      private bool _isEmpty = true;
      private Dictionary<Type, PropertyInterceptorCollection> _map = new Dictionary<Type,PropertyInterceptorCollection>();

      public void Add(PropertyInterceptor pi) {
        _isEmpty = false;
        var pic = GetPropertyInterceptorCollection(pi.TargetType);
        pic.PropertyInterceptors.Add(pi);
      }

      public IEnumerable<PropertyInterceptor> GetPropertyInterceptors(PropertyInterceptorAction interceptorAction) {
        if (_isEmpty) return EmptyPropertyInterceptors;
        var pic = GetPropertyInterceptorCollection(interceptorAction.TargetType);
        return pic.GetPropertyInterceptors(interceptorAction.TargetName, interceptorAction.Mode.GetPropertyDirection());
      }

      public IEnumerable<PropertyInterceptor> GetAllPropertyInterceptors() {
        // Flattens every type's own list without following the subclass links.
        return _map.Values.SelectMany(pic => pic.PropertyInterceptors);
      }

      /// <summary>
      /// Creating a collection recursively creates its ancestors up to the root type and adds it to
      /// its direct base's SubclassCollections once, at creation; an existing collection is
      /// returned as it is.
      /// </summary>
      private PropertyInterceptorCollection GetPropertyInterceptorCollection(Type type) {
        PropertyInterceptorCollection pic;
        if (!_map.TryGetValue(type, out pic)) {
          pic = new PropertyInterceptorCollection(this, type);
          _map[type] = pic;

          Type baseType = ReflectionFns.GetTypeInfo(type).BaseType;
          if (baseType != null) {
            var baseCollection = GetPropertyInterceptorCollection(baseType);
            if (baseCollection != null) {
              baseCollection.SubclassCollections.Add(pic);
            }
          }
        }
        return pic;
      }
    }

    /// <summary>
    /// Holds the interceptors registered directly for one type, plus links to the collections
    /// created for its direct subclasses.
    /// </summary>
    internal class PropertyInterceptorCollection {
      public PropertyInterceptorCollection(TypeInterceptorMap parentMap, Type targetType) {
        TargetType = targetType;
        PropertyInterceptors = new List<PropertyInterceptor>();
        SubclassCollections = new List<PropertyInterceptorCollection>();
      }

      public Type TargetType { get; private set; }
      public List<PropertyInterceptor> PropertyInterceptors { get; private set; }
      public List<PropertyInterceptorCollection> SubclassCollections { get; private set; }

      /// <summary>
      /// Returns interceptors of the matching direction for this type, then depth first for its
      /// subclasses. A null name yields all of them; a name yields the first match here and ends
      /// the whole search, reaching subclasses only when this type has no match.
      /// </summary>
      public IEnumerable<PropertyInterceptor> GetPropertyInterceptors(String targetName, PropertyDirection direction) {
        foreach (var pi in PropertyInterceptors) {
          if (pi.PropertyDirection == direction) {
            if (targetName == null) {
              // if we are looking for unnamed properties, we should accept all that were found
              yield return pi;
            } else if (pi.TargetName == targetName) {
              yield return pi;
              // all valid 'named' targets will be found in this class's collection.  We should never
              // find 'named' target properties in a subclass collection.
              yield break; 
            }
          }
        }
        foreach (var piCollection in SubclassCollections) {
          foreach (var pi in piCollection.GetPropertyInterceptors(targetName, direction)) {
            yield return pi;
          }
        }
      }
    }

    /// <summary>
    /// Holds the actions for one target type, split into named targets bound to one property name
    /// and unnamed targets that apply to any property, with a link to the base type's group for
    /// inheritance.
    /// </summary>
    internal class TargetGroup {
      public TargetGroup(PropertyInterceptorManager manager, Type targetType) {
        TargetType = targetType;
        NamedTargets = new List<NamedTargetItem>();
        UnnamedTargets = new List<UnnamedTargetItem>();
        Type baseType = ReflectionFns.GetTypeInfo(targetType).BaseType;
        if (baseType != null) {
          BaseTargetGroup = manager.GetTargetGroup(baseType);
        }
      }

      private TargetGroup BaseTargetGroup { get; set; }
      private List<NamedTargetItem> NamedTargets { get; set; }
      private List<UnnamedTargetItem> UnnamedTargets { get; set; }

      private IEnumerable<String> GetAllKeys() {
        return NamedTargets.Select(nt => nt.Key).Concat(
          UnnamedTargets.Select(ut => ut.Key)
          );
      }

      public Type TargetType { get; private set; }

      public void AddAction(PropertyInterceptorAction interceptorAction) {
        // Keys are checked against this group only, including items found by attribute discovery.
        if (GetAllKeys().Any(k => k.Equals(interceptorAction.Key))) {
          throw BuildKeyException(interceptorAction.Key);
        }

        if (interceptorAction.TargetName == null) {
          UnnamedTargets.Add(new UnnamedTargetItem(interceptorAction));
        } else {
          NamedTargets.Add(new NamedTargetItem(interceptorAction));
        }
      }

      public bool RemoveAction(PropertyInterceptorAction interceptorAction) {
        if (interceptorAction.TargetName == null) {
          var targetToRemove = UnnamedTargets.FirstOrDefault(ut => ut.Matches(interceptorAction));
          if (targetToRemove != null) {
            UnnamedTargets.Remove(targetToRemove);
            return true;
          }
        } else {
          var targetToRemove = NamedTargets.FirstOrDefault(nt => nt.Matches(interceptorAction));
          if (targetToRemove != null) {
            NamedTargets.Remove(targetToRemove);
            return true;
          }
        }
        return false;
      }

      /// <summary>
      /// Scans the methods declared directly on the type and on its directly nested types, static
      /// or instance, of any visibility. An attribute with no TargetType, or with this TargetType,
      /// binds here; one naming another type is added to that type's group, which is created and
      /// runs its own discovery if needed. Example: a method in class A marked with TargetType B
      /// ends up in B's group with B as its TargetType.
      /// </summary>
      public void DiscoverInterceptorsFromAttributes(PropertyInterceptorManager manager) {

        var methods = GetMethods(TargetType).Concat(
          ReflectionFns.GetTypeInfo(TargetType).DeclaredNestedTypes.SelectMany(t => GetMethods(t.AsType()))
        );

        // ToList runs the reflection scan once for both passes below.
        var methodAttrPairs = methods.SelectMany(mi => GetPiAttributes(mi)
          .Select(attr => new { Method = mi, Attribute = attr })).ToList();

        methodAttrPairs.Where(pair => pair.Attribute.TargetType == null || pair.Attribute.TargetType == TargetType)
          .ForEach(pair => { AddMethod(pair.Method, pair.Attribute); });

        methodAttrPairs.Where(pair => pair.Attribute.TargetType != null && pair.Attribute.TargetType != TargetType)
          .ForEach(pair => {
            var type = pair.Attribute.TargetType;
            var targetGroup = manager.GetTargetGroup(type);
            targetGroup.AddMethod(pair.Method, pair.Attribute);
          });
      }

      /// <summary>
      /// Discovered methods are added without the duplicate-key check that AddAction performs, but
      /// their keys still block later AddAction calls that use the same key.
      /// </summary>
      private void AddMethod(MethodInfo method, PropertyInterceptorAttribute attr) {
        if (IsNamedTarget(attr)) {
          NamedTargets.Add(new NamedTargetItem(TargetType, method, attr));
        } else {
          UnnamedTargets.Add(new UnnamedTargetItem(TargetType, method, attr));
        }
      }

      private Exception BuildKeyException(String key) {
        String message = String.Format("Unable to add interceptorAction for TargetType: '{0}' with Key: '{1}'. " +
          "All PropertyInterceptorActions for each TargetType must have a unique key.",
          TargetType.ToString(), key
        );
        return new PropertyInterceptorException(message);
      }

      private IEnumerable<MethodInfo> GetMethods(Type t) {
        // DeclaredOnly leaves out inherited methods; base classes are scanned when their own
        // groups are created.
        return t.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Static | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
      }
      
      private IEnumerable<PropertyInterceptorAttribute> GetPiAttributes(MethodInfo method) {
        // Attributes inherited from overridden methods are not read.
        return method.GetAttributes<PropertyInterceptorAttribute>(false);
      }

      private bool IsNamedTarget(PropertyInterceptorAttribute attr) {
        return attr.TargetName != null;
      }

      /// <summary>
      /// Combines this type's named actions for the exact name and mode, its unnamed actions for
      /// the mode, and then the base group's already sorted result, and sorts them by Order
      /// ascending. The sort is stable, so ties keep that order. Example: Derived named Order 1,
      /// Derived unnamed Order 0 and Base named Order 0 give Derived unnamed, Base named, Derived
      /// named.
      /// </summary>
      public IList<PropertyInterceptorAction<TArgs>> GetActions<TArgs>(string targetName, PropertyInterceptorMode mode) where TArgs : PropertyInterceptorArgs {

        var namedActions = GetNamedActions<TArgs>(targetName, mode);
        var unnamedActions = GetUnnamedActions<TArgs>(mode);

        IList<PropertyInterceptorAction<TArgs>> actions;
        if (BaseTargetGroup != null) {
          var baseActions = BaseTargetGroup.GetActions<TArgs>(targetName, mode);
          actions = namedActions.Concat(unnamedActions).Concat(baseActions).ToList();
        } else {
          actions = namedActions.Concat(unnamedActions).ToList();
        }
        if (actions.Count > 1) {
          // enforce a stable sort
          StableSortFns.Sort(actions, ListSortDirection.Ascending, 
            ((x, y) => x.Order.CompareTo(y.Order)));
        }
        return actions;
      }

      private IEnumerable<PropertyInterceptorAction<TArgs>> GetNamedActions<TArgs>(string targetName, PropertyInterceptorMode mode) where TArgs : PropertyInterceptorArgs {
        // A null targetName matches no named item, because string.Equals(null) is false, so only
        // unnamed actions come back.
        return NamedTargets.Where(nti => nti.TargetName.Equals(targetName) && nti.Mode == mode).Select(nti => nti.GetInterceptorAction<TArgs>());
      }

      private IEnumerable<PropertyInterceptorAction<TArgs>> GetUnnamedActions<TArgs>(PropertyInterceptorMode mode) where TArgs : PropertyInterceptorArgs {
        return UnnamedTargets.Where(uti => uti.Mode == mode).Select(uti => uti.GetInterceptorAction<TArgs>());
      }
    }

    /// <summary>
    /// One bound action with the Key, Mode and TargetType used for lookup; it holds either a ready
    /// action or the method and attribute from which an action is built on demand.
    /// </summary>
    internal abstract class TargetItem {

      protected TargetItem(PropertyInterceptorAction interceptorAction) {
        TargetType = interceptorAction.TargetType;
        InterceptorAction = interceptorAction;
        Mode = interceptorAction.Mode;
        Key = interceptorAction.Key;
        Attribute = null;
        Method = null;
      }

      protected TargetItem(Type targetType, MethodInfo method, PropertyInterceptorAttribute attr) {
        // A null target type is stored as Object.
        TargetType = (targetType == null) ? typeof(Object) : targetType;
        InterceptorAction = null;
        Mode = attr.Mode;
        // A missing or empty attribute Key falls back to the method name, so a method OnNameSet
        // without a Key gets the key "OnNameSet".
        Key = (String.IsNullOrEmpty(attr.Key)) ? method.Name : attr.Key;
        Attribute = attr;
        Method = method;
      }

      public Type TargetType { get; private set; }
      public PropertyInterceptorAction InterceptorAction { get; protected set; }
      public PropertyInterceptorMode Mode { get; private set; }
      public String Key { get; private set; }
      public PropertyInterceptorAttribute Attribute { get; protected set; }
      public MethodInfo Method { get; protected set; }

      public bool Matches(PropertyInterceptorAction interceptorAction) {
        // Only the key is compared, so any action with the same key matches regardless of its mode
        // or name.
        return interceptorAction.Key.Equals(Key);
      }
    }

    internal class NamedTargetItem : TargetItem {

      public NamedTargetItem(PropertyInterceptorAction interceptorAction) : base(interceptorAction) {
        TargetName = interceptorAction.TargetName;
      }

      public NamedTargetItem(Type targetType, MethodInfo methodInfo, PropertyInterceptorAttribute attr) : base(targetType, methodInfo, attr) {
        TargetName = attr.TargetName;
      }
      public String TargetName { get; private set; }

      /// <summary>
      /// A named item holds one action: the first call builds it from the method for that args type
      /// and caches it, and a later call with a different args type throws
      /// InvalidOperationException.
      /// </summary>
      public PropertyInterceptorAction<TArgs> GetInterceptorAction<TArgs>() where TArgs : PropertyInterceptorArgs {
        if (InterceptorAction == null) {
          InterceptorAction = PropertyInterceptorAction.BuildInterceptorAction<TArgs>(
            TargetType, Method, Attribute);
        } else if (InterceptorAction.ArgsType != typeof(TArgs)) {
          throw new InvalidOperationException("Unexpected InterceptorAction generic type. Expected: " 
            + typeof(TArgs).ToString() + " but got: " + InterceptorAction.ArgsType.ToString()
          );
        }

        return (PropertyInterceptorAction<TArgs>) InterceptorAction;
      }
    }

    internal class UnnamedTargetItem : TargetItem {
      /// <summary>
      /// Caches one action per args type, because unnamed actions can be requested with different
      /// args types.
      /// </summary>
      private Dictionary<Type, PropertyInterceptorAction> _interceptorActionMap = new Dictionary<Type, PropertyInterceptorAction>();

      public UnnamedTargetItem(PropertyInterceptorAction interceptorAction)
        : base(interceptorAction) {
        _interceptorActionMap[interceptorAction.ArgsType] = interceptorAction;
      }

      public UnnamedTargetItem(Type targetType, MethodInfo method, PropertyInterceptorAttribute attr)
        : base(targetType, method, attr) {
      }

      public PropertyInterceptorAction<TArgs> GetInterceptorAction<TArgs>() where TArgs : PropertyInterceptorArgs {
        PropertyInterceptorAction action;
        if (!_interceptorActionMap.TryGetValue(typeof(TArgs), out action)) {
          // Items created from an action convert the stored action, and items created from a
          // method build a new action from the method and attribute.
          if (Method == null) {
            action = InterceptorAction.ConvertTo<TArgs>();
          } else {
            action = PropertyInterceptorAction.BuildInterceptorAction<TArgs>(
            TargetType, Method, Attribute);
          }
          _interceptorActionMap[typeof(TArgs)] = action;
        }
        return (PropertyInterceptorAction<TArgs>)action;
      }
    }
  }
}
