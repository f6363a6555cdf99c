using System;

namespace FensaFen.EntityModel {

  /// <summary>
  ///  Defines how EntityReferences will be treated when materializing an entity query result.
  /// </summary>
  /// <remarks>
  /// Each <see cref="EntityRelationRole" /> supports the notion of an <see cref="EntityReferenceStrategy" />,
  /// and defines which <see cref="EntityReferenceLoadStrategy" /> and which 
  /// <see cref="MergeStrategy" /> will be used
  /// the referred to role is accessed within queries of its parent entity.  In addition, each
  /// <see cref="EntityManager" /> can also be configured to use a default load strategy on a 
  /// per type basis. This information can also be over-ridden at the 
  /// <see cref="EntityQuery" /> level. Please see <see cref="EntityManager.UseEntityRefStrategy(string, EntityReferenceStrategy)" />
  /// for an explanation of how a given EntityQuery's EntityRefStrategy is chosen.
  /// </remarks>
  public class EntityReferenceStrategy {

    /// <summary>
    /// Constructor
    /// </summary>
    public EntityReferenceStrategy(EntityReferenceLoadStrategy loadStrategy, MergeStrategy mergeStrategy) {
      // No validation; any pairing of load and merge strategy is accepted.
      this.LoadStrategy = loadStrategy;
      this.MergeStrategy = mergeStrategy;
    }

    /// <summary>
    /// Returns the <see cref="EntityReferenceLoadStrategy"/> associated with this EntityReferenceStrategy.
    /// </summary>
    public EntityReferenceLoadStrategy LoadStrategy { get; private set; }

    /// <summary>
    /// Returns the <see cref="MergeStrategy"/> associated with this EntityReferenceStrategy.
    /// </summary>
    public MergeStrategy MergeStrategy { get; private set; }

    /// <summary>
    /// An EntityReferenceStrategy that defines the Default load and merge behavior.
    /// By default, the Default Load Strategy is EntityReferenceLoadStrategy.Lazy and the 
    /// default MergeStrategy is <see cref="FensaFen.EntityModel.MergeStrategy.PreserveChanges"/>.
    /// </summary>  
    public static EntityReferenceStrategy Default = new EntityReferenceStrategy(EntityReferenceLoadStrategy.Lazy, MergeStrategy.PreserveChanges);

    /// <summary>
    /// An EntityReferenceStrategy that defines no load.  
    /// The LoadStrategy is EntityReferenceLoadStrategy.DoNotLoad and the 
    /// MergeStrategy is <see cref="FensaFen.EntityModel.MergeStrategy.NotApplicable"/>.
    /// </summary>
    public static EntityReferenceStrategy NoLoad = new EntityReferenceStrategy(EntityReferenceLoadStrategy.DoNotLoad, MergeStrategy.NotApplicable);

  }
}
