/*
 * Extension methods that test an EntityState value bitwise, so a value that combines several
 * states can pass several tests at once.
 */
namespace FensaFen.EntityModel {
  using FensaFen.EntityModel;
  using System;
  using System.Data;
  using System.Security.Cryptography;

  public static class EntityStateFns {
    public static Boolean IsUnchanged(this EntityState es) {
      // Each test ANDs the value with the named flag or flags and is true when any of those bits
      // is set; for example, a value holding both the Added and Deleted bits passes IsAdded,
      // IsDeleted and IsAddedOrModified.
      return (es & EntityState.Unchanged) > 0;
    }
    public static Boolean IsAdded(this EntityState es) {
      return (es & EntityState.Added) > 0;
    }
    public static Boolean IsModified(this EntityState es) {
      return (es & EntityState.Modified) > 0;
    }
    public static Boolean IsDetached(this EntityState es) {
      return (es & EntityState.Detached) > 0;
    }
    public static Boolean IsDeleted(this EntityState es) {
      return (es & EntityState.Deleted) > 0;
    }
    public static Boolean IsAddedOrModified(this EntityState es) {
      // The combined tests are true when either bit is present, not only when both are.
      return (es & (EntityState.Added | EntityState.Modified)) > 0;
    }
    public static Boolean IsAddedOrModifiedOrDeleted(this EntityState es) {
      return (es & (EntityState.Added | EntityState.Modified | EntityState.Deleted)) > 0;
    }
    public static Boolean IsDeletedOrDetached(this EntityState es) {
      return (es & (EntityState.Deleted | EntityState.Detached)) > 0;
    }
    public static Boolean IsDeletedOrModified(this EntityState es) {
      return (es & (EntityState.Deleted | EntityState.Modified)) > 0;
    }
  }



}
