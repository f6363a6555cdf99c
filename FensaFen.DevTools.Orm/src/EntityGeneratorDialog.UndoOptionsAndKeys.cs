/*
 * Handles the dialog's undo commands, several option toggles and input blocking while busy.
 * Undo-all reloads every entity from the root's file after the user agrees to lose changes.
 * Undo-class puts each selected modified entity, plus dependents, back from its serialized backup,
 * optionally refreshes its table schema, then recomputes relation properties and the views. While
 * the DoEvents semaphore is in use, only paint messages reach the window and command keys are
 * swallowed, so input cannot re-enter handlers during long work.
 */
using System;
using System.Windows.Forms;
using System.Xml.Serialization;
using FensaFen.Rdb;
using FensaFen.Util;
using FensaFen.Util.TemplateEngine;
namespace FensaFen.DevTools.Orm {
  public partial class EntityGeneratorDialog : Form {
    /// <summary>
    /// Standard Win32 WM_PAINT and WM_NCPAINT message ids, the only messages let through while
    /// busy.
    /// </summary>
    private const int WmPaint = 0x000F;
    private const int WmNcPaint = 0x0085;

    #region UI Handlers

    private void UndoAllHandler(object pSender, EventArgs pArgs) {
      CompletePendingEdits();
      if (!AnyModified) {
        SetMessage("Nothing to undo");
        return;
      }
      if (!LoseChanges()) {
        return;
      }
      // Reloading from the root's file discards every in-memory change, not just the selected
      // entities.
      InitializeEntities(Root.FileName);
      UpdateUI();
    }

    private void UndoClassHandler(object pSender, EventArgs pArgs) {
      CompletePendingEdits();

      var metaEntityList = GetSelected<MetaEntity>(mClassesGridView);
      // Dependents are added before filtering, so unmodified dependents drop out below, but the
      // added list is still shown in the confirmation.
      var added = AddDependentEntities(metaEntityList);
      metaEntityList = metaEntityList.FindAll(delegate(MetaEntity pMetaEntity) {
        return pMetaEntity.Modified;
      });

      if (metaEntityList.Count == 0) {
        SetMessage("Nothing to undo");
        return;
      }
      if (!ConfirmEntitySelection("Undo the following entities: ", "Undo entities", metaEntityList, added)) {
        return;
      }
      foreach (var oldMetaEntity in metaEntityList) {
        var newMetaEntity = oldMetaEntity.DeserializeBackupEntity();
        Root.ReplaceMetaEntity(oldMetaEntity, newMetaEntity);
        // Schema refresh runs only when enabled and skips abstract entities.
        if (Root.ShouldUpdateTableSchemas) {
          if (!newMetaEntity.IsAbstract) {
            newMetaEntity.MetaDataSource.SchemaHelper.UpdateFromDs(newMetaEntity, Root.ShouldUpdateRelationSchemas, SchemaHelper.UpdateFromDsType.Undo);
          }
        }
      }
      // Run once after all replacements, since relations may point at entities that were just
      // swapped.
      Root.UpdateAllRelationProperties();
      RefreshEntities();
      InitializeEntity(null);
      SetMessage("Undone");
    }

    private void UsePascalCaseHandler(object pSender, EventArgs pArgs) {
    }

    private void UseGenericsHandler(object pSender, EventArgs pArgs) {
      Root.UseGenericsDefault = !Root.UseGenericsDefault;
      mUseGenericsMenuItem.Checked = Root.UseGenericsDefault;
    }

    private void UsePreferredSchemaDiscoveryHandler(object sender, EventArgs e) {
      CurrentMetaDataSource.UsePreferredSchemaDiscovery = !CurrentMetaDataSource.UsePreferredSchemaDiscovery;
    }

    private void VerificationOptionsHandler(object sender, EventArgs e) {
      // The dialog can write these settings straight to Root, so they are saved here and put back
      // on Cancel.
      var ed = Root.EnableDefaultVerification;
      var gva = Root.GenerateVerifierAttributes;
      var sgo = Root.SetterGenerationOption;
      var dialogResult = ShowVerificationOptionsDialog();
      if (dialogResult == DialogResult.Cancel) {
        Root.EnableDefaultVerification = ed;
        Root.GenerateVerifierAttributes = gva;
        Root.SetterGenerationOption = sgo;
        return;
      };
      foreach (MetaEntity me in Root.MetaEntities) {
        Root.MarkPropertiesWithVerificationOptions(me);
      };
      Root.MarkAllEntities(true); // just to make sure codeview gets recalculated.
      UpdateUI();
    }
    #endregion UI Handlers
    
    #region Other

    protected override void WndProc(ref Message pMsg) {
      // While busy, non-paint messages never reach the base handler and are simply dropped; the
      // window still repaints.
      if (mDoEventsSemaphore.InUse) {
        // while busy, only let paint messages through
        if (pMsg.Msg == WmPaint || pMsg.Msg == WmNcPaint) {
          base.WndProc(ref pMsg);
          return;
        }
      }
      else {
        base.WndProc(ref pMsg);
      }
    }

    protected override bool ProcessCmdKey(ref Message pMsg, Keys pKeyData) {
      if (mDoEventsSemaphore.InUse) {
        // Returning true marks the key as handled, so shortcuts cannot fire while busy.
        return true;
      }

      return base.ProcessCmdKey(ref pMsg, pKeyData);
    }

    #endregion Other

    protected override void Dispose(bool disposing) {
      if (disposing) {
        if (components != null) {
          components.Dispose();
        }
        // The strips and tooltip are disposed here as well as the components container.
        mToolStrip.Dispose();
        mMenuStrip.Dispose();
        mStatusStrip.Dispose();
        mToolTip.Dispose();
      }
      base.Dispose(disposing);
    }
  }
}
