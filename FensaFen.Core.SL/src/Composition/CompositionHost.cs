/*
 * Hosts the process-wide composition setup: a lazily created singleton owns a main container over
 * the probed parts catalog and a second container over the defaults catalog, and resolves one or
 * many exports from them. Each lookup first asks the CompositionContext (the default one when none
 * is passed), then gets an import definition from a memoized builder, queries one or both
 * containers, and filters the matches with the context's type filter. Default exports are listed
 * after regular ones, so a regular part wins when both exist. Recomposition of the parts catalog
 * is relayed to the static Recomposed event, and Refresh merges catalogs the live aggregate lacks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.ComponentModel.Composition.Primitives;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Xml.Linq;

namespace FensaFen.Core.Composition
{
  public class CompositionHost
  {
    /// <summary>
    /// Double-checked locking: the outer test skips the lock once the host exists, and the inner
    /// test stops a thread that waited on the lock from building a second host. The static
    /// constructor has already set __lockObject before this getter can run.
    /// </summary>
    public static CompositionHost Instance
    {
      get
      {
        if (__instance == null)
          lock (__lockObject)
          {
            if (__instance == null) __instance = new CompositionHost();
          }
        return __instance;
      }
    }
    /// <summary>
    /// Handlers live in the static field eh and are changed without a lock. Each pass reads the
    /// current delegate and builds the combined one. CompareExchange stores it only if eh still
    /// holds what was read; otherwise the loop retries with the newer value, so a concurrent add or
    /// remove is not lost.
    /// </summary>
    public static event EventHandler Recomposed
    {
      add
      {
        var oldHandler = eh;
        EventHandler newHandler;
        do
        {
          newHandler = oldHandler;
          EventHandler handler2 = (EventHandler) Delegate.Combine(newHandler, value);
          oldHandler = System.Threading.Interlocked.CompareExchange(ref eh, handler2, newHandler);
        } while (oldHandler != newHandler);
      }
      // Same compare-and-swap retry as add, using Delegate.Remove; removing a handler that is not
      // subscribed leaves the delegate unchanged.
      remove
      {
        var oldHandler = eh;
        EventHandler newHandler;
        do
        {
          newHandler = oldHandler;
          EventHandler handler2 = (EventHandler) Delegate.Remove(newHandler, value);
          oldHandler = System.Threading.Interlocked.CompareExchange(ref eh, handler2, newHandler);
        }
        while (oldHandler != newHandler);
      }
    }

    /// <summary>
    /// Private, so the host is only built through Instance. Both containers are created with
    /// isThreadSafe set to true, and the parts catalog's Recomposed is hooked so catalog changes
    /// reach the static event.
    /// </summary>
    CompositionHost()
    {
      var defaultsCatalog = new DefaultsCatalog();
      var partsCatalog = new PartsCatalog();
      partsCatalog.Recomposed += PartsCatalog_Recomposed;
      _mainContainer = new CompositionContainer(partsCatalog, true);
      _mainContainer.ComposeParts();
      _defaultContainer = new CompositionContainer(defaultsCatalog, true);
      _defaultContainer.ComposeParts();
      // ProbeAssemblies reads _mainContainer, so this check must come after that field is
      // assigned.
      if (ProbeAssemblies.Count == 0)
      {
        TraceFns.WriteLine("Warning:  No probe assemblies found - your application may not work correctly.");
      }
      else
      {
        TraceFns.WriteLine("Probe Assemblies: " + ProbeAssemblyNames.ToAggregateString(" :: ") +
          "  If this list is unnecessarily large, use CompositionHost.SearchPatterns to modify the search critieria for probed assemblies. If this list does not contain the assembly(ies) holding your a) domain model, b) custom interface implementations, and c) POCO/known types then your application may not work correctly. Ensure that these assemblies are available in the exe/bin folder, and if using CompositionHost.SearchPatterns that the patterns are set appropriately.");
      }
      // The builders take cardinality, policy and context as arguments, so each distinct
      // combination gets its own definition. The export checks inside GetImportDefSingle and
      // GetImportDefMultiple run only when the memoized wrapper invokes them.
      _getImportDefSingleMemoized = MemoFns.Memoize<Type, CheckDefault, System.ComponentModel.Composition.Primitives.ImportCardinality, CreationPolicy, CompositionContext, ImportDefinition>(
        (t, use, card, pol, cont) => GetImportDefSingle(t, use, card, pol, cont));
      _getImportDefMultipleMemoized = MemoFns.Memoize<Type, CheckDefault, CreationPolicy, CompositionContext, ImportDefinition>(
        (t, use, pol, cont) => GetImportDefMultiple(t, use, pol, cont));
    }

    public CompositionContainer Container { get { return _mainContainer; } }

    public CompositionContainer DefaultContainer { get { return _defaultContainer; } }

    /// <summary>
    /// Both views cast the same main catalog; the as-casts yield null rather than throw when the
    /// catalog is not of that type.
    /// </summary>
    public AggregateCatalog Catalog { get { return (_mainContainer.Catalog as AggregateCatalog); } }
    private PartsCatalog PartsCatalog { get { return (_mainContainer.Catalog as PartsCatalog); } }
    public ReadOnlyCollection<Assembly> ProbeAssemblies { get
    {
      // Guards reads made before the constructor has assigned the main container by returning an
      // empty list.
      if (_mainContainer == null) return new List<Assembly>().AsReadOnly();
      return PartsCatalog.ProbeAssemblies;
    } }
    public ReadOnlyCollection<string> ProbeAssemblyNames { get { return ProbeAssemblies.Select(a => a.FullName).ToList().AsReadOnly(); } }
    static CompositionHost()
    {
      __lockObject = new object();
      // The single default pattern targets .dll file names in any letter case.
      SearchPatterns = new List<string>() { @".*\.([dD][lL][lL])" };
    }

    public static List<string> SearchPatterns { get; set; }

    /// <summary>
    /// Reading Instance creates the host on first use, and the catalog is then handed to the parts
    /// catalog.
    /// </summary>
    public static void Add(System.ComponentModel.Composition.Primitives.ComposablePartCatalog catalog)
    {
      Instance.PartsCatalog.AddCatalog(catalog);
    }

    // Add Xap to probe list
    public static void Add(Uri uri)
    {
      var xap = new DynamicXap(uri);
      Instance.PartsCatalog.AddXap(xap);
    }

    public static void Add(DynamicXap xap)
    {
      Instance.PartsCatalog.AddXap(xap);
    }

    /// <summary>
    /// When no host exists yet, reading Instance builds one with a fresh parts catalog, so there is
    /// nothing to merge.
    /// </summary>
    public static void Refresh()
    {
      if (__instance == null)
      {
        var _ = Instance;
      }
      else
      {
        Instance.RefreshCore();
      }
    }

    /// <summary>
    /// A new PartsCatalog is built only for comparison. Except with CatalogEqualityComparer keeps
    /// the catalogs that have no equal in the live aggregate, for example an assembly whose full
    /// name matches no existing AssemblyCatalog. Those catalogs are merged into the live aggregate,
    /// and ComposeParts then recomposes the main container.
    /// </summary>
    private void RefreshCore()
    {
      var pc = new PartsCatalog();
      var aggCatalog = Catalog;
      // only add catalogs that don't already exist.
      var newCatalogs = pc.Catalogs.Except(aggCatalog.Catalogs, new CatalogEqualityComparer());
      foreach (var catalog in newCatalogs)
      {
        if (aggCatalog.Catalogs.Contains(catalog))
        {
          aggCatalog.Catalogs.Remove(catalog);
        }
        else
        {
          aggCatalog.Catalogs.Add(catalog);
        }
      }
      _mainContainer.ComposeParts();
    }

    /// <summary>
    /// Looks up by explicit contract name in the default container only; GetExportedValue throws
    /// unless exactly one export matches.
    /// </summary>
    internal T GetDefaultExportedFunc<T>(string contractName)
    {
      return DefaultContainer.GetExportedValue<T>(contractName);
    }

    /// <summary>
    /// The public single-instance methods differ only in what they pass. Default variants search
    /// only the defaults container. New variants require CreationPolicy.NonShared, so shared parts
    /// do not match. acceptDefault false searches only the main container.
    /// </summary>
    public T GetExportedInstance<T>(bool acceptDefault = true, ImportCardinality cardinality = ImportCardinality.ZeroOrOne, CreationPolicy policy = CreationPolicy.Any, CompositionContext context = null)
    {
      return GetExportedInstanceCore<T>(ToCheckDefault(acceptDefault), cardinality, policy, context);
    }

    public object GetExportedInstance(Type exportedType, bool acceptDefault = true, ImportCardinality cardinality = ImportCardinality.ZeroOrOne, CreationPolicy policy = CreationPolicy.Any, CompositionContext context = null)
    {
      return GetExportedInstanceCore(exportedType, ToCheckDefault(acceptDefault), cardinality, policy, context);
    }

    public T GetNewExportedInstance<T>(bool acceptDefault = true, CompositionContext context = null)
    {
      return GetExportedInstanceCore<T>(ToCheckDefault(acceptDefault), ImportCardinality.ZeroOrOne, CreationPolicy.NonShared, context);
    }

    public T GetDefaultInstance<T>(CompositionContext context = null)
    {
      return GetExportedInstanceCore<T>(CheckDefault.useDefaultOnly, ImportCardinality.ZeroOrOne, CreationPolicy.Any, context);
    }

    public object GetDefaultInstance(Type exportedType, CompositionContext context = null)
    {
      return GetExportedInstanceCore(exportedType, CheckDefault.useDefaultOnly, ImportCardinality.ZeroOrOne, CreationPolicy.Any, context);
    }

    public T GetNewDefaultInstance<T>(CompositionContext context = null)
    {
      return GetExportedInstanceCore<T>(CheckDefault.useDefaultOnly, ImportCardinality.ZeroOrOne, CreationPolicy.NonShared, context);
    }

    public object GetNewDefaultInstance(Type exportedType, CompositionContext context = null)
    {
      return GetExportedInstanceCore(exportedType, CheckDefault.useDefaultOnly, ImportCardinality.ZeroOrOne, CreationPolicy.NonShared, context);
    }

    public IEnumerable<T> GetExportedInstances<T>(bool acceptDefault = true, CreationPolicy policy = CreationPolicy.Any, CompositionContext context = null)
    {
      // ToList turns the lazy Cast<T> view into a concrete list, so an element of the wrong type
      // throws here rather than during later enumeration.
      return GetExportedInstancesCore<T>(ToCheckDefault(acceptDefault), policy, context).ToList();
    }

    public IEnumerable GetExportedInstances(Type exportedType, bool acceptDefault = true, CreationPolicy policy = CreationPolicy.Any, CompositionContext context = null)
    {
      return GetExportedInstancesCore(exportedType, ToCheckDefault(acceptDefault), policy, context);
    }

    public IEnumerable<T> GetNewExportedInstances<T>(bool acceptDefault = true, CompositionContext context = null)
    {
      return GetExportedInstancesCore<T>(ToCheckDefault(acceptDefault), CreationPolicy.NonShared, context);
    }

    public IEnumerable GetNewExportedInstances(Type exportedType, bool acceptDefault = true, CompositionContext context = null)
    {
      return GetExportedInstancesCore(exportedType, ToCheckDefault(acceptDefault), CreationPolicy.NonShared, context);
    }

    CheckDefault ToCheckDefault(bool acceptDefault)
    {
      if (!acceptDefault) return CheckDefault.rejectDefault;
      return CheckDefault.acceptDefault;
    }

    T GetExportedInstanceCore<T>(CheckDefault useExport, ImportCardinality cardinality, CreationPolicy policy, CompositionContext context = null)
    {
      // A null result becomes default(T), so a value type T gets its zero value instead of failing
      // the unboxing cast.
      var result = GetExportedInstanceCore(typeof(T), useExport, cardinality, policy, context);
      if (result != null)
      {
        return (T)result;
      }
      else
      {
        return default(T);
      }
    }

    IEnumerable<T> GetExportedInstancesCore<T>(CheckDefault useExport, CreationPolicy policy, CompositionContext context = null)
    {
      var result = (IEnumerable)GetExportedInstancesCore(typeof(T), useExport, policy, context);
      // Cast<T> is lazy, so an element that is not a T throws only when enumerated.
      return result.Cast<T>();
    }

    object GetExportedInstanceCore(Type type, CheckDefault useExport, ImportCardinality cardinality, CreationPolicy policy, CompositionContext context = null)
    {
      // A non-null value from the context bypasses the containers entirely. Otherwise the
      // definition drives a fresh container query, and building it may already have thrown in
      // CheckSingleExport. The first wrapper wins, and since main exports come first, a regular
      // part beats a default. Export.Value creates or fetches the part instance.
      context = context ?? CompositionContext.Default;

      var value = context.GetExportedInstance(type);
      if (value != null) return value;

      var importDef = _getImportDefSingleMemoized(type, useExport, cardinality, policy, context);
      var exportWrappers = GetExportWrappers(type, useExport, context, importDef);

      var exportWrapper = exportWrappers.FirstOrDefault();
      if (exportWrapper != null)
      {
        return exportWrapper.Export.Value;
      }
      else
      {
        return null;
      }
    }

    IEnumerable GetExportedInstancesCore(Type type, CheckDefault useExport, CreationPolicy policy, CompositionContext context = null)
    {
      // Same flow as the single lookup but without a cardinality check. When nothing matches the
      // result is an empty list, not null, and every Export.Value is read immediately.
      context = context ?? CompositionContext.Default;

      var value = context.GetExportedInstances(type);
      if (value != null) return value;

      var importDef = _getImportDefMultipleMemoized(type, useExport, policy, context);
      var exportWrappers = GetExportWrappers(type, useExport, context, importDef);

      return exportWrappers.Select(ew => ew.Export.Value).ToList();

    }

    /// <summary>
    /// The definition always asks for ZeroOrMore, so the container returns every match instead of
    /// throwing its own mismatch error, and the requested cardinality is enforced by
    /// CheckSingleExport. The query made here only feeds that check, and callers query again with
    /// the returned definition.
    /// </summary>
    private ImportDefinition GetImportDefSingle(Type type, CheckDefault useExport, ImportCardinality cardinality, CreationPolicy policy, CompositionContext context)
    {
      var importDef = new ContractBasedImportDefinition(
        AttributedModelServices.GetContractName(type),
        AttributedModelServices.GetTypeIdentity(type),
        Enumerable.Empty<KeyValuePair<string, Type>>(),
        ImportCardinality.ZeroOrMore,
        false, true, policy);

      var exportWrappers = GetExportWrappers(type, useExport, context, importDef);

      CheckSingleExport(type, useExport, cardinality, context, exportWrappers);
      return importDef;
    }

    /// <summary>
    /// Mirrors the single builder; CheckMultiExport only writes traces and never throws.
    /// </summary>
    private ImportDefinition GetImportDefMultiple(Type type, CheckDefault useExport, CreationPolicy policy, CompositionContext context)
    {
      var importDef = new ContractBasedImportDefinition(
        AttributedModelServices.GetContractName(type),
        AttributedModelServices.GetTypeIdentity(type),
        Enumerable.Empty<KeyValuePair<string, Type>>(),
        ImportCardinality.ZeroOrMore,
        false, true, policy);

      var exportWrappers = GetExportWrappers(type, useExport, context, importDef);

      CheckMultiExport(type, useExport, context, exportWrappers);

      return importDef;
    }

    private List<ExportWrapper> GetExportWrappers(Type type, CheckDefault useExport, CompositionContext context, ImportDefinition importDef)
    {
      IEnumerable<ExportWrapper> exports;
      // In acceptDefault mode the main exports are concatenated before the defaults, so list order
      // encodes preference. IsDefault records which container an export came from. The context's
      // filter is applied to every wrapper before the list is built.
      if (useExport == CheckDefault.useDefaultOnly)
      {
        exports = _defaultContainer.GetExports(importDef).Select(e => new ExportWrapper(e, true));
      }
      else if (useExport == CheckDefault.rejectDefault)
      {
        exports = _mainContainer.GetExports(importDef).Select(e => new ExportWrapper(e, false));
      }
      else
      {
        exports = _mainContainer.GetExports(importDef).Select(e => new ExportWrapper(e, false));
        var defaults = _defaultContainer.GetExports(importDef).Select(e => new ExportWrapper(e, true));
        exports = exports.Concat(defaults);
      }
      var filter = context.GetTypeFilter(type);
      var exportWrappers = exports.Where(ew => filter(ew.Export)).ToList();
      return exportWrappers;
    }

    /// <summary>
    /// Only non-default exports count toward the more-than-one error. With one regular and one
    /// default export nothing throws and the regular one is reported; two regular exports throw
    /// unless cardinality is ZeroOrMore. Building the messages reads Export.Value, which
    /// instantiates each reported part. Finding no export throws only for ExactlyOne and is
    /// otherwise just traced.
    /// </summary>
    private static void CheckSingleExport(Type type, CheckDefault useExport, ImportCardinality cardinality, CompositionContext context, List<ExportWrapper> exportWrappers)
    {
      var exportWrapper = exportWrappers.FirstOrDefault();
      var exportName = useExport == CheckDefault.useDefaultOnly ? "default" : useExport == CheckDefault.rejectDefault ?
        "non-default" : "any";

      // get a list of implementations that weren't defaults used for error messages
      var foundImplementations = exportWrappers.Where(ew => !ew.IsDefault).ToList();
      if (cardinality != ImportCardinality.ZeroOrMore && foundImplementations.Count > 1)
      {
        var implementationNamesAggregated = foundImplementations.Select(ew => ew.Export.Value.GetType().AssemblyQualifiedName).ToAggregateString("\n   ");
        var msgMulti = String.Format("CompositionContext: '{0}' - Probed for {1} '{2}' and found more than one implementation - (Error):\n   {3}", context.Name, exportName, type.Name, implementationNamesAggregated);
        TraceFns.WriteLine(msgMulti);
        throw new FensaFenException(msgMulti);
      }

      if (exportWrapper != null)
      {
        TraceFns.WriteLine(String.Format("CompositionContext: '{0}' - Probed for {1} '{2}' and found '{3}'.", context.Name, exportName, type.Name, exportWrapper.Export.Value.GetType().FullName));
      }
      else
      {
        if (cardinality == ImportCardinality.ExactlyOne)
        {
          var msgOne = String.Format("CompositionContext: '{0}' - Probed for {1} '{2}' but found no matching exports - (Error)", context.Name, exportName, type.Name);
          TraceFns.WriteLine(msgOne);
          throw new FensaFenException(msgOne);
        }
        var msgZero = String.Format("CompositionContext: '{0}' - Probed for {1} '{2}' and found no matching exports.", context.Name, exportName, type.Name);
        TraceFns.WriteLine(msgZero);
      }
    }

    /// <summary>
    /// Writes one trace line per matching export, or a single line when there are none.
    /// </summary>
    private static void CheckMultiExport(Type type, CheckDefault useExport, CompositionContext context, List<ExportWrapper> exportWrappers)
    {
      var exportName = useExport == CheckDefault.useDefaultOnly ? "default" : useExport == CheckDefault.rejectDefault ?
        "non-default" : "any";

      if (exportWrappers.Any())
      {
        foreach (var exportWrapper in exportWrappers)
        {
          var exportValue = exportWrapper.Export.Value;
          TraceFns.WriteLine(String.Format("CompositionContext: '{0}' - Probed for {1} '{2}' and found '{3}'.", context.Name, exportName, type.Name, exportValue.GetType().FullName));
        }
      }
      else
      {
        TraceFns.WriteLine(String.Format("CompositionContext: '{0}' - Probed for {1} '{2}' and found no matching exports.", context.Name, exportName, type.Name));
      }
    }

    private void PartsCatalog_Recomposed(object sender, EventArgs e)
    {
      OnRecomposed();
    }
    /// <summary>
    /// Lock object, created by the static constructor, that serializes first construction of the
    /// singleton.
    /// </summary>
    static object __lockObject;
    static CompositionHost __instance;
    CompositionContainer _mainContainer;
    CompositionContainer _defaultContainer;

    /// <summary>
    /// acceptDefault searches both containers, rejectDefault only the main one, and useDefaultOnly
    /// only the defaults one.
    /// </summary>
    enum CheckDefault { acceptDefault, rejectDefault, useDefaultOnly }

    Func<Type, CheckDefault, ImportCardinality, CreationPolicy, CompositionContext, ImportDefinition>
      _getImportDefSingleMemoized;
    Func<Type, CheckDefault, CreationPolicy, CompositionContext, ImportDefinition>
      _getImportDefMultipleMemoized;

    private static EventHandler eh;

    /// <summary>
    /// Copies eh to a local so a concurrent removal cannot null it between the test and the call;
    /// the sender is always the singleton.
    /// </summary>
    private static void OnRecomposed()
    {
      var handler = eh;
      if (handler != null)
      {
        handler(Instance, EventArgs.Empty);
      }
    }
    
    /// <summary>
    /// Pairs an export with whether it came from the default container; CheckSingleExport uses the
    /// flag to leave defaults out of the duplicate count.
    /// </summary>
    private class ExportWrapper
    {
      public ExportWrapper(Export export, bool isDefault)
      {
        Export = export;
        IsDefault = isDefault;
      }

      public Export Export { get; private set; }
      public bool IsDefault { get; private set; }
    }

    private class CatalogEqualityComparer : IEqualityComparer<ComposablePartCatalog>
    {
      /// <summary>
      /// Two distinct catalogs are equal only when they share a concrete type assignable to
      /// AssemblyCatalog and wrap assemblies with the same full name; catalogs of other types match
      /// only through Object.Equals.
      /// </summary>
      public bool Equals(ComposablePartCatalog x, ComposablePartCatalog y)
      {
        // both null
        if (x == null && y == null) return true;

        // only one is null
        if (x == null) return false;
        if (y == null) return false;

        // both are the same instance
        if (Object.Equals(x, y)) return true;

        var t1 = x.GetType();
        var t2 = y.GetType();
        // different types:
        if (t1 != t2) return false;

        // same types
        if (typeof(AssemblyCatalog).IsAssignableFrom(t1))
        {
          return ((AssemblyCatalog) x).Assembly.FullName == ((AssemblyCatalog) y).Assembly.FullName;
        }
        return false;
      }
      /// <summary>
      /// A constant hash puts every catalog in one bucket, so Except compares each pair through
      /// Equals, at quadratic cost.
      /// </summary>
      public int GetHashCode(ComposablePartCatalog obj)
      {
        // HashCode algorithm for xb doesn't seem to show up in selection crit for Except<> making sure we hit genuine comparisions. 
        return 0;
      }
    }
  }
}
