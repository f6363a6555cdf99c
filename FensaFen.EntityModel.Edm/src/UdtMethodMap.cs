/*
 * Builds lookup tables of query methods and of insert/update/delete groups from the public methods
 * of types marked EnableClientAccess in the probe assemblies. BuildUdtMethodMaps fills both tables
 * once, under its own lock, the first time either accessor is read. GetUdtQueryMethod then adds
 * each resolved signature to the query table. The RSM table starts empty and grows only through
 * GetRsmMethod.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using FensaFen.Core;
using FensaFen.Core.DomainServices;
using FensaFen.Core.Reflection;

namespace FensaFen.EntityModel.Edm {
  /// <summary>
  /// The <see cref="UdtMethodMap"/> gathers all of the <see cref="UdtQueryMethod"/>s and 
  /// <see cref="UdtSaveMethodGroup"/>s probed from the bin directory when a <see cref="BaseEntityManager"/> 
  /// instance is constructed and builds a pairs of dictionaries that can be queried quickly.
  /// </summary>
  internal static class UdtMethodMap {

    /// <summary>
    /// Equality of a MethodSignature key covers the name, the return element type and the ordered
    /// parameter types. Lookups also store their results here, and a null value records a signature
    /// that had no match.
    /// </summary>
    private static Dictionary<MethodSignature, UdtQueryMethod> __udtQueryMethodMap;
    private static Dictionary<Type, UdtSaveMethodGroup> __udtSaveMethodMap;
    private static Dictionary<string, UdtMethod> __udtRsmMethodMap = new Dictionary<string,UdtMethod>();
    private static object __lock = new object();

    public static UdtQueryMethod GetUdtQueryMethod(string name, Type returnType, IEnumerable<EntityQueryParameter> parameters) {
      var ms = new MethodSignature(name, returnType,
        parameters.Select( p=> p.Type)
      );
      UdtQueryMethod udtm = null;
      lock (UdtQueryMethodMap) {
        if (!UdtQueryMethodMap.TryGetValue(ms, out udtm)) {
          // look for a method w/ the right parameters and a return elem type that is "IsCompatibleWith" with the desired type
          udtm = UdtQueryMethodMap.Where(kvp => kvp.Key.IsCompatibleWith(ms)).Select(kvp => kvp.Value).FirstOrDefault();
          // The result is stored even when it is null, so a later request with the same signature
          // returns at once without scanning again.
          UdtQueryMethodMap.Add(ms, udtm);
        }
      }
      return udtm;
    }

    public static UdtSaveMethodGroup GetUdtSaveMethodGroup(Type type) {
      UdtSaveMethodGroup udtsmg = null;
      // Returns null for a type with no save methods; this table is not changed after it is built.
      UdtSaveMethodMap.TryGetValue(type, out udtsmg);
      return udtsmg;
    }
    
    public static RsmMethod GetRsmMethod(string typeName, string methodName) {
      var key = RsmMethod.BuildKey(typeName, methodName);
      UdtMethod rsmMethod = null;
      lock (UdtRsmMethodMap) {
        UdtRsmMethodMap.TryGetValue(key, out rsmMethod);
        if (rsmMethod == null) {
          // Create throws when the method is missing or lacks AllowRpcAttribute, and then nothing
          // is cached, so the next call tries again.
          rsmMethod = RsmMethod.Create(typeName, methodName);
          UdtRsmMethodMap.Add(key, rsmMethod);
        }
      }
      return rsmMethod as RsmMethod;
    }

    // top level accessors
    private static Dictionary<MethodSignature, UdtQueryMethod> UdtQueryMethodMap {
      get {
        BuildUdtMethodMaps();
        return __udtQueryMethodMap;
      }
    }
    private static Dictionary<Type, UdtSaveMethodGroup> UdtSaveMethodMap {
      get {
        BuildUdtMethodMaps();
        return __udtSaveMethodMap;
      }
    }
    private static Dictionary<string, UdtMethod> UdtRsmMethodMap {
      get {
        return __udtRsmMethodMap;
      }
    }

    private static void BuildUdtMethodMaps() {
      lock (__lock) {
        // __udtQueryMethodMap also serves as the built flag; it is assigned last, so once it is
        // non-null the save table is set too.
        if (__udtQueryMethodMap!=null) return;
        var allMethods = GetClientAccessMethods(FensaFenConfig.Instance.GetAllProbeAssemblies());

        var udtQueryMethods = from m in allMethods
          where UdtQueryMethod.IsQueryMethod(m)
          select new UdtQueryMethod(m);

        // ToDictionary throws if two query methods have equal signatures, for example GetOrders()
        // and FindOrders() with the same element type, which both reduce to the name Orders.
        var udtQueryMethodMap = udtQueryMethods.ToDictionary(udtm => udtm.MethodSignature);

        udtQueryMethods.ForEach(m => TraceFns.WriteLine(
          String.Format("Probed for service provider query methods and found {0}", m.Method.Name)
        ));

        var insertMethods = from m in allMethods
          where UdtInsertMethod.IsInsertMethod(m)
          select new UdtInsertMethod(m);
        insertMethods.ForEach(m => TraceFns.WriteLine(
          String.Format("Probed for service provider insert methods and found {0}", m.Method.Name)
        ));

        var updateMethods = from m in allMethods
          where UdtUpdateMethod.IsUpdateMethod(m)
          select new UdtUpdateMethod(m);
        updateMethods.ForEach(m => TraceFns.WriteLine(
          String.Format("Probed for service provider update methods and found {0}", m.Method.Name)
        ));

        var deleteMethods = from m in allMethods
          where UdtDeleteMethod.IsDeleteMethod(m)
          select new UdtDeleteMethod(m);
        deleteMethods.ForEach(m => TraceFns.WriteLine(
          String.Format("Probed for service provider delete methods and found {0}", m.Method.Name)
        ));

        var allUdtSaveMethods = insertMethods.Cast<UdtSaveMethod>()
           .Concat(updateMethods).Concat(deleteMethods);

        // Grouping by GetSaveType puts, for example, AddOrder(Order), UpdateOrder(Order, Order)
        // and DeleteOrder(Order) into one group keyed by Order.
        var udtSaveMethodGroups = from usm in allUdtSaveMethods
          group usm by usm.GetSaveType() into grp
          select new UdtSaveMethodGroup(grp);

        __udtSaveMethodMap = udtSaveMethodGroups.ToDictionary(smg => smg.SaveType);
        __udtQueryMethodMap = udtQueryMethodMap;
      }
    }
    private static List<MethodInfo> GetClientAccessMethods(IEnumerable<Assembly> probeAssemblyNames) {
      // GetMethods returns every public method, inherited ones included; the Is*Method tests
      // decide which of them become query or save methods.
      var q = from t in ReflectionFns.GetTypes(probeAssemblyNames)
        where IsClientAccessType(t)
        from m in t.GetMethods()
        select m;
      return q.ToList();

    }
    private static bool IsClientAccessType(Type t) {
      if (t.GetCustomAttributes(typeof(EnableClientAccessAttribute), true).Any()) return true;
      return false;
    }
  }
}
