/*
 * Defines two pairs of related entities in generated form and checks how deletes cascade across
 * their relations in a cache-only manager. Each entity keeps static property objects in a nested
 * PropertyMetadata class, which back its getters and setters. The navigation properties name their
 * relation, and CascadeRelations defines relations under those names. Folder and Page cascade
 * deletes at both ends. Account and Profile cascade at neither end, yet deleting the Account still
 * marks its Profile deleted, while deleting the Profile leaves the Account alone.
 */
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
  /// IsReference keeps object identity through data contract serialisation, so a folder shared by
  /// many pages is written once.
  /// </summary>
  [DataContract(IsReference = true)]
  public class Folder : Entity {
    public class PropertyMetadata {
      public static readonly DataEntityProperty<Folder, Int32> Id = new DataEntityProperty<Folder, Int32>("Id", false, true, ConcurrencyStrategy.None, false, null, true);
      /// <summary>
      /// The name FK_Page_Folder ties this list to that relation in CascadeRelations, and ToRole1
      /// points it at Page, the relation's first type.
      /// </summary>
      public static readonly NavigationListEntityProperty<Folder, Page> Pages = new NavigationListEntityProperty<Folder, Page>("Pages", true, "FK_Page_Folder", QueryDirection.ToRole1, false, true);
    }

    [DataMember, Key]
    public Int32 Id { get { return PropertyMetadata.Id.GetValue(this); } set { PropertyMetadata.Id.SetValue(this, value); } }

    [DataMember]
    public RelatedEntityList<Page> Pages { get { return PropertyMetadata.Pages.GetValue(this); } }
  }

  [DataContract(IsReference = true)]
  public class Page : Entity {
    public class PropertyMetadata {
      public static readonly DataEntityProperty<Page, Int32> Id = new DataEntityProperty<Page, Int32>("Id", false, true, ConcurrencyStrategy.None, false, null, true);
      /// <summary>
      /// The foreign key that FK_Page_Folder matches to Folder.Id.
      /// </summary>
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

  // A one-to-zero-or-one relation sharing the key, with the optional end as role 1 as the EF
  // metadata builder orders it.
  [DataContract(IsReference = true)]
  public class Account : Entity {
    public class PropertyMetadata {
      public static readonly DataEntityProperty<Account, Int32> Id = new DataEntityProperty<Account, Int32>("Id", false, true, ConcurrencyStrategy.None, false, null, true);
      public static readonly NavigationScalarEntityProperty<Account, Profile> Profile = new NavigationScalarEntityProperty<Account, Profile>("Profile", true, "FK_Profile_Account", QueryDirection.ToRole1, true);
    }

    [DataMember, Key]
    public Int32 Id { get { return PropertyMetadata.Id.GetValue(this); } set { PropertyMetadata.Id.SetValue(this, value); } }

    [DataMember]
    public Profile Profile { get { return PropertyMetadata.Profile.GetValue(this); } set { PropertyMetadata.Profile.SetValue(this, value); } }
  }

  [DataContract(IsReference = true)]
  public class Profile : Entity {
    public class PropertyMetadata {
      /// <summary>
      /// AccountId is both Profile's key and its foreign key to Account.Id, so a profile takes its
      /// account's key.
      /// </summary>
      public static readonly DataEntityProperty<Profile, Int32> AccountId = new DataEntityProperty<Profile, Int32>("AccountId", false, true, ConcurrencyStrategy.None, false, "Account", true);
      public static readonly NavigationScalarEntityProperty<Profile, Account> Account = new NavigationScalarEntityProperty<Profile, Account>("Account", true, "FK_Profile_Account", QueryDirection.ToRole2, true);
    }

    [DataMember, Key]
    public Int32 AccountId { get { return PropertyMetadata.AccountId.GetValue(this); } set { PropertyMetadata.AccountId.SetValue(this, value); } }

    [DataMember]
    public Account Account { get { return PropertyMetadata.Account.GetValue(this); } set { PropertyMetadata.Account.SetValue(this, value); } }
  }

  public class CascadeRelations : IEntityRelations {
    /// <summary>
    /// Page is the Many end and Folder the One end. Both delete modes are Cascade, so a delete at
    /// either end reaches the other, and the first test checks that this cycle stops.
    /// </summary>
    public static EntityRelation FK_Page_Folder = new EntityRelation(typeof(Page), typeof(Folder),
      new DataEntityProperty[] { Page.PropertyMetadata.FolderId }, new DataEntityProperty[] { Folder.PropertyMetadata.Id },
      Multiplicity.Many, Multiplicity.One, OnDeleteMode.Cascade, OnDeleteMode.Cascade, "FK_Page_Folder", true);
    /// <summary>
    /// Profile is ZeroOrOne and Account One, with no cascade at either end. The second test still
    /// expects deleting the Account, the required end, to delete its Profile.
    /// </summary>
    public static EntityRelation FK_Profile_Account = new EntityRelation(typeof(Profile), typeof(Account),
      new DataEntityProperty[] { Profile.PropertyMetadata.AccountId }, new DataEntityProperty[] { Account.PropertyMetadata.Id },
      Multiplicity.ZeroOrOne, Multiplicity.One, OnDeleteMode.None, OnDeleteMode.None, "FK_Profile_Account", true);
  }
}

namespace FensaFen.EntityModel.Tests {
  public class CascadeDeleteTests {
    [Fact]
    public void ARelationCascadingAtBothEndsDeletesEachEntityOnce() {
      var em = TestEnv.NewManager();
      var deleted = new List<object>();
      // Records every entity reported deleted, so a double delete would show as an extra entry.
      em.EntityChanged += (s, e) => { if (e.Action == EntityAction.Delete) deleted.Add(e.Entity); };
      var folder = new Folder { Id = 1 };
      em.AttachEntity(folder);
      var pages = new[] { new Page { Id = 1, FolderId = 1 }, new Page { Id = 2, FolderId = 1 } };
      foreach (var p in pages) em.AttachEntity(p);
      // Each page's FolderId 1 matches folder.Id 1, so the cache fills folder.Pages without any
      // navigation being set.
      Assert.Equal(2, folder.Pages.Count);

      folder.EntityAspect.Delete();
      // Each entity is deleted once: the cascade back from a page stops at the folder.
      Assert.Equal(3, deleted.Count);
      // Checks identity as well as the count: the three deletes are the two pages and the folder.
      Assert.All(pages.Cast<object>().Concat(new[] { folder }), e => Assert.Contains(e, deleted));
    }

    [Fact]
    public void DeletingTheRequiredEndOfAOneToZeroOrOneRelationDeletesTheOptionalEndNotTheReverse() {
      var em = TestEnv.NewManager();
      var account = new Account { Id = 1 };
      var profile = new Profile { AccountId = 1 };
      em.AttachEntity(account);
      em.AttachEntity(profile);
      // Profile's AccountId 1 equals account.Id 1, so both navigations resolve from the cache.
      Assert.Same(account, profile.Account);
      Assert.Same(profile, account.Profile);

      // Deleting the optional end must not reach the account.
      profile.EntityAspect.Delete();
      Assert.Equal(EntityState.Unchanged, account.EntityAspect.EntityState);
      // Undoes the profile's delete so the second half starts from the attached state again.
      profile.EntityAspect.RejectChanges();

      account.EntityAspect.Delete();
      // Deleting the required end marks the profile Deleted as well.
      Assert.Equal(EntityState.Deleted, profile.EntityAspect.EntityState);
    }
  }
}
