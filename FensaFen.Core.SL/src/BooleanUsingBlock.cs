using System;


namespace FensaFen.Core {
  /// <summary>
  /// Similar to the C# using block this class allows one to execute an action 
  /// inside a using block before calling the Dispose on it.
  /// </summary>
  /// <remarks>
  /// Unlike the standard using block the action is specified in the constructor, 
  /// rather than in the Dispose method. The consequence of this is that you can only
  /// perform the same action within the using block.
  /// 
  /// Often the action being passed in will have the form 'x => x.something = value' which
  /// allows one to program in a more functional manner.
  /// 
  /// Note that the value passed to the Dispose call need not be the same as the value passed to the
  /// constructor as we often perform something in a block and then revert back to the original value.
  /// Or in other words sometimes it is only the supplied value that is important, not the original value.
  /// </remarks>
  public class UsingBlock : IDisposable {
    /// <summary>
    /// tempValue is applied at once and origValue on Dispose. Create(false, true, v =&gt; X = v)
    /// sets X to true now and back to false after the block.
    /// </summary>
    public static UsingBlock Create<T>(T origValue, T tempValue, Action<T> action) {
      return new UsingBlock(() => action(tempValue), () => action(origValue));
    }

    /// <summary>
    /// PostAction is stored before preAction runs. If preAction throws, no instance reaches the
    /// using statement, so postAction never runs.
    /// </summary>
    public UsingBlock(Action preAction, Action postAction) {
      PostAction = postAction;
      preAction();
    }

    #region IDisposable support

    /// <summary>
    /// Runs PostAction on every call, so disposing twice reverts twice.
    /// </summary>
    public void Dispose() {
      PostAction();
    }
    #endregion Idisposable support

    protected Action PostAction { get; set; }
  }


  /// <summary>
  /// A bit more specialized than the UsingBlock it is used to set an action within a using block
  /// and then revert back to something else after the using block.
  /// </summary>
  /// <example>
  /// <code>
  /// using (new BooleanUsingBlock(v => IsValidating = v, true)) {
  ///   // Within the block IsValidating is true
  ///   var valid = ga.IsValid;
  /// }
  /// // Outside of the block IsValidating is again false.
  /// </code>
  /// </example>
  /// <remarks>
  /// One of three constructors must be used:
  /// 1) Specify just the action; 'true' is assumed as the initialValue and 'false' as the revertValue, eg:
  /// <example>
  /// new BooleanUsingBlock(v => IsValidating = v);
  /// </example>
  /// 2) Specify just the initialValue and the opposite of this value is used after the block is complete:
  /// <example>
  /// new BooleanUsingBlock(v => IsValidating = v, true);
  /// </example>
  /// 3) Specify both a non equal initialValue and revertValue, eg:
  /// <example>
  /// new BooleanUsingBlock(v => IsValidating = v, true, false);
  /// </example>
  /// Note that it is an error to call this constructor with both values equal as no change would occur.
  /// </remarks>
  public class BooleanUsingBlock : IDisposable {
    Action<bool> _action;
    bool _initialValue;
    bool _revertValue;

    /// <summary>
    /// Sets true now and false on Dispose.
    /// </summary>
    public BooleanUsingBlock(Action<bool> action)
      : this(action, true, false) {
    }

    /// <summary>
    /// The revert value is always the opposite of initialValue.
    /// </summary>
    public BooleanUsingBlock(Action<bool> action, bool initialValue)
      : this(action, initialValue, !initialValue) {
    }

    /// <summary>
    /// The action runs before the constructor returns, so the value is already in effect inside the
    /// block.
    /// </summary>
    public BooleanUsingBlock(Action<bool> action, bool initialValue, bool revertValue) {
      _action = action;
      _initialValue = initialValue;
      _revertValue = revertValue;
      _action(initialValue);
    }

    /// <summary>
    /// Always applies the fixed revertValue, not the value seen before the block. Nested blocks
    /// that both set true on one flag leave it false once the inner block ends, even inside the
    /// outer one.
    /// </summary>
    public void Dispose() {
      _action(_revertValue);
    }

  }
}
