/*
 * Holds the entity metadata and relations that drive an EntityManager, sorted by entity type name
 * and by relation name. The constructor sorts both inputs, applies the entity-count limit, then
 * stores an encoded license string whose encoding depends on the first entity's assembly. For
 * serialization, the metadata travels as surrogates and the relations, timestamp and encoded key
 * as data members.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using FensaFen.Core;
using FensaFen.EntityModel.Validation;

namespace FensaFen.EntityModel {

  /// <summary>
  /// Contains metadata for a collection of entities. This object drives a <see cref="EntityManager"/> instance.
  /// </summary>
  [DataContract(IsReference = true)]
  public class EntityModelMetadata {

    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="entityMetadataCollection">The entity metadata.</param>
    /// <param name="entityRelationCollection">The entity relations.</param>
    public EntityModelMetadata(
        IEnumerable<EntityMetadata> entityMetadataCollection,
        IEnumerable<EntityRelation> entityRelationCollection)
    {
      EntityMetadataCollection = entityMetadataCollection.OrderBy(e => e.EntityType.Name).ToList();
      // The collections must be set before LicenseKey is assigned, because SourceAssemblyName
      // reads the first sorted entity.
      EntityRelationCollection = entityRelationCollection.OrderBy(r=> r.RelationName).ToList();     
      Authorize();
      CreatedOn = DateTime.Now;
      LicenseKey = "Not available from ctor";
    }

    private void Authorize() {
      // Throws only when the Express right is granted and there are more than 10 entity types; for
      // example, 11 types throws and 10 do not.
      if (AuthHelper.Instance.IsAuthorizedFor(AuthorizationRight.Express) &&
         (EntityMetadataCollection.Count > 10)) {
        var msg = String.Concat(
            "This is an 'Express' version of FensaFen DevForce and is limited \n",
            "to building domain models with no more than ", 10, " entity types."
            );
        throw new FensaFenLicenseException(msg);
      }
    }
   
    /// <summary>
    /// Returns a hashcode for this object.
    /// </summary>
    /// <returns>A hashcode value.</returns>
    public override int GetHashCode() {
      // Combines the aggregate hashes of both collections and the encoded key with XOR.
      return EntityMetadataCollection.GetAggregateHashCode() 
        ^ EntityRelationCollection.GetAggregateHashCode()
        ^ EncodedLicenseKey.GetHashCode();
    }

    #region Private DataMembers and Properties

    internal List<EntityMetadata> EntityMetadataCollection { get; set; }

    private string SourceAssemblyName {
      get {
        if (EntityMetadataCollection.Any()) {
          var assembly = EntityMetadataCollection.First().EntityType.Assembly;
          // Keeps the text before the first comma of the assembly's full name, which is its simple
          // name; an empty collection yields "[Not available]".
          return assembly.FullName.Split(',')[0];
        }
        return "[Not available]";
      }
    }

    internal string LicenseKey {
      get {
        // Returns null when nothing is encoded; otherwise it decrypts with the same assembly name
        // that the setter used.
        return string.IsNullOrEmpty(EncodedLicenseKey)
          ? null
          : CryptoFns.AesDecrypt(EncodedLicenseKey, SourceAssemblyName);
      }
      set {
        // A null or empty value leaves EncodedLicenseKey as it was.
        if(!string.IsNullOrEmpty(value)) {
          EncodedLicenseKey = CryptoFns.AesEncrypt(value, SourceAssemblyName); 
        }
      }
    }

    #endregion

    #region Private Fields -- now being serialized

    [DataMember]
    internal DateTime CreatedOn { get; set; }
    [DataMember]
    internal String DevForceVersion { get; set; }
    [DataMember]
    internal String EncodedLicenseKey { get; set; }
    [DataMember]
    internal List<EntityRelation> EntityRelationCollection { get; set; }

    /// <summary>
    /// EntityMetadataCollection has no DataMember of its own, so it is serialized through these
    /// surrogates, each obtained from SurrogateHelper.Get.
    /// </summary>
    [DataMember]
    internal List<EntityMetadataSurrogate> EntityMetadataSurrogates {
      get {
        return EntityMetadataCollection.Select(em =>
          SurrogateHelper.Get(em, x => new EntityMetadataSurrogate(x))).ToList();
      }
      set {
        // Deserialization rebuilds the metadata from the surrogates and then calls
        // SurrogateHelper.Reset.
        EntityMetadataCollection = 
            value.Select(sur => sur.ToEntityMetadata()).ToList();
        SurrogateHelper.Reset();
      }
    }
    #endregion
  }
}
