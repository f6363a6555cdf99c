/*
 * Principal that also acts as its own identity: identity members forward to a wrapped IIdentity,
 * and role checks use a list of role names. UserIdentity is a minimal identity. Both serialize
 * their private fields under fixed member names, and the KnownType attribute allows a UserIdentity
 * to travel in the Identity member.
 */
using System;
using System.Collections.Generic;
using System.Security.Principal;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

using System.Runtime.Serialization;

using Binding = System.ServiceModel.Channels.Binding;

namespace FensaFen.EntityModel {
  [DataContract]
  [KnownType(typeof(UserIdentity))]
  public class UserBase : IPrincipal, IIdentity {
    
    /// <summary>
    /// Roles are copied into a new list, so later changes to the caller's sequence are not seen;
    /// null roles give an empty list.
    /// </summary>
    public UserBase(IIdentity identity, IEnumerable<String> roles = null) {

      if (identity == null) throw new ArgumentNullException("identity");

      _identity = identity;
      _roles = new List<String>();
      if (roles != null) {
        _roles.AddRange(roles);
      }
    }

    IIdentity IPrincipal.Identity {
      get { return _identity; }
    }
    
    /// <summary>
    /// Exact, case-sensitive match on role names.
    /// </summary>
    public Boolean IsInRole(string role) {
      return _roles.Contains(role);
    }

    public IList<String> Roles {
      get {
        // AsReadOnly wraps the live list, so callers cannot modify it but do see any change made
        // through _roles.
        return _roles.AsReadOnly();
      }
    }

    public String AuthenticationType {
      get { return _identity.AuthenticationType; }
    }

    public Boolean IsAuthenticated {
      get { return _identity.IsAuthenticated; }
    }

    public String Name {
      get { return _identity.Name; }
    }

    /// <summary>
    /// Data contract deserialization does not run the constructor, so the null checks do not apply
    /// to deserialized instances.
    /// </summary>
    [DataMember(Name="Identity")]
    internal IIdentity _identity;

    [DataMember(Name="Roles")]
    internal List<String> _roles;
  }

  [DataContract]
  public class UserIdentity : IIdentity {

    /// <summary>
    /// Defaults to an empty authentication type and an unauthenticated identity.
    /// </summary>
    public UserIdentity(String name) : this(name, String.Empty, false) {
    }

    public UserIdentity(String name, String type, Boolean isAuthenticated) {
      if (name == null) throw new ArgumentNullException("name");
      if (type == null) throw new ArgumentNullException("type");
      _name = name;
      _type = type;
      _isAuthenticated = isAuthenticated;
    }

    public String AuthenticationType {
      get { return _type; }
    }

    public Boolean IsAuthenticated {
      get { return _isAuthenticated; }
    }

    public String Name {
      get { return _name; }
    }

    [DataMember(Name="Name")]
    internal String _name;
    [DataMember(Name="Type")]
    internal String _type;
    [DataMember(Name="IsAuthenticated")]
    internal Boolean _isAuthenticated;
  }
}
