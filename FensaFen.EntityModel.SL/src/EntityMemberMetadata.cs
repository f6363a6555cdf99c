using System.Reflection;
using FensaFen.Core;
using FensaFen.Validation;

namespace FensaFen.EntityModel
{
  public class EntityMemberMetadata : MemberMetadata
  {
    /// <summary>
    /// Instance that is not associated with any member.
    /// </summary>
    public static EntityMemberMetadata NullInstance;

    /// <summary>
    /// Registers the factory, so the shared member map builds this subclass. NullInstance is
    /// created first and has no member.
    /// </summary>
    static EntityMemberMetadata() {
      NullInstance = new EntityMemberMetadata(null);
      MemberMetadataMap.Instance.MemberMetadataCtor = (m) => new EntityMemberMetadata(m);
    }
    /// <summary>
    /// One and only ctor of this class called. Sets the member and pulls out additional metadata pertinent to this class.
    /// </summary>
    /// <param name="info"></param>
    internal EntityMemberMetadata(MemberInfo info)
      : base(info) {
      Initialize();
    }

    private void Initialize() {
      // With no member, VerifierSetterOptions keeps its type's default value instead of
      // VerifierSetterOptions.Default.
      if (Member == null) return;

      VerifierSetterOptions = VerifierSetterOptions.Default;
      // An attribute on the member overrides the default options.
      VerifierSetterOptionsAttribute verifierSetterOptionsAttribute = Member.GetAttribute<VerifierSetterOptionsAttribute>();
      if (verifierSetterOptionsAttribute != null)
        VerifierSetterOptions = verifierSetterOptionsAttribute.Options;
    }

    /// <summary>
    /// Returns the ValidationOptions for the property associated with this object.
    /// </summary>
    public VerifierSetterOptions VerifierSetterOptions {
      get;
      set;
    }
  }
}
