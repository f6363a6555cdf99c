/*
 * Checks smaller design-time rules: how FormatDesignName builds a control name from a property
 * name, a control type and a format; when a descriptor's InstanceDescriptor carries its converter;
 * and that a BindingDeclaration whose Converter is set to null creates one again from
 * ConverterType.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Design.Serialization;
using System.Windows.Forms;
using FensaFen.UI.WinForms.Design;
using Xunit;

namespace FensaFen.UI.WinForms.Design.Tests {
  public class DesignRulesTests {

    /// <summary>
    /// {0} is the property name and {1} the control's type name. With lower camel case the first
    /// letter of the result is lowered, so "{1}{0}" gives textBoxHireDate, while "txt{0}" is
    /// already lower. Without it, HireDateTextBox keeps its capital.
    /// </summary>
    [Theory]
    [InlineData("{0}{1}", true, "hireDateTextBox")]
    [InlineData("{1}{0}", true, "textBoxHireDate")]
    [InlineData("txt{0}", true, "txtHireDate")]
    [InlineData("{0}{1}", false, "HireDateTextBox")]
    public void NamingConventionNamesTheControls(string pFormat, bool pLowerCamelCase, string pName) {
      Assert.Equal(pName, BindingDesignFns.FormatDesignName("HireDate", typeof(TextBox), pFormat, pLowerCamelCase));
    }

    [Fact]
    public void DescriptorCodeCarriesTheConverterOnlyWhenItIsNotTheDefault() {
      var text = new TextBox();
      IDataConverter fromMetadata = new DefaultConverter();
      fromMetadata.InitializeFrom(typeof(Employee), "FirstName");
      // built as the designer builds descriptors from its declarations
      var plain = new ControlBindingDescriptor(text, typeof(Employee), "FirstName");
      // The converter is set with refresh suspended, the way the designer builds descriptors from
      // its declarations.
      plain.SuspendRefresh();
      plain.DataConverter = fromMetadata;
      var required = new ControlBindingDescriptor(text, typeof(Employee), "FirstName", new TextConverter(Editability.Required, 10));
      var converter = TypeDescriptor.GetConverter(plain);

      // A converter built from metadata counts as the default, so only control, type and path
      // appear. A required TextConverter with length 10 adds a fourth argument, which is the same
      // instance.
      Assert.Equal(3, ((InstanceDescriptor)converter.ConvertTo(plain, typeof(InstanceDescriptor))).Arguments.Count);
      var code = (InstanceDescriptor)converter.ConvertTo(required, typeof(InstanceDescriptor));
      Assert.Same(required.DataConverter, ((object[])code.Arguments)[3]);
      // Invoke calls the described constructor, so the generated code rebuilds an equivalent
      // descriptor.
      var rebuilt = (ControlBindingDescriptor)code.Invoke();
      Assert.Equal("FirstName", rebuilt.ViewDescriptor.PropertyPath);
    }

    [Fact]
    public void DeclarationConverterSetToNullIsCreatedAgainFromItsType() {
      var decl = new BindingDeclaration { DataBinderMap = ControlBinderMap.Instance, DeclaringType = typeof(Employee),
                                          PropertyPath = "FirstName", UIControl = new TextBox() };
      Assert.NotNull(decl.Converter);
      // After the converter is cleared, ConverterType still names DefaultConverter, and reading
      // Converter creates a new instance of it.
      decl.Converter = null;
      Assert.Equal(typeof(DefaultConverter), decl.ConverterType);
      Assert.IsType<DefaultConverter>(decl.Converter);
    }
  }
}
