using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.Serialization;

namespace FensaFen.Linq {
  /// <summary>
  /// Represents a <see cref="System.Linq.Expressions.MemberMemberBinding"/> object.
  /// </summary>
  /// <remarks>
  /// This is a serializable version of a <see cref="System.Linq.Expressions.MemberMemberBinding"/>, and can
  /// be serialized or deserialized to be sent over the network to non .Net platforms like Javascript or Silverlight.
  /// </remarks>
  [DataContract]
  public class MemberMemberBindingBlock : MemberBindingBlock {

    internal MemberMemberBindingBlock(SerializedExpression context, MemberMemberBinding mmb, List<MemberBindingBlock> bindingBlocks)
      : base(context, mmb) {
      BindingBlocks = bindingBlocks;

      // The translated binding is rebuilt only when this member or one of the child blocks was
      // translated. Otherwise TranslatedBinding keeps whatever the base constructor set.
      if (WasTranslated || BindingBlocks.Any(b => b.WasTranslated)) {
        TranslatedBinding = GetBinding(() => Expression.MemberBind(Member, BindingBlocks.Select(b => b.TranslatedBinding)));
      }
    }

    public override MemberBinding ToBinding() {
      // Children must share this block's context before they are converted. A block built or
      // deserialized on its own may carry a different or null context.
      BindingBlocks.ForEach(b => b.Context = this.Context);

      // This is a lazy sequence, so each child's ToBinding runs only when Expression.MemberBind
      // enumerates it inside GetBinding, and no earlier.
      var bindings = BindingBlocks.Select(b => b.ToBinding());
      return GetBinding(() => Expression.MemberBind(Member, bindings));
    }

    /// <summary>
    /// List of the MemberBindingBlocks contained within this block
    /// </summary>
    [DataMember]
    public List<MemberBindingBlock> BindingBlocks { get; protected set; }

    /// <description>
    /// According to http://channel9.msdn.com/blogs/charles/linq-farm-custom-node-types-for-your-application
    /// in LINQ, two blocks are equal iff the reduce to the same expression
    /// </description>
    /// <seealso cref="ExpressionBlock"/>
    public override bool Equals(object obj) {
      if (obj == this) { return true; }

      var that = obj as MemberMemberBindingBlock;
      if (that == null) { return false; }

      // ReSharper disable once PossibleUnintendedReferenceComparison
      if (Member != that.Member) { return false; }
      // Order matters, so the same child bindings in a different order make the blocks unequal.
      if (! BindingBlocks.SequenceEqual(that.BindingBlocks)) { return false; }
      
      return base.Equals(obj);
    }

    public override int GetHashCode() {
      // Equals adds conditions on top of base.Equals, so hashing with the base hash alone still
      // gives equal hashes for equal objects.
      return base.GetHashCode();
    }
  }

  /// <summary>
  /// Represents a <see cref="System.Linq.Expressions.MemberListBinding"/> object.
  /// </summary>
  /// <remarks>
  /// This is a serializable version of a <see cref="System.Linq.Expressions.MemberListBinding"/>, and can
  /// be serialized or deserialized to be sent over the network to non .Net platforms like Javascript or Silverlight.
  /// </remarks>
  [DataContract]
  public class MemberListBindingBlock : MemberBindingBlock {

    internal MemberListBindingBlock(SerializedExpression context, MemberListBinding mlb, List<InitializerBlock> initializerBlocks)
      : base(context, mlb) {
      InitializerBlocks = initializerBlocks;

      // The list binding is rebuilt only when this member or one of its initializers was
      // translated.
      if (WasTranslated || InitializerBlocks.Any(b => b.WasTranslated)) {
        TranslatedBinding = GetBinding(() => Expression.ListBind(Member, InitializerBlocks.Select(b => b.TranslatedInitializer)));
      }
    }

    public override MemberBinding ToBinding() {
      // Initializers take this block's context before conversion, so they resolve against the same
      // expression context.
      InitializerBlocks.ForEach(b => b.Context = this.Context);

      var initializers = InitializerBlocks.Select(i => i.ToInitializer());
      return GetBinding(() => Expression.ListBind(Member, initializers));
    }

    /// <summary>
    /// List of the InitializerBlocks contained within this block
    /// </summary>
    [DataMember]
    public List<InitializerBlock> InitializerBlocks { get; protected set; }

    /// <description>
    /// According to http://channel9.msdn.com/blogs/charles/linq-farm-custom-node-types-for-your-application
    /// in LINQ, two blocks are equal iff the reduce to the same expression
    /// </description>
    /// <seealso cref="ExpressionBlock"/>
    public override bool Equals(object obj) {
      if (obj == this) { return true; }

      var that = obj as MemberListBindingBlock;
      if (that == null) { return false; }

      // This compares initializers in order. Member is not compared here and is left to
      // base.Equals.
      if (! InitializerBlocks.SequenceEqual(that.InitializerBlocks)) { return false; }

      return base.Equals(obj);
    }

    public override int GetHashCode() {
      return base.GetHashCode();
    }
  }

  /// <summary>
  /// Represents a <see cref="System.Linq.Expressions.MemberAssignment"/> object.
  /// </summary>
  /// <remarks>
  /// This is a serializable version of a <see cref="System.Linq.Expressions.MemberAssignment"/>, and can
  /// be serialized or deserialized to be sent over the network to non .Net platforms like Javascript or Silverlight.
  /// </remarks>
  [DataContract]
  public class MemberAssignmentBindingBlock : MemberBindingBlock {

    internal MemberAssignmentBindingBlock(SerializedExpression context, MemberAssignment ma, ExpressionBlock expressionBlock)
      : base(context, ma) {
      ExpressionBlock = expressionBlock;

      // The assignment is rebound when either the member or the assigned expression was
      // translated.
      if (WasTranslated || ExpressionBlock.WasTranslated) {
        TranslatedBinding = GetBinding(() => Expression.Bind(Member, ExpressionBlock.TranslatedExpression));
      }
    }

    public override MemberBinding ToBinding() {
      // The expression block is given this context before ToExpression runs, since conversion
      // depends on it.
      ExpressionBlock.Context = this.Context;
      return GetBinding(() => Expression.Bind(Member, ExpressionBlock.ToExpression()));
    }

    /// <summary>
    /// The Expression associated with this MemberAccignmentBlock
    /// </summary>
    [DataMember]
    public ExpressionBlock ExpressionBlock { get; protected set; }

    /// <description>
    /// According to http://channel9.msdn.com/blogs/charles/linq-farm-custom-node-types-for-your-application
    /// in LINQ, two blocks are equal iff the reduce to the same expression
    /// </description>
    /// <seealso cref="ExpressionBlock"/>
    public override bool Equals(object obj) {
      if (obj == this) { return true; }
      // base.Equals is checked both before the type test and again at the end, so it runs twice
      // when the other checks pass.
      if (!base.Equals(obj)) { return false; }

      var that = obj as MemberAssignmentBindingBlock;
      if (that == null) { return false; }
      if (!Member.Equals(that.Member)) { return false; }
      if (!object.Equals(ExpressionBlock, that.ExpressionBlock)) { return false; }

      return base.Equals(obj);
    }

    public override int GetHashCode() {
      return base.GetHashCode();
    }
  }
}
