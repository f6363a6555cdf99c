/*
 * Holds a domain model's entity metadata and relation lists along with an encrypted license key.
 * Construction copies both lists, enforces the Express entity-type limit, then reads a masked key
 * and encrypts it with the simple name of the first entity type's assembly. That name comes from
 * EntityMetadataCollection, so the key can be encoded or decoded only while that list is in place.
 * For serialization the metadata travels as surrogates and is converted back on deserialization.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using FensaFen.Core;

namespace FensaFen.EntityModel {
  /// <summary>
  /// Extracts meta-data from an assembly representing the application's domain model.
  /// </summary>
  [DataContract(IsReference = true)]
  public class EntityModelMetadata {

    /// <summary>
    /// Instantiate an EntityModelMetadata instance from a list of <see cref="EntityMetadata"/>s and a list of 
    /// <see cref="EntityRelation"/>s. This is useful when constructing a model for unit testing.
    /// </summary>
    /// <param name="entityMetadataCollection"></param>
    /// <param name="entityRelationCollection"></param>
    public EntityModelMetadata(IEnumerable<EntityMetadata> entityMetadataCollection, IEnumerable<EntityRelation> entityRelationCollection) {
      EntityMetadataCollection = entityMetadataCollection.ToList();
      EntityRelationCollection = entityRelationCollection.ToList();
      // Runs after the lists are copied, since it counts EntityMetadataCollection.
      Authorize();
      string licenseKey = AuthHelper.Instance.GetMaskedProductKeyFromRegistry();
      // The setter encrypts with SourceAssemblyName, so the collections must already be set; a
      // null or empty key leaves EncodedLicenseKey unset.
      LicenseKey = licenseKey;
    }

    private void Authorize() {
      if (AuthHelper.Instance.IsAuthorizedFor(AuthorizationRight.Express)) {
        // Express edition allows at most 10 entity types; 11 or more throws
        // FensaFenLicenseException.
        if (EntityMetadataCollection.Count > 10) {
          string msg = "This is an 'Express' version of FensaFen DevForce and is limited " + 
                       "\nto building domain models with no more than "+
                       10 +
                       " entity types.";
          throw new FensaFenLicenseException(msg);
        }
      }
    }

    /// <summary>
    /// Overrides Object.GetHashCode
    /// </summary>
    /// <returns></returns>
    public override int GetHashCode() {
      // Combines the aggregate hashes of both lists with the encoded key's hash by XOR.
      return EntityMetadataCollection.GetAggregateHashCode() ^ EntityRelationCollection.GetAggregateHashCode() ^
        EncodedLicenseKey.GetHashCode();
    }

    internal List<EntityMetadata> EntityMetadataCollection { get; set; }

    private string SourceAssemblyName {
      get {
        if (EntityMetadataCollection.Any()) {
          // Takes the text before the first comma of the assembly's full name, which is its simple
          // name.
          return EntityMetadataCollection.First().EntityType.Assembly.FullName.Split(',')[0];
        } else {
          return "[Not available]";
        }
      }
    }

    internal string LicenseKey {
      get {
        if (!string.IsNullOrEmpty(this.EncodedLicenseKey)) {
          // Decrypts with the same assembly name used to encrypt, so it depends on the metadata
          // list giving the same first entity assembly as when the key was set.
          return CryptoFns.AesDecrypt(EncodedLicenseKey, SourceAssemblyName);
        }
        else {
          return null;
        }
      }
      set {
        if (!string.IsNullOrEmpty(value)) {
          EncodedLicenseKey = CryptoFns.AesEncrypt(value, SourceAssemblyName);
        }
      }
    }

    [DataMember]
    internal string EncodedLicenseKey { get; set; }

    #region Construction Helpers

    [DataMember]
    internal List<EntityRelation> EntityRelationCollection { get; set; }

    [DataMember]
    internal List<EntityMetadataSurrogate> EntityMetadataSurrogates {
      get {
        return (from em in EntityMetadataCollection
                select SurrogateHelper.Get(em, x => new EntityMetadataSurrogate(x))).ToList();
      }
      set {
        // Rebuilds the metadata list from surrogates during deserialization, then resets the
        // helper the getter uses.
        EntityMetadataCollection = (from sur in value select sur.ToEntityMetadata()).ToList();
        SurrogateHelper.Reset();
      }
    }

    #endregion
  }

}
