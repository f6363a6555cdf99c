using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.Serialization;

using FensaFen.Core;

namespace FensaFen.EntityModel {
  
  /// <summary>
  /// An ordered list of EntityRelationLinks that determine a navigation path from one type to another.
  /// </summary>
  [DataContract]
  public class EntitySpan {

    /// <summary>
    /// Construct a span using a set of EntityRelations and a starting type. 
    /// </summary>
    /// <param name="fromType">EntityType from which navigation will start.</param>
    /// <param name="entityRelations">One or more entity relations connected to each other.</param>
    /// <remarks>An EntityRelation whose Role1 and Role2 types are the same cannot be used here;
    /// use EntityRelationLinks to express such a span instead.</remarks>
    public EntitySpan(Type fromType, params EntityRelation[] entityRelations) {
      // Each relation is oriented to continue from the type that the previous relation ended on.
      _entityRelationLinks = new List<EntityRelationLink>();
      var currentType = fromType;

      foreach (var relation in entityRelations) {
        EntityRelationLink link;
        // When both roles have the same type, the direction of travel can't be told from the type,
        // so this is rejected.
        if (relation.Role1.EntityType == relation.Role2.EntityType) {
          throw new ArgumentException("Ambiguous EntityRelation linkage -  Use EntityRelationLinks to express this span instead of EntityRelations");
        } else {
          if (currentType == relation.Role1.EntityType) {
            link = relation.ToRole2Link;
            currentType = relation.Role2.EntityType;
          } else if (currentType == relation.Role2.EntityType) {
            link = relation.ToRole1Link;
            currentType = relation.Role1.EntityType;
          } else {
            // Thrown when neither end of the relation matches the current type, which includes a
            // first relation that doesn't touch fromType.
            throw new ArgumentException("EntityRelations do not connect");
          }
        }
        _entityRelationLinks.Add(link);
      }
    }

    /// <summary>
    /// Constructor with a params array of 1 or more connected EntityRelationLinks.
    /// </summary>
    /// <param name="entityRelationLinks"></param>
    public EntitySpan(params EntityRelationLink[] entityRelationLinks) {
      _entityRelationLinks = new List<EntityRelationLink>();

      foreach (var link in entityRelationLinks) {
        // The first link is always accepted; each later link must start at the type where the
        // previous one ended.
        if (_entityRelationLinks.Count > 0 && ToType != null) {
          if (ToType != link.FromRole.EntityType) {
            throw new ArgumentException("EntityRelationLinks do not connect");
          }
        }
        _entityRelationLinks.Add(link);
      }
    }

    /// <summary>
    /// The aggregated sequence of EntityRelationLinks that make up this span.
    /// </summary>
    public ReadOnlyCollection<EntityRelationLink> EntityRelationLinks {
      get { return _entityRelationLinks.AsReadOnly(); }
    }
    
    /// <summary>
    /// The type from which this span is based.
    /// </summary>
    public Type FromType {
      // Throws if the span holds no links, which the params constructors allow.
      get { return _entityRelationLinks[0].FromRole.EntityType; }
    }

    /// <summary>
    /// The ending type of this span.
    /// </summary>
    public Type ToType {
      get { return _entityRelationLinks[_entityRelationLinks.Count - 1].ToRole.EntityType; }
    }

    /// <summary>
    /// Determines whether the specified EntitySpan is equal to the current Span.
    /// </summary>
    /// <param name="obj"></param>
    /// <returns></returns>
    /// <remarks>Two EntitySpans are considered equal if their component EntityRelationLinks are both
    /// equal (using <see cref="EntityRelationLink.Equals" />) and in the same order.</remarks>
    public override bool Equals(object obj) {
      if (this == obj) return true;
      var entitySpan = obj as EntitySpan;
      if (entitySpan == null) return false;
      return _entityRelationLinks.SequenceEqual(entitySpan._entityRelationLinks); 
    }

    /// <summary>
    /// Returns an HashCode value for this span. This value is order dependent.
    /// </summary>
    /// <returns></returns>
    public override int GetHashCode() {
      // Must agree with Equals, so it hashes the links in order: the same links in a different
      // order give an unequal span.
      return EnumerableFns.GetAggregateHashCode(_entityRelationLinks);
    }

    [DataMember]
    private List<EntityRelationLink> _entityRelationLinks;
  }
}
