/*
 * Defines a marker attribute with no members, usable only on methods.
 */
using System;

namespace FensaFen.Persistence
{
  [AttributeUsage(AttributeTargets.Method)]
  public sealed class AllowRpcAttribute : Attribute {
  }
}
