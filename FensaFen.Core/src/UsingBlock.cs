/*
 * Runs a setup callback on construction and a restoring callback on Dispose, so a using block can
 * switch a value temporarily. UsingBlock takes any pair of actions; BooleanUsingBlock passes an
 * entry value, then a revert value, to one bool callback.
 */
namespace FensaFen.Core
{
    using System;

    public class UsingBlock : IDisposable
    {
        public static UsingBlock Create<T>(T origValue, T tempValue, Action<T> action)
        {
            Action preAction = () => action(tempValue);
            Action postAction = () => action(origValue);
            return new UsingBlock(preAction, postAction);
        }

        public UsingBlock(Action preAction, Action postAction)
        {
            this.PostAction = postAction;
            // If preAction throws, the constructor fails, so there is no instance to dispose and
            // the post action never runs.
            preAction();
        }

        public void Dispose()
        {
            this.PostAction();
        }

        protected Action PostAction { get; set; }

    }

    public class BooleanUsingBlock : IDisposable
    {
        public BooleanUsingBlock(Action<bool> action) : this(action, true, false)
        {
        }

        /// <summary>
        /// Reverts to the opposite value: false on entry gives true on dispose.
        /// </summary>
        public BooleanUsingBlock(Action<bool> action, bool initialValue) : this(action, initialValue, ! initialValue)
        {

        }

        public BooleanUsingBlock(Action<bool> action, bool initialValue, bool revertValue)
        {
            _action = action;
            _initialValue = initialValue;
            _revertValue = revertValue;
            _action(initialValue);
        }

        public void Dispose()
        {
            _action(_revertValue);
        }

        Action<bool> _action;
        bool _initialValue;
        bool _revertValue;
    }
}
