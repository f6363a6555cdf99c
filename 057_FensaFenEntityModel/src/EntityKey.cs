using System;
namespace FensaFen.EntityModel {
  public class EntityKey {
  }
}
