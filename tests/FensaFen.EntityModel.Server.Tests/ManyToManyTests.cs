/*
 * Defines Post and Tag, joined many-to-many by the relation Post_Tag. The test then checks against
 * the shared server that a link added and removed before a save is not stored. Each type's
 * PropertyMetadata holds static descriptors that its properties read and write through. The two
 * navigation descriptors name the same relation and differ only in their direction.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Runtime.Serialization;
using FensaFen.EntityModel.Server.Tests.Tagging;
using Xunit;

// Two types joined by a many-to-many relation, in the form the code generator writes.
namespace FensaFen.EntityModel.Server.Tests.Tagging {
  [DataContract(IsReference = true)]
  [DataSourceKeyName("NorthwindIBEntities")]
  public class Post : Entity {
    public class PropertyMetadata {
      public static readonly DataEntityProperty<Post, Int32> Id = new DataEntityProperty<Post, Int32>("Id", false, true, ConcurrencyStrategy.None, false, null, true);
      /// <summary>
      /// ToRole2 because Post is the first type in Post_Tag, so a query from a post goes to its
      /// tags; Tag's Posts uses ToRole1 for the other way.
      /// </summary>
      public static readonly NavigationListEntityProperty<Post, Tag> Tags = new NavigationListEntityProperty<Post, Tag>("Tags", true, "Post_Tag", QueryDirection.ToRole2, false, true);
    }

    [DataMember, Key]
    public Int32 Id { get { return PropertyMetadata.Id.GetValue(this); } set { PropertyMetadata.Id.SetValue(this, value); } }

    [DataMember]
    public RelatedEntityList<Tag> Tags { get { return PropertyMetadata.Tags.GetValue(this); } }
  }

  [DataContract(IsReference = true)]
  [DataSourceKeyName("NorthwindIBEntities")]
  public class Tag : Entity {
    public class PropertyMetadata {
      public static readonly DataEntityProperty<Tag, Int32> Id = new DataEntityProperty<Tag, Int32>("Id", false, true, ConcurrencyStrategy.None, false, null, true);
      public static readonly NavigationListEntityProperty<Tag, Post> Posts = new NavigationListEntityProperty<Tag, Post>("Posts", true, "Post_Tag", QueryDirection.ToRole1, false, true);
    }

    [DataMember, Key]
    public Int32 Id { get { return PropertyMetadata.Id.GetValue(this); } set { PropertyMetadata.Id.SetValue(this, value); } }

    [DataMember]
    public RelatedEntityList<Post> Posts { get { return PropertyMetadata.Posts.GetValue(this); } }
  }

  public class TaggingRelations : IEntityRelations {
    /// <summary>
    /// Both ends are Many and neither side deletes the other. The name is the string both
    /// navigation descriptors use to refer to this relation.
    /// </summary>
    public static EntityRelation Post_Tag = new EntityRelation(typeof(Post), typeof(Tag),
      Multiplicity.Many, Multiplicity.Many, OnDeleteMode.None, OnDeleteMode.None, "Post_Tag");
  }
}

namespace FensaFen.EntityModel.Server.Tests {
  [Collection("Server")]
  public class ManyToManyTests {
    [Fact]
    public void ATagAddedAndClearedAgainBeforeTheSaveIsNotStored() {
      var em = ServerFixture.NewRemoteManager();
      var post = new Post { Id = 1 };
      var tag = new Tag { Id = 1 };
      em.AddEntities(new Entity[] { post, tag });
      // This first save stores the post and the tag alone, so the link change below is the only
      // thing left pending.
      em.SaveChanges();

      post.Tags.Add(tag);
      post.Tags.Clear();
      // The add and the clear cancel out before any save, and the save must still succeed.
      Assert.True(em.SaveChanges().Ok);

      // A second manager, with nothing of em's cache, reads from the server, and Include loads
      // each post's tags with it.
      var stored = new EntityQuery<Post>("Posts", ServerFixture.NewRemoteManager()).Include("Tags").ToList();
      Assert.Empty(stored.Single().Tags);
    }
  }
}
