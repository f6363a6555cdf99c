/*
 * Compares two entity model metadata sets and collects a CompareResults for each entity type or
 * relation that differs. Compare indexes the first set by entity type and by relation name into
 * the two map fields, then walks the second set: each entity metadata and relation is looked up in
 * those maps, and a miss yields a "Not found" result. Relation names are also checked as whole
 * lists in both directions. The single-argument constructor builds the first set from every entity
 * type and relation in EntityMetadataStore.Instance, so the supplied metadata is checked against
 * the store. Only results that carry errors are kept.
 */
#region

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using FensaFen.Core;

#endregion

namespace FensaFen.EntityModel
{
  internal class EntityModelMetadataComparer
  {
    /// <summary>
    /// Set once, from the constructor, and holds only failed results, so an empty list means no
    /// check found a difference.
    /// </summary>
    public List<CompareResults> ComparisonResults { get; private set; }

    public EntityModelMetadataComparer(EntityModelMetadata emm1, EntityModelMetadata emm2)
    {
      Compare(emm1, emm2);
    }

    public EntityModelMetadataComparer(EntityModelMetadata modelMetadata)
    {
      var entityMetadatas = EntityMetadataStore.Instance.GetEntityTypes().Select(t=>EntityMetadataStore.Instance.GetEntityMetadata(t, true));
      var entityRelations = EntityMetadataStore.Instance.GetEntityRelations();
      var emm = new EntityModelMetadata(entityMetadatas, entityRelations);
      Compare(emm, modelMetadata);
    }

    private void Compare(EntityModelMetadata emm1, EntityModelMetadata emm2)
    {
      // ToDictionary throws if the first set holds two metadata entries for one type or two
      // relations with one name. Both maps must be filled before the per-item compare methods run,
      // because those methods read them.
      _entityMetadataMap = emm1.EntityMetadataCollection.ToDictionary(em => em.EntityType);
      _entityRelationMap = emm1.EntityRelationCollection.ToDictionary(er => er.RelationName);
      // Only items of the second set are looked up, so entity types present only in the first set
      // produce no per-entity result.
      var entityMetadataFailures = emm2.EntityMetadataCollection.Select(entityMetadata => CompareEntityMetadata(entityMetadata)).ToList();

      var metadataNames2 = emm2.EntityRelationCollection.Select(er => er.RelationName).ToList();
      var metadataNames1 = _entityRelationMap.Values.Select(er => er.RelationName).ToList();

      var entityRelationGap = new CompareResults("EntityRelations");
      // The second set's names go in as the first list, so names found only in the first set are
      // reported as missing "from new metadata" and names found only in the second set as missing
      // "from original metadata".
      CompareNames("EntityRelations", metadataNames2, metadataNames1, entityRelationGap);

      var entityRelationFailures = emm2.EntityRelationCollection.Select(entityRelation => CompareEntityRelation(entityRelation)).ToList();
      // The relation-name result joins the per-item results so it goes through the same IsOk
      // filter.
      var allFailures = entityMetadataFailures.Concat(new[] { entityRelationGap }).Concat(entityRelationFailures);
      ComparisonResults = allFailures.Where(cr => !cr.IsOk).ToList();
    }

    /// <summary>
    /// Error list for one named entity, relation or name check; IsOk stays true while the list is
    /// empty.
    /// </summary>
    [DebuggerDisplay("Name = {Name}, Errors = {ErrorMessage}")]
    public class CompareResults
    {
      public CompareResults(string name)
      {
        Name = name;
      }

      public string Name;

      public void AddError(string msg)
      {
        Errors.Add(msg);
      }

      public List<string> Errors = new List<string>();

      public string ErrorMessage
      {
        get { return Errors.ToAggregateString(", "); }
      }

      public bool IsOk
      {
        get { return !Errors.Any(); }
      }
    }

    private CompareResults CompareEntityMetadata(EntityMetadata entityMetadata)
    {
      CompareResults results;
      EntityMetadata oldEntityMetadata = null;
      if (!_entityMetadataMap.TryGetValue(entityMetadata.EntityType, out oldEntityMetadata))
      {
        results = new CompareResults("EntityMetadata: " + entityMetadata.EntityType.Name);
        results.AddError("Not found");
      }
      else
      {
        results = CompareEntityMetadata(entityMetadata, oldEntityMetadata);
      }
      return results;
    }

    /// <summary>
    /// Any error so far, including the hash mismatch, makes the method return before the pairwise
    /// property checks. Those checks therefore run only when the hashes agree and the property
    /// names match as sets.
    /// </summary>
    private CompareResults CompareEntityMetadata(EntityMetadata meta1, EntityMetadata meta2)
    {
      var results = new CompareResults("EntityMetadata: " + meta1.EntityType.Name);
      if (meta1.GetHashCode() != meta2.GetHashCode())
      {
        results.AddError("Metadata hashes do not match");
        CompareExpr<EntityMetadata>("DefaultEntitySetName", meta1, meta2, results, m => m.DefaultEntitySetName);
        CompareExpr<EntityMetadata>("DataSourceKeyName", meta1, meta2, results, m => m.DataSourceKeyName);
        CompareExpr<EntityMetadata>("DefaultEntityContainerName", meta1, meta2, results, m => m.DefaultEntityContainerName);

        // A different aggregate hash is only reported; it does not say which property differs.
        var ns1 = meta1.EntityProperties.GetAggregateHashCode();
        var ns2 = meta2.EntityProperties.GetAggregateHashCode();
        if (ns1 != ns2)
        {
          results.AddError("Property hashes do not match");
        }
      }

      var propNames1 = meta1.DataProperties.Select(dp => dp.Name).ToList();
      var propNames2 = meta2.DataProperties.Select(dp => dp.Name).ToList();
      CompareNames("DataProperties", propNames1, propNames2, results);

      if (!results.IsOk) return results;
      (meta1.DataProperties.Zip(meta2.DataProperties, (p1, p2) =>
      {
        // Zip pairs properties by position, so the same names in a different order compare
        // different properties and report mismatches. The lambda's return value is discarded, and
        // ToList only forces the lazy Zip to run.
        if (!object.Equals(p1, p2))
        {
          results.AddError("DataProperty: " + p1.Name + " does not match");
        }
        return true;
      })).ToList();

      var navPropNames1 = meta1.NavigationProperties.Select(dp => dp.Name).ToList();
      var navPropNames2 = meta2.NavigationProperties.Select(dp => dp.Name).ToList();
      CompareNames("NavigationProperties", navPropNames1, navPropNames2, results);
      // The navigation check is reached only if every data property matched, and it pairs
      // properties by position in the same way.
      if (!results.IsOk) return results;
      (meta1.NavigationProperties.Zip(meta2.NavigationProperties, (p1, p2) =>
      {
        if (!object.Equals(p1, p2))
        {
          results.AddError("NavProperty: " + p1.Name + " does not match");
        }
        return true;
      })).ToList();

      return results;
    }

    /// <summary>
    /// Applies one selector to both objects; object.Equals treats two nulls as equal, and a null
    /// value prints as empty text in the message.
    /// </summary>
    private void CompareExpr<T>(string name, T t1, T t2, CompareResults results, Func<T, object> func)
    {
      var val1 = func(t1);
      var val2 = func(t2);
      // Either value may be null.
      if (!object.Equals(val1, val2))
      {
        results.AddError(name + "  val1=" + val1 + "  val2=" + val2);
      }
    }

    private Dictionary<Type, EntityMetadata> _entityMetadataMap;
    private Dictionary<string, EntityRelation> _entityRelationMap;

    private CompareResults CompareEntityRelation(EntityRelation entityRelation)
    {
      CompareResults results;
      EntityRelation oldRelation = null;
      if (!_entityRelationMap.TryGetValue(entityRelation.RelationName, out oldRelation))
      {
        results = new CompareResults("EntityRelation: " + entityRelation.RelationName);
        results.AddError("Not found");
      }
      else
      {
        results = CompareEntityRelation(entityRelation, oldRelation);
      }
      return results;
    }

    private CompareResults CompareEntityRelation(EntityRelation entityRelation, EntityRelation oldRelation)
    {
      var results = new CompareResults("EntityRelation: " + entityRelation.RelationName);
      // Relies on EntityRelation's own Equals, so the message cannot say which part differs.
      if (!entityRelation.Equals(oldRelation))
      {
        results.AddError("Does not match");
      }
      return results;
    }

    /// <summary>
    /// Example: meta1Names [A, B] and meta2Names [B, C] give the union {A, B, C}; C is reported as
    /// missing from new metadata and A as missing from original metadata. Duplicate names collapse
    /// in the union. The same results object is returned.
    /// </summary>
    private CompareResults CompareNames(string nameDescription, List<string> meta1Names, List<string> meta2Names, CompareResults results)
    {
      var all = meta1Names.Union(meta2Names);
      var missing = all.Except(meta1Names).ToAggregateString(", ");
      if (!string.IsNullOrEmpty(missing))
      {
        results.AddError("Missing " + nameDescription + " from new metadata: " + missing);
      }

      var missing2 = all.Except(meta2Names).ToAggregateString(", ");
      if (!string.IsNullOrEmpty(missing2))
      {
        results.AddError("Missing " + nameDescription + " from original metadata: " + missing2);
      }
      return results;
    }
  }
}
