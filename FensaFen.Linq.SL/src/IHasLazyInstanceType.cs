/*
 * Lets a selector be given its instance type after it is constructed.
 */
using System;

#pragma warning disable 1591

namespace FensaFen.Linq {
  internal interface IHasLazyInstanceType {
    Type InstanceType { get; }
    void SetInstanceType(Type instanceType);
  }
}
