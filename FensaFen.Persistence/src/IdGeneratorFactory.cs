using System;
using System.Collections.Generic;
using FensaFen.Util;

namespace FensaFen.Persistence {
  /// <summary>Locates the id generator to use for a data source.</summary>
  public static class IdGeneratorFactory {

    /// <summary>
    /// Return the approriate <see cref="IIdGenerator"/>.
    /// </summary>
    /// <param name="pDataSourceKey">The <see cref="FensaFen.Util.IDataSourceKey"/></param>
    /// <returns>An <see cref="IIdGenerator"/> implementation.</returns>
    /// <remarks>Returns a <see cref="NullIdGenerator"/> if no applicable <see cref="IIdGenerator"/> is found.</remarks>
    public static IIdGenerator GetIdGenerator(IDataSourceKey pDataSourceKey) {
      // gather the set of assemblies to look through
      List<string> assemblyNames = new List<string>(pDataSourceKey.ProbeAssemblyNames);
      // Probe order: the data source's assemblies, then the configured assemblies, then the Rdb
      // assembly.
      assemblyNames.AddRange(FensaFenConfig.Instance.ProbeAssemblyNames);
      assemblyNames.Add(InternalFns.GetFensaFenAssemblyName("FensaFen.Persistence.Rdb"));

      // Find all implementors of this interface.
      Type[] implementorTypes = ReflectionFns.GetTypesImplementing(typeof(IIdGenerator), assemblyNames, Cardinality.ZeroOrMany, false);

      // Cycle through them until we find the one ours ( a concrete type from an assembly that is in the current probe list.
      IIdGenerator idGen = null;
      IIdentityIdGenerator identityIdGenerator = null;

      foreach (Type implementorType in implementorTypes) {
        try {
          // Each candidate needs a parameterless constructor. Any type that fails to construct or
          // to answer IsApplicable is skipped by the catch.
          IIdGenerator hIdGen = (IIdGenerator)Activator.CreateInstance(implementorType);
          if (hIdGen.IsApplicable(pDataSourceKey)) {
            // When several generators apply, the last one found of each kind wins.
            IIdentityIdGenerator hIdentityIdGen = hIdGen as IIdentityIdGenerator;
            // Identity generators are kept apart so they can be layered over a plain generator.
            if (hIdentityIdGen != null) {
              identityIdGenerator = hIdentityIdGen;
              continue;
            }

            idGen = hIdGen;
          }
        } catch {
          // Ignore (e.g. assembly not found) and keep going
        }
      }

      // Create layered generators
      if (identityIdGenerator != null) {
        if (idGen != null) {
          // The identity generator hands off to the plain generator through NextIdGenerator.
          identityIdGenerator.NextIdGenerator = idGen;
        }
        return identityIdGenerator;

      } else if (idGen != null) {
        return idGen;
      }

      // Returned when nothing applies. Any request it gets for an id throws.
      return new NullIdGenerator();
    }
  }
}
