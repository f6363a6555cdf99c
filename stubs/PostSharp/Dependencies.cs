// Stand-in for PostSharp (PostSharp.Aspects.Dependencies): aspect ordering attributes.
namespace PostSharp.Aspects.Dependencies {
  using System;

  public enum AspectDependencyAction { None, Order, Require, Conflict, Commute }

  public enum AspectDependencyPosition { Any, Before, After }

  [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true)]
  public sealed class AspectRoleDependencyAttribute : Attribute {
    public AspectRoleDependencyAttribute(AspectDependencyAction action, AspectDependencyPosition position, string role) {
      Action = action;
      Position = position;
      Role = role;
    }
    public AspectDependencyAction Action { get; private set; }
    public AspectDependencyPosition Position { get; private set; }
    public string Role { get; private set; }
  }

  [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true)]
  public sealed class ProvideAspectRoleAttribute : Attribute {
    public ProvideAspectRoleAttribute(string role) {
      Role = role;
    }
    public string Role { get; private set; }
  }
}
