using System;
using System.Security.Principal;
using System.Runtime.Serialization;
using System.Collections.Generic;

using FensaFen.Core;

namespace FensaFen.EntityModel {
  /// <summary>
  /// Represents a user of the application that has been authenticated.
  /// </summary>
  [DataContract]
  [KnownType(typeof(UserIdentity))]
  public class UserBase : IPrincipal, IIdentity {

    internal static UserBase Create(IIdentity identity, IEnumerable<string> roles) {
      return GetCtor(identity, roles);
    }

    private static Func<IIdentity, IEnumerable<string>, UserBase> _userBaseCtor;
    /// <summary>
    /// Resolved once and cached; later changes to probe assemblies have no effect. The
    /// unsynchronized check may run the probe more than once under concurrent first calls.
    /// </summary>
    private static Func<IIdentity, IEnumerable<string>, UserBase> GetCtor {
      get {
        if (_userBaseCtor == null) {
          var userType = GetCustomUserType();
          if (userType == null) {
            _userBaseCtor = (id, rs) => new UserBase(id, rs);
          } else {
            // A custom type must have a constructor taking (IIdentity, IEnumerable<string>); a
            // type that is not a UserBase yields null.
            _userBaseCtor = (id, rs) => Activator.CreateInstance(userType, id, rs) as UserBase;
          }
        }
        return _userBaseCtor;
      }
    }
    
    private static Type GetCustomUserType() {
      var probeAssemblyNames = FensaFenConfig.Instance.GetAllProbeAssemblyNames();
      // Cardinality.One asks for at most one implementing subclass among the probed assemblies.
      var typeInfo = ReflectionFns.GetTypeImplementing(typeof(UserBase), probeAssemblyNames, Cardinality.One, true);

      if (typeInfo != null) {
        // this usage of typeInfo is OK because this is a client side type that should never require remote link
        TraceFns.WriteLine(String.Format("Probed for custom 'UserBase' and found '{0}'", typeInfo.FullName));
      }

      return typeInfo;
    }

    /// <summary>
    /// Create a UserBase.  Normally this constructor would not be called directly but by an <see cref="IEntityLoginManager"/>.
    /// </summary>
    /// <param name="identity">A valid <see cref="IIdentity"/>, such as a <see cref="UserIdentity"/>.</param>
    /// <param name="roles">An optional collection of strings storing the roles for this user.</param>
    public UserBase(IIdentity identity, IEnumerable<String> roles = null) {
      // A null role list is treated as no roles.
      if (identity == null) throw new ArgumentNullException("identity");
      _identity = identity;
      _roles = new List<String>();
      if (roles != null) {
        _roles.AddRange(roles);
      }
    }

    #region IPrincipal Members

    /// <summary>
    /// Get the <see cref="IIdentity"/> for this user.
    /// </summary>
    IIdentity IPrincipal.Identity {
      get { return _identity; }
    }

    /// <summary>
    /// Determines whether the current <see cref="IPrincipal"/> belongs to the specified role.
    /// </summary>
    /// <param name="role">The name of the role for which to check membership.</param>
    /// <returns>
    /// true if the current principal is a member of the specified role; otherwise, false.
    /// </returns>
    public Boolean IsInRole(String role) {
      // Role matching is exact and case sensitive, as List.Contains uses default string equality.
      return _roles.Contains(role);
    }

    /// <summary>
    /// Returns a list of string indicating the roles this user belongs to.
    /// </summary>
    public IList<String> Roles {
      // Read-only wrapper, so callers cannot change roles through this list.
      get { return _roles.AsReadOnly(); }
    }

    #endregion

    #region IIdentity Members

    /// <summary>
    /// Gets the underlying authentication type.
    /// </summary>
    public string AuthenticationType {
      get { return _identity.AuthenticationType; }
    }

    /// <summary>
    /// Returns true is this user has been authenticated.
    /// </summary>
    public Boolean IsAuthenticated {
      get { return _identity.IsAuthenticated; }
    }

    /// <summary>
    /// Name of this user.
    /// </summary>
    public string Name {
      get { return _identity.Name; }
    }
    #endregion

    /// <summary>
    /// Serialized under fixed names so the contract does not depend on the field names.
    /// </summary>
    [DataMember(Name="Identity")]
    internal IIdentity _identity;

    [DataMember(Name="Roles")]
    internal List<String> _roles;
  }

  /// <summary>
  /// An <see cref="IIdentity"/> implementation for use as a parameter to the <see cref="UserBase"/> contructor.
  /// </summary>
  [DataContract]
  public class UserIdentity : IIdentity {

    /// <summary>
    /// Create an instance of a UserIdentity whose AuthenticationType is "" and is not authenticated.
    /// </summary>
    /// <param name="name">User name.</param>
    public UserIdentity(String name) : this(name, "", false) {
    }

    /// <summary>
    /// Create an instance of a UserIdentity.
    /// </summary>
    /// <param name="name">User name.</param>
    /// <param name="type">The authentication type.</param>
    /// <param name="isAuthenticated">True if the use has been authenticated.</param>
    public UserIdentity(String name, String type, Boolean isAuthenticated) {
      // Null is rejected, but an empty authentication type is allowed and is what the one-argument
      // constructor uses.
      if (name == null) throw new ArgumentNullException("name");
      if (type == null) throw new ArgumentNullException("type");
      _name = name;
      _type = type;
      _isAuthenticated = isAuthenticated;
    }

    #region IIdentity Members

    /// <summary>
    /// Returns the Authentication type passed as a constructor arg.
    /// </summary>
    public String AuthenticationType {
      get { return _type; }
    }

    /// <summary>
    /// Returns true if the IsAuthenticated constructor arg was true.
    /// </summary>
    public Boolean IsAuthenticated {
      get { return _isAuthenticated; }
    }

    /// <summary>
    /// Returns the Name constructor arg.
    /// </summary>
    public String Name {
      get { return _name; }
    }

    [DataMember(Name="Name")]
    internal String _name;

    [DataMember(Name="Type")]
    internal String _type;

    [DataMember(Name="IsAuthenticated")]
    internal Boolean _isAuthenticated;

    #endregion

  }


}
