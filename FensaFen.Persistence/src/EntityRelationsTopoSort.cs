namespace FensaFen.Persistence {

  using System;
  using System.Collections.Generic;
  using System.Text;
using FensaFen.Util;

  /// <summary>
  /// Static class to handle generation of a topologicaly sorted ordering of Entity RelationTypes.
  /// </summary>
  public static class EntityRelationsTopoSort {

    /// <summary>
    /// Gets the topologicaly sorted ordering of Entity RelationTypes.
    /// </summary>
    /// <param name="pRelations">The EntityRelation objects to build the sort from.</param>
    /// <param name="pIsAcyclic">A byRef parameter.  It is initialized to <see langword="false"/> if a cycle was 
    /// detected in the topological sorting, and is initialized to true if no cycle was found.</param>
    /// <returns></returns>
    /// <remarks>If isAcyclic is false, the return is randomized, the caller should consider the error and take appropriate action</remarks>
    public static IList<Type> Sort(ICollection<EntityRelation> pRelations, out bool pIsAcyclic) {
      //           P -> C

      return (List<Type>) TopoSort.Sort(CreateEntityRelationEdges(pRelations), out pIsAcyclic);
    }

    /// <summary>
    /// Gets the topologicaly sorted ordering of Entity RelationTypes.
    /// </summary>
    /// <param name="pRelations">The EntityRelation objects to build the sort from.</param>
    /// <returns></returns>
    public static IList<Type> Sort(ICollection<EntityRelation> pRelations) {
      bool isAcyclic;
      // The cycle flag is discarded, so callers of this overload cannot tell a valid ordering from
      // one produced by a cyclic graph.
      return Sort(pRelations, out isAcyclic);
    }

    ///<summary>
    /// Creates a string that represents a collection of EntityRelation objects.
    /// </summary>
    /// <param name="pRelationList">The collection of EntityRelation objects.</param>
    /// <returns></returns>
    /// <remarks>This method is useful for tracking issues with topolocial sorting.</remarks>
    public static string RelationsCollectionToString(ICollection<EntityRelation> pRelationList) {
      if (pRelationList == null) return string.Empty;

      StringBuilder sb = new StringBuilder();
      // The count is used to skip the separator after the last item; for example, three names give
      // "a, b, c".
      int count = pRelationList.Count;

      foreach (EntityRelation relation in pRelationList) {
        sb.Append(relation.RelationName);
        if (--count > 0) sb.Append(", ");
      }
      return sb.ToString();
    }

    /// <summary>
    /// Creates a string that represents a collection of types.
    /// </summary>
    /// <param name="pTypeList">The collection of types.</param>
    /// <returns></returns>
    /// <remarks>This method is useful for tracking issues with topolocial sorting.</remarks>
    public static string TypeCollectionToString(ICollection<Type> pTypeList) {
      if (pTypeList == null) return string.Empty;

      StringBuilder sb = new StringBuilder();
      int count = pTypeList.Count;

      foreach (Type t in pTypeList) {
        sb.Append(t.Name);
        if (--count > 0) sb.Append(", ");
      }
      return sb.ToString();
    }

    static List<IEdge<Type>> CreateEntityRelationEdges(ICollection<EntityRelation> pRelations) {
      List<IEdge<Type>> retEntityRelationEdges = new List<IEdge<Type>>();
      // Null or empty input yields no edges. What ordering TopoSort returns for no edges depends
      // on TopoSort.
      if (pRelations == null || pRelations.Count == 0) { return retEntityRelationEdges; }

      foreach (EntityRelation entRelation in pRelations) {
        retEntityRelationEdges.Add(new EntityRelationEdge(entRelation));
      }
      return retEntityRelationEdges;
    }

    #region EntityRelationEdge internal class

    class EntityRelationEdge : IEdge<Type> {

      public EntityRelationEdge(EntityRelation pEntityRelation) {
        // Each edge points from parent to child, so parents come before children in the sorted
        // order. A relation whose parent and child are the same type forms a self-loop.
        mParent = pEntityRelation.ParentType;
        mChild = pEntityRelation.ChildType;
      }

      public Type Parent {
        get { return mParent; }
      }

      public Type Child {
        get { return mChild; }
      }

      /// <summary>
      /// The outer class's CreateEntityRelationEdges does the same job with a null check. This
      /// version throws when pRelations is null.
      /// </summary>
      public static List<IEdge<Type>> CreateEntityRelationEdges(ICollection<EntityRelation> pRelations) {
        List<IEdge<Type>> retEntityRelationEdges = new List<IEdge<Type>>();

        foreach (EntityRelation entRelation in pRelations) {
          retEntityRelationEdges.Add(new EntityRelationEdge(entRelation));
        }
        return retEntityRelationEdges;
      }

      public override string ToString() {
        return this.Parent.Name + "." + this.Child.Name;
      }

      private Type mChild;
      private Type mParent;
    }
    #endregion
  }
}
