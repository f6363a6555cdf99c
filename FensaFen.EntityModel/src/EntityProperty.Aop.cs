using System;
using FensaFen.Core;

namespace FensaFen.EntityModel {

  /// <summary>
  /// The members the FensaFen.Aop aspects use on the entity properties of a class they are woven
  /// into.
  /// </summary>
  public abstract partial class EntityProperty {

    /// <summary>
    /// Reads the property's own storage of the instance the arguments hold, bypassing the woven
    /// property getter. Set by the aspect when it first intercepts the property; null until then.
    /// </summary>
    public Func<IPropertyInterceptorArgs, Object> GetValueRawFunc { get; set; }

    /// <summary>
    /// Writes the property's own storage of the instance the arguments hold, bypassing the woven
    /// property setter. Set together with <see cref="GetValueRawFunc"/>.
    /// </summary>
    public Action<IPropertyInterceptorArgs, Object> SetValueRawFunc { get; set; }

    /// <summary>
    /// The location bindings of the classes this property is intercepted on; kept and read only by
    /// the entity aspect.
    /// </summary>
    public Object AopBindings { get; set; }

    /// <summary>
    /// Whether the property is still being set up; the aspects then use plain field access.
    /// </summary>
    public Boolean Initializing { get; internal set; }
  }
}
