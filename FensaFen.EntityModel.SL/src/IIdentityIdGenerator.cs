/*
 * Id generator that also holds a replaceable link to another IIdGenerator.
 */
using FensaFen.Core;
using FensaFen.Core.Composition;

namespace FensaFen.EntityModel {
  public interface IIdentityIdGenerator : IIdGenerator {
    IIdGenerator NextIdGenerator { get; set; }
  }
}
