using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Runtime.Serialization;
using FensaFen.EntityModel.Tests.Cascade;
using Xunit;

// Two types whose relation cascades deletes at both ends, in the form the code generator writes.
namespace FensaFen.EntityModel.Tests.Cascade {
  /// <summary>
  /// Key Id; Pages is the many side of FK_Page_Folder.
  /// </summary>
  [DataContract(IsReference = true)]
  public class Folder : Entity {
    public class PropertyMetadata {
      public static readonly DataEntityProperty<Folder, Int32> Id = new DataEntityProperty<Folder, Int32>("Id", false, true, ConcurrencyStrategy.None, false, null, true);
      /// <summary>
      /// "FK_Page_Folder" must match the name given to the EntityRelation below.
      /// </summary>
      public static readonly NavigationListEntityProperty<Folder, Page> Pages = new NavigationListEntityProperty<Folder, Page>("Pages", true, "FK_Page_Folder", QueryDirection.ToRole1, false, true);
    }

    [DataMember, Key]
    public Int32 Id { get { return PropertyMetadata.Id.GetValue(this); } set { PropertyMetadata.Id.SetValue(this, value); } }

    [DataMember]
    public RelatedEntityList<Page> Pages { get { return PropertyMetadata.Pages.GetValue(this); } }
  }

  /// <summary>
  /// FolderId is the foreign key to Folder.Id; Folder is the one side of the same relation.
  /// </summary>
  [DataContract(IsReference = true)]
  public class Page : Entity {
    public class PropertyMetadata {
      public static readonly DataEntityProperty<Page, Int32> Id = new DataEntityProperty<Page, Int32>("Id", false, true, ConcurrencyStrategy.None, false, null, true);
      public static readonly DataEntityProperty<Page, Int32> FolderId = new DataEntityProperty<Page, Int32>("FolderId", false, false, ConcurrencyStrategy.None, false, "Folder", true);
      public static readonly NavigationScalarEntityProperty<Page, Folder> Folder = new NavigationScalarEntityProperty<Page, Folder>("Folder", true, "FK_Page_Folder", QueryDirection.ToRole2, true);
    }

    [DataMember, Key]
    public Int32 Id { get { return PropertyMetadata.Id.GetValue(this); } set { PropertyMetadata.Id.SetValue(this, value); } }

    [DataMember]
    public Int32 FolderId { get { return PropertyMetadata.FolderId.GetValue(this); } set { PropertyMetadata.FolderId.SetValue(this, value); } }

    [DataMember]
    public Folder Folder { get { return PropertyMetadata.Folder.GetValue(this); } set { PropertyMetadata.Folder.SetValue(this, value); } }
  }

  public class CascadeRelations : IEntityRelations {
    /// <summary>
    /// Cascade at both ends, unlike FK_Order_Customer. Deleting a folder reaches its pages, and a
    /// page's cascade points back at the folder, so the delete must not loop or repeat.
    /// </summary>
    public static EntityRelation FK_Page_Folder = new EntityRelation(typeof(Page), typeof(Folder),
      new DataEntityProperty[] { Page.PropertyMetadata.FolderId }, new DataEntityProperty[] { Folder.PropertyMetadata.Id },
      Multiplicity.Many, Multiplicity.One, OnDeleteMode.Cascade, OnDeleteMode.Cascade, "FK_Page_Folder", true);
  }
}

namespace FensaFen.EntityModel.Tests {
  public class CascadeDeleteTests {
    [Fact]
    public void ARelationCascadingAtBothEndsDeletesEachEntityOnce() {
      var em = TestEnv.NewManager();
      var deleted = new List<object>();
      // Only Delete actions are recorded, so the count below is of deletions alone.
      em.EntityChanged += (s, e) => { if (e.Action == EntityAction.Delete) deleted.Add(e.Entity); };
      var folder = new Folder { Id = 1 };
      em.AttachEntity(folder);
      var pages = new[] { new Page { Id = 1, FolderId = 1 }, new Page { Id = 2, FolderId = 1 } };
      foreach (var p in pages) em.AttachEntity(p);
      // Both pages are linked through FolderId = 1 before the delete.
      Assert.Equal(2, folder.Pages.Count);

      folder.EntityAspect.Delete();
      // Each entity is deleted once: the cascade back from a page stops at the folder.
      Assert.Equal(3, deleted.Count);
      // The three deletions are the two pages and the folder, not one entity twice.
      Assert.All(pages.Cast<object>().Concat(new[] { folder }), e => Assert.Contains(e, deleted));
    }
  }
}
