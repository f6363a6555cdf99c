// Stand-in for PostSharp (PostSharp.Extensibility and PostSharp): multicast usage, build messages and
// the environment flag. Without the weaver PostSharp is never running and messages go nowhere.
namespace PostSharp.Extensibility {
  using System;

  [Flags]
  public enum MulticastTargets {
    Default = 0,
    Class = 1,
    Struct = 2,
    Enum = 4,
    Delegate = 8,
    Interface = 16,
    Field = 32,
    Method = 64,
    InstanceConstructor = 128,
    StaticConstructor = 256,
    Property = 512,
    Event = 1024,
    Parameter = 2048,
    ReturnValue = 4096,
    Assembly = 8192
  }

  [Flags]
  public enum MulticastAttributes {
    Default = 0,
    Private = 2,
    Protected = 4,
    Internal = 8,
    InternalAndProtected = 16,
    InternalOrProtected = 32,
    Public = 64,
    Static = 128,
    Instance = 256,
    Abstract = 512,
    NonAbstract = 1024
  }

  public enum MulticastInheritance { None, Strict, Multicast }

  public enum SeverityType { None, Debug, Verbose, ImportantInfo, CommandLine, Info, Warning, Error, Fatal }

  [AttributeUsage(AttributeTargets.Class, Inherited = true)]
  public sealed class MulticastAttributeUsageAttribute : Attribute {
    public MulticastAttributeUsageAttribute(MulticastTargets validOn) {
      ValidOn = validOn;
    }
    public MulticastTargets ValidOn { get; private set; }
    public MulticastInheritance Inheritance { get; set; }
  }

  /// <summary>Stand-in: build-time message sink (the weaver's build log; discarded here).</summary>
  public static class Message {
    public static void Write(MessageLocation location, SeverityType severity, string messageId, string messageFormattingString, params object[] args) {
    }
  }

  /// <summary>Stand-in: true only while the weaver runs (never, here).</summary>
  public static class PostSharpEnvironment {
    public static bool IsPostSharpRunning {
      get { return false; }
    }
  }
}

namespace PostSharp {
  using System;

  /// <summary>Stand-in: the code element a build message refers to.</summary>
  public sealed class MessageLocation {
    private MessageLocation(object codeElement) {
      CodeElement = codeElement;
    }
    public object CodeElement { get; private set; }

    public static MessageLocation Of(object codeElement) {
      return new MessageLocation(codeElement);
    }
  }
}
