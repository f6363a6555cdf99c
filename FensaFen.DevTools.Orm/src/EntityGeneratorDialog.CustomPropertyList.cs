/*
 * A bindable list of MetaProperty rows, nested in the entity generator dialog, that keeps grid
 * edits in step with the model. New rows get default values, inserted properties that have no
 * parent are attached to the dialog's current MetaEntity, and removed rows are taken out of the
 * entity that owns them. Adds read the current entity from the parent dialog each time they run,
 * so changing the dialog's selection redirects later additions.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.OleDb;
using System.Windows.Forms;

using FensaFen.Util;
using FensaFen.UI;
using FensaFen.UI.WinForms;

using EnvDTE;
using EnvDTE80;
using DTE = EnvDTE80.DTE2;

using FensaFen.DevTools.DTE;

namespace FensaFen.DevTools.Orm {
  public partial class EntityGeneratorDialog : Form {

    private enum Win32 {
      WM_KEYDOWN = 0x0100,
      WM_ACTIVATE = 0x0006,
      WM_PAINT = 0x000F,
      WM_NCPAINT = 0x0085
    }

    private static string ExpressWarningCaption = "DevForce Express - Limit Exceeded";

    /// <summary>
    /// The entity limit of 15 is written into the message text as a literal.
    /// </summary>
    private static string ExpressWarningMsg =
      "DevForce Express is restricted to " +
      15 + " entity types or fewer." +
      Environment.NewLine + Environment.NewLine;

    internal class CustomPropertyList : BindableList<MetaProperty> {

      private EntityGeneratorDialog mParentDialog;

      /// <summary>
      /// The list holds the dialog only to read its CurrentEntity on each add or insert.
      /// </summary>
      public CustomPropertyList(EntityGeneratorDialog pParentDialog) {
        mParentDialog = pParentDialog;
      }

      private MetaEntity CurrentEntity {
        get {
          return mParentDialog.CurrentEntity;
        }
      }

      /// <summary>
      /// With no current entity this returns before calling base, so no new row object is supplied.
      /// A new property starts excluded when the entity has subclass entities, and otherwise
      /// included. Its defaults are a string property named "Property" with a maximum length of 30.
      /// </summary>
      protected override void OnAddingNew(AddingNewEventArgs pArgs) {
        MetaEntity lMetaEntity = CurrentEntity;
        if (lMetaEntity == null) return;

        MetaProperty lMetaProperty = new MetaProperty();
        bool lHasSubclassEntities = lMetaEntity.GetSubclassEntities(false).Count > 0;
        lMetaProperty.IsIncluded = !lHasSubclassEntities;

        lMetaProperty.Name = "Property";
        lMetaProperty.DataTypeName = "System.String";
        lMetaProperty.MaxLength = 30;

        CurrentEntity.Root.MarkPropertyWithVerificationOptions(lMetaProperty);

        pArgs.NewObject = lMetaProperty;
        base.OnAddingNew(pArgs);
      }

      /// <summary>
      /// With no current entity the item is dropped, because base.InsertItem is never reached. Only
      /// a property with no Parent is added to the entity's MetaProperties. Its name is blanked and
      /// its PropertyId set to -1 before the Add, and the saved name is put back afterwards. A
      /// property that already has a parent goes into the list without being added again.
      /// </summary>
      protected override void InsertItem(int pIndex, MetaProperty pMetaProperty) {
        MetaEntity lMetaEntity = CurrentEntity;
        if (lMetaEntity == null) return;

        if (pMetaProperty.Parent == null) {
          string lPropertyName = pMetaProperty.Name;

          pMetaProperty.Name = String.Empty;
          pMetaProperty.PropertyId = -1;

          bool lHasSubclassEntities = lMetaEntity.GetSubclassEntities(false).Count > 0;
          if (lHasSubclassEntities) pMetaProperty.IsIncluded = false;

          lMetaEntity.MetaProperties.Add(pMetaProperty);
          pMetaProperty.Name = lPropertyName;
        }
        base.InsertItem(pIndex, pMetaProperty);
      }

      /// <summary>
      /// The property is removed from its own ParentEntity, which may differ from the dialog's
      /// current entity.
      /// </summary>
      protected override void RemoveItem(int pIndex) {
        MetaProperty lMetaProperty = this[pIndex];
        lMetaProperty.ParentEntity.MetaProperties.Remove(lMetaProperty);
        base.RemoveItem(pIndex);
      }

      public override void CancelNew(int pIndex) {
        base.CancelNew(pIndex);
      }
    }
  }
}
