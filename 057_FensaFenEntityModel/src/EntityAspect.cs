using System;
using System.Collections.Generic;
namespace FensaFen.EntityModel {
  public class EntityAspect {
    public EntityAspect(Object entity) { }
    protected virtual bool AreEqual(EntityAspect sourceWrapper, IEnumerable<DataEntityProperty> properties) { return false; }
    protected virtual void ReplaceAllCore(EntityAspect sourceWrapper, bool copy) {}
    protected virtual void ReplaceOriginalCore(EntityAspect sourceWrapper, bool copy) {}
    protected virtual void ReplaceCurrentOnLoadCore(EntityAspect sourceWrapper) {}
    protected internal virtual void ClearBackupVersion(EntityVersion version) {}
    protected virtual void RestoreBackupVersion(EntityVersion version) {}
    public virtual EntityAspect CloneCore() { return null; }
    protected internal virtual void SetValueWithChangeTracking(DataEntityProperty property, Object newValue) {}
    public virtual void SetValueRaw(DataEntityProperty property, Object newValue) {}
    public virtual Object GetValueRaw(DataEntityProperty property, EntityVersion version) { return null; }
    public virtual object GetValue(EntityProperty property) { return null; }
    public virtual object GetValue(DataEntityProperty property, EntityVersion version) { return null; }
    public virtual void SetValue(EntityProperty property, object value) { }
    internal class EntityReferenceManager {}
  }
}
