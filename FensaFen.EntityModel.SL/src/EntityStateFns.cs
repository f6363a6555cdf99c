using System;
using FensaFen.Core;

namespace FensaFen.EntityModel
{
  /// <summary>
  /// Extension methods that operate on the <see cref="EntityState"/> enum.
  /// </summary>
  public static class EntityStateFns {

    /// <summary>
    /// IsUnchanged returns true if the EntityState is &quot;Unchanged&quot;.
    /// </summary>
    public static Boolean IsUnchanged(this EntityState es) {
      // EntityState is tested as bit flags. Each method returns true when es shares any bit with
      // the named member, so one value can satisfy several of these tests at once.
      return (es & EntityState.Unchanged) > 0;
    }

    /// <summary>
    /// IsAdded returns true if the EntityState is &quot;Added&quot;.
    /// </summary>
    public static Boolean IsAdded(this EntityState es) {
      return (es & EntityState.Added) > 0;
    }

    /// <summary>
    /// IsModified returns true if the EntityState is &quot;Modified&quot;.
    /// </summary>
    public static Boolean IsModified(this EntityState es) {
      return (es & EntityState.Modified) > 0;
    }

    /// <summary>
    /// IsDetached returns true if the EntityState is &quot;Detached&quot;.
    /// </summary>
    public static Boolean IsDetached(this EntityState es) {
      return (es & EntityState.Detached) > 0;
    }

    /// <summary>
    /// IsDeleted returns true if the EntityState is &quot;Deleted&quot;.
    /// </summary>
    public static Boolean IsDeleted(this EntityState es) {
      return (es & EntityState.Deleted) > 0;
    }

    /// <summary>
    /// IsAddedOrModified returns true if the EntityState is &quot;Added&quot; or &quot;Modified&quot;.
    /// </summary>
    public static Boolean IsAddedOrModified(this EntityState es) {
      // The combined mask matches when any of its bits is present in es. It does not require all
      // of them.
      return (es & (EntityState.Added | EntityState.Modified)) > 0;
    }

    /// <summary>
    /// IsAddedOrModifiedOrDeleted returns true if the EntityState is "Added" or "Modified" or "Deleted".
    /// </summary>
    public static Boolean IsAddedOrModifiedOrDeleted(this EntityState es) {
      return (es & (EntityState.Added | EntityState.Modified | EntityState.Deleted)) > 0;
    }

    /// <summary>
    /// IsDeletedOrDetached returns true if the EntityState is "Deleted" or "Detached".
    /// </summary>
    public static Boolean IsDeletedOrDetached(this EntityState es) {
      return (es & (EntityState.Deleted | EntityState.Detached)) > 0;
    }

    /// <summary>
    /// IsDeletedOrModified returns true if the EntityState is "Deleted" or "Modified".
    /// </summary>
    public static Boolean IsDeletedOrModified(this EntityState es) {
      return (es & (EntityState.Deleted | EntityState.Modified)) > 0;
    }

  }

}
