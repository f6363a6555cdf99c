// Stand-in for PostSharp (PostSharp.Aspects.Advices): the advice and pointcut attributes used by
// FensaFen.Aop. They carry their settings only; nothing reads them without the weaver.
namespace PostSharp.Aspects.Advices {
  using System;
  using PostSharp.Extensibility;
  using PostSharp.Reflection;

  public enum InterfaceOverrideAction { Default, Fail, Ignore }

  public enum MemberOverrideAction { Default, Fail, Ignore, OverrideOrFail, OverrideOrIgnore }

  public enum CustomAttributeOverrideAction { Default, Fail, Ignore, Add, MergeReplaceProperty, MergeAddProperty, MergeKeepExisting }

  [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
  public sealed class IntroduceInterfaceAttribute : Attribute {
    public IntroduceInterfaceAttribute(Type interfaceType) {
      InterfaceType = interfaceType;
    }
    public Type InterfaceType { get; private set; }
    public InterfaceOverrideAction OverrideAction { get; set; }
  }

  [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Event)]
  public sealed class IntroduceMemberAttribute : Attribute {
    public Visibility Visibility { get; set; }
    public MemberOverrideAction OverrideAction { get; set; }
  }

  [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Event, AllowMultiple = true)]
  public sealed class CopyCustomAttributesAttribute : Attribute {
    public CopyCustomAttributesAttribute(params Type[] types) {
      Types = types;
    }
    public Type[] Types { get; private set; }
    public CustomAttributeOverrideAction OverrideAction { get; set; }
  }

  [AttributeUsage(AttributeTargets.Method)]
  public sealed class OnLocationGetValueAdviceAttribute : Attribute {
  }

  [AttributeUsage(AttributeTargets.Method)]
  public sealed class OnLocationSetValueAdviceAttribute : Attribute {
    public string Master { get; set; }
  }

  [AttributeUsage(AttributeTargets.Field)]
  public sealed class ImportMemberAttribute : Attribute {
    public ImportMemberAttribute(string memberName) {
      MemberName = memberName;
    }
    public string MemberName { get; private set; }
    public bool IsRequired { get; set; }
  }

  [AttributeUsage(AttributeTargets.Method)]
  public sealed class MulticastPointcutAttribute : Attribute {
    public MulticastTargets Targets { get; set; }
    public MulticastAttributes Attributes { get; set; }
    public string MemberName { get; set; }
  }
}
