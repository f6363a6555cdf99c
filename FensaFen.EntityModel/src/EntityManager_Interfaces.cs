using System;
using System.Security.Principal;
using System.Collections.Generic;
using System.Collections;

using FensaFen.Core;
using FensaFen.Core.Composition;
using System.Linq;

namespace FensaFen.EntityModel {
  /// <summary>
  /// Returns information about what should be done after an entity's state has been updated.
  /// </summary>
  public interface IDataEntityPropertyInterceptorArgs : IEntityPropertyInterceptorArgs, IPropertyInterceptorArgs {
    DataEntityProperty DataEntityProperty { get; }
  }

  /// <summary>
  /// ConcurrencyProvider interface used by EntityManager during Save operations
  /// to set the concurrency token for certain property values.
  /// </summary>
  [InterfaceExport(typeof (IConcurrencyStrategy))]
  public interface IConcurrencyStrategy {
    /// <summary>
    /// Returns whether or not this ConcurrencyProvider can be used to generate
    /// column values for a specific column based on information from this datasource.
    /// </summary>
    /// <param name="dataSourceKey"></param>
    /// <returns></returns>
    Boolean IsApplicable(IDataSourceKey dataSourceKey);

    /// <summary>
    /// Sets the property value by querying the database associated with a given metadataSource.
    /// </summary>
    /// <param name="property"></param>
    /// <param name="entity"></param>
    void SetNewConcurrencyValue(DataEntityProperty property, object entity);
  }

  public interface IEditableObjectInterceptor {
    void BeginEditCore();
    void EndEditCore();
    void CancelEditCore();
  }

  [InterfaceExport(typeof (IEntityLoginManager))]
  public interface IEntityLoginManager {
    /// <summary>
    /// Returns the principal for the signed-in user; a UserBase is one such IPrincipal.
    /// </summary>
    IPrincipal Login(ILoginCredential credential, EntityManager entityManager);

    void Logout(IPrincipal principal, EntityManager entityManager);
  }

  public interface IAuthenticationManager {
    Boolean LinkAuthentication(EntityManager targetEM);
  }

  [InterfaceExport(typeof (IAuthenticationProvider))]
  public interface IAuthenticationProvider {
    IAuthenticationManager GetAuthenticationManager();
  }

  public interface IComplexObject {
    ComplexAspect ComplexAspect { get; }
  }

  public interface IComplexObjectSvcs {
    Object ShallowClone();
    void SetComplexAspect(ComplexAspect aspect);
  }

  public interface IDataSourceKey {
    String Name { get; }
    String Tag { get; }
  }

  [InterfaceExport(typeof (IDataSourceKeyResolver))]
  public interface IDataSourceKeyResolver {
    /// <summary>
    /// onServer tells the resolver whether the key is being resolved on the server side.
    /// </summary>
    IDataSourceKey GetKey(String keyName, String keyExtension, Boolean onServer);
  }

  internal interface IDataSourceResultGroup {
    /// <summary>
    /// Receives the group key and its elements.
    /// </summary>
    void Initialize(Object key, IEnumerable elements);
  }

}
