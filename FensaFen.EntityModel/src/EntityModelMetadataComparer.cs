/*
 * Compares two EntityModelMetadata instances and keeps only the per-entity and per-relation
 * findings that contain errors. The first model is indexed by entity type and by relation name.
 * Each entity and relation of the second model is looked up in that index and compared, and the
 * relation names of both sides are checked for names present on only one side. The whole
 * comparison runs inside the constructor, so ComparisonResults is filled as soon as construction
 * returns. The single-argument constructor uses the current EntityMetadataStore contents as the
 * first model.
 */
namespace FensaFen.EntityModel {
  using System;
  using System.Collections.Generic;
  using System.Diagnostics;
  using System.Linq;
  using System.Reflection;
  using Core;

  // This internal class compares EntityMetadata from two different sources to determine specifically where and how they differ.
  //  We do this to help identify spots in our model metadata that are not maintaining backward compatibility.
  internal class EntityModelMetadataComparer {

    /// <summary>
    /// These indexes of the first model are filled by ToDictionary, which throws if two entities
    /// share a type or two relations share a name.
    /// </summary>
    private Dictionary<Type, EntityMetadata> _entityMetadataMap;
    private Dictionary<String, EntityRelation> _entityRelationMap;

    public EntityModelMetadataComparer(EntityModelMetadata emm1, EntityModelMetadata emm2) {
      Compare(emm1, emm2);
    }

    public EntityModelMetadataComparer(EntityModelMetadata modelMetadata) {
      // Every type registered in the store is paired with its metadata, and the result becomes the
      // base model that the given model is measured against.
      var ets = EntityMetadataStore.Instance.GetEntityTypes().Select(t=> EntityMetadataStore.Instance.GetEntityMetadata(t));
      var ers = EntityMetadataStore.Instance.GetEntityRelations();
      var emm = new EntityModelMetadata(ets, ers);
      Compare(emm, modelMetadata);

    }

    private void Compare(EntityModelMetadata emm1, EntityModelMetadata emm2) {
      _entityMetadataMap = emm1.EntityMetadataCollection.ToDictionary(em => em.EntityType);
      _entityRelationMap = emm1.EntityRelationCollection.ToDictionary(er => er.RelationName);

      // Only second-model entities are looked up, so an entity present only in the first model
      // produces no entity result at all.
      var entityMetadataResults = emm2.EntityMetadataCollection.Select(entityMetadata => CompareEntityMetadata(entityMetadata)).ToList();
      var meta2EntityRelationNames = emm2.EntityRelationCollection.Select(er => er.RelationName).ToList();
      var meta1EntityRelationNames = _entityRelationMap.Values.Select(er => er.RelationName).ToList();
      var entityRelationNamesResults = new CompareResults("EntityRelations");
      // The second model's names go in the first slot, so "missing from new metadata" lists names
      // found only in the first model and "missing from original metadata" lists names found only
      // in the second.
      CompareNames("EntityRelations", meta2EntityRelationNames, meta1EntityRelationNames, entityRelationNamesResults);

      var entityRelationResults = emm2.EntityRelationCollection.Select(entityRelation => CompareEntityRelation(entityRelation)).ToList();
      // Filtering on IsOk drops matching entries, so an empty list means no differences were
      // found.
      ComparisonResults = entityMetadataResults
        .Concat(new[] { entityRelationNamesResults })
        .Concat(entityRelationResults)
        .Where(cr => !cr.IsOk)
        .ToList();
    }

    public List<CompareResults> ComparisonResults { get; private set; }

    /// <summary>
    /// A second-model entity absent from the first model yields a result with the single error "Not
    /// found".
    /// </summary>
    private CompareResults CompareEntityMetadata(EntityMetadata entityMetadata) {
      CompareResults results;
      EntityMetadata oldMetadata = null;
      if (!_entityMetadataMap.TryGetValue(entityMetadata.EntityType, out oldMetadata)) {

        results = new CompareResults("EntityMetadata: " + entityMetadata.EntityType.Name);
        results.AddError("Not found");
      } else {
        results = CompareEntityMetadata(entityMetadata, oldMetadata);
      }
      
      return results;
    }

    /// <summary>
    /// Here meta1 comes from the second model and meta2 is its counterpart from the first.
    /// </summary>
    private CompareResults CompareEntityMetadata(EntityMetadata meta1, EntityMetadata meta2) {
      var name = "EntityMetadata: " + meta1.EntityType.Name;
      var results = new CompareResults(name);

      // The hash test gates only the three scalar checks and the aggregate property-hash check;
      // the name comparisons below run regardless.
      if (meta1.GetHashCode() != meta2.GetHashCode()) {
        results.AddError("Metadata hashes do not match");

        CompareExpr<EntityMetadata>("DefaultEntitySetName", meta1, meta2, results, m => m.DefaultEntitySetName);
        CompareExpr<EntityMetadata>("DataSourceKeyName", meta1, meta2, results, m => m.DataSourceKeyName);
        CompareExpr<EntityMetadata>("DefaultEntityContainerName", meta1, meta2, results, m => m.DefaultEntityContainerName);

        var hc1 = meta1.EntityProperties.GetAggregateHashCode();
        var hc2 = meta2.EntityProperties.GetAggregateHashCode();
        if (hc1 != hc2) {
          results.AddError("Property hashes do not match");
          
        }
  
      }
      var sp1 = meta1.DataProperties.Select(dp=>dp.Name).ToList();
      var sp2 = meta2.DataProperties.Select(dp=>dp.Name).ToList();
      CompareNames("DataProperties", sp1, sp2, results);
      // Any error recorded so far, including a hash mismatch, returns here, so per-property
      // equality is checked only when no earlier error was recorded.
      if (!results.IsOk) {
        return results;
      }
      // Zip pairs properties by position, so the same names in a different order are reported as
      // mismatches; ToList forces the lazy Zip so the lambda actually runs.
      meta1.DataProperties.Zip(meta2.DataProperties, (p1, p2) => {
        if (!Object.Equals(p1, p2)) {
          results.AddError("DataProperty: " + p1.Name + " does not match");
        }
        return true;
      }).ToList();
      var np1 = meta1.NavigationProperties.Select(dp => dp.Name).ToList();
      var np2 = meta2.NavigationProperties.Select(dp => dp.Name).ToList();
      CompareNames("NavigationProperties", np1, np2, results);
      if (!results.IsOk) {
        return results;
      }
      meta1.NavigationProperties.Zip(meta2.NavigationProperties, (p1, p2) => {
        if (!Object.Equals(p1, p2)) {
          results.AddError("NavProperty: " + p1.Name + " does not match");
        }
        return true;
      }).ToList();
      return results;
    }

    /// <summary>
    /// Either value func returns may be null.
    /// </summary>
    private void CompareExpr<T>(string name, T t1, T t2, CompareResults results, Func<T, Object> func) {
      var val1 = func(t1);
      var val2 = func(t2);
      if (!Object.Equals(val1, val2)) {
        results.AddError(name + "  val1=" + val1 + "  val2=" + val2);
      }

    }

    private CompareResults CompareEntityRelation(EntityRelation entityRelation) {
      CompareResults results;
      EntityRelation oldRelation = null;
      if (!_entityRelationMap.TryGetValue(entityRelation.RelationName, out oldRelation)) {

        results = new CompareResults("EntityRelation: " + entityRelation.RelationName);
        results.AddError("Not found");
      } else {
        results = CompareEntityRelation(entityRelation, oldRelation);
      }

      return results;
    }

    private CompareResults CompareEntityRelation(EntityRelation entityRelation, EntityRelation oldRelation) {
      var results = new CompareResults("EntityRelation: " + entityRelation.RelationName);

      // Relations are compared whole through Equals, so the error does not say which part differs.
      if (!entityRelation.Equals(oldRelation)) {
        results.AddError("Does not match");
      }
      return results;
      
    }

    /// <summary>
    /// Example: meta1Names {A, B} and meta2Names {B, C} give allNames {A, B, C}, so C is reported
    /// under the first message and A under the second; the same results object is returned.
    /// </summary>
    private CompareResults CompareNames(string nameDescription, List<String> meta1Names, List<String> meta2Names, CompareResults results) {

      var allNames = meta1Names.Union(meta2Names);
      var missingNames1 = allNames.Except(meta1Names).ToAggregateString(", "); // more in meta2
      if (!String.IsNullOrEmpty(missingNames1)) {
        results.AddError("Missing " + nameDescription + " from new metadata: "+missingNames1);

      }
      var missingNames2 = allNames.Except(meta2Names).ToAggregateString(", "); // more in meta1
      if (!String.IsNullOrEmpty(missingNames2)) {
        results.AddError("Missing " + nameDescription + " from original metadata: " + missingNames2);

      }
      return results;
    }

    /// <summary>
    /// Collects error messages under a name, and IsOk stays true while no error has been added.
    /// </summary>
    [DebuggerDisplay("Name = {Name}, Errors = {ErrorMessage}")]
    public class CompareResults {

      public CompareResults(string name) {
        Name = name;
      }

      public void AddError(String msg) {
        Errors.Add(msg);
      }
      public string Name;
      public List<String> Errors = new List<string>();
      public string ErrorMessage {
        get {
          return Errors.ToAggregateString(", ");
        }
      }

      public bool IsOk {
        get {
          return !Errors.Any();
        }
      }

    }

  }

}
