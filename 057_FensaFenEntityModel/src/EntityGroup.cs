using System;
namespace FensaFen.EntityModel {
  public abstract class EntityGroup {
  }
  public class EntityGroup<T> : EntityGroup where T : class {
  }
}
