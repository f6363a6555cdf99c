/*
 * Provides per-member metadata that adds VerifierSetterOptions, read from the member's
 * VerifierSetterOptionsAttribute. The static constructor registers a factory on MemberMetadataMap,
 * so the map builds this subtype for each member it describes.
 */
using System.Reflection;
using FensaFen.Core;
using FensaFen.Validation;

namespace FensaFen.EntityModel {
  public class EntityMemberMetadata : MemberMetadata {
    /// <summary>
    /// Built with a null member, so Initialize returns at once and leaves VerifierSetterOptions
    /// unset.
    /// </summary>
    public static EntityMemberMetadata NullInstance = new EntityMemberMetadata(null);

    static EntityMemberMetadata() {
      MemberMetadataMap.Instance.MemberMetadataCtor = m => new EntityMemberMetadata(m);
    }

    internal EntityMemberMetadata(MemberInfo info) : base(info) {
      Initialize();
    }

    private void Initialize() {
      if (this.Member == null) return;
      // Both is the default when the member carries no VerifierSetterOptionsAttribute.
      VerifierSetterOptions = VerifierSetterOptions.Both;
      var atr = this.Member.GetAttribute<VerifierSetterOptionsAttribute>();
      if (atr != null) {
        VerifierSetterOptions = atr.Options;
      }
    }

    public VerifierSetterOptions VerifierSetterOptions { get; set; }
  }

}
