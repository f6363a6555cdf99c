using System;
using System.Runtime.Serialization;
using FensaFen.Core.Composition;

namespace FensaFen.EntityModel
{
  /// <summary>
  /// Provides control over how a concurrency property is updated on the client.
  /// </summary>
  [DataContract]
  [DefaultExport(typeof(IConcurrencyStrategy))]
  public class DefaultConcurrencyValueSetter : IConcurrencyStrategy
  {
    /// <summary>
    /// Return <c>true</c> if this instance handles <paramref name="dataSourceKey"/>.
    /// </summary>
    /// <param name="dataSourceKey"></param>
    /// <returns></returns>
    public virtual bool IsApplicable(IDataSourceKey dataSourceKey)
    {
      return false;
    }
    /// <summary>
    /// Sets the value of a <see cref="T:FensaFen.EntityModel.DataEntityProperty"/> value located in an entity.
    /// </summary>
    /// <param name="property">The property.</param>
    /// <param name="entity">The entity.</param>
    /// <exception cref="T:System.NotImplementedException"> if not over ridden.</exception>
    public virtual void SetNewConcurrencyValue(DataEntityProperty property, Object entity)
    {
      // Reaching here means no applicable custom setter was found for the property; property and
      // its EntityType must be non-null or formatting the message throws first.
      var msg = String.Format("Concurrency property {0} on {1} requires that a custom IConcurrencyValueSetter be implemented.  Check the ConcurrencyStrategy for this property.  If you have implemented an IConcurrencyValueSetter, check the IsApplicable(IDataSourceKey) method in your implementation to ensure that it is filtering correctly.",
        property.Name, property.EntityType.Name);
      throw new NotImplementedException(msg);
    }
  }
}
