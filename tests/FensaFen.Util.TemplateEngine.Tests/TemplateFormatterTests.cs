using System;
using System.IO;
using FensaFen.Util;
using FensaFen.Util.TemplateEngine;
using Xunit;

namespace FensaFen.Util.TemplateEngine.Tests {
  public class TemplateFormatterTests {

    private const string Xml = "<root name='Model'><e name='Order' abstract='false'><p name='Id'/><p name='Date'/></e>" +
      "<e name='Base' abstract='true'/></root>";

    [Fact]
    public void FormatRendersInsertIncludeIfElseIfAndForEach() {
      var template = "ns <?insert @name ?>;<?foreach e ?>[<?insert @name ?>:" +
        "<?includeif @abstract='true' ?>abstract<?includeelseif count(p) > 1 ?>" +
        "<?foreach p Separator=',' ?><?insert @name ?><?endforeach ?><?endincludeif ?>" +
        "<?insert @missing DefaultValue='!' ?>]<?endforeach ?>";
      // Base takes the includeif branch and Order the elseif branch (count(p) is 2). The separator
      // falls only between items, and both get '!' from DefaultValue.
      Assert.Equal("ns Model;[Order:Id,Date!][Base:abstract!]", TemplateFormatter.Format(template, Xml, (System.Xml.IXmlNamespaceResolver)null));
    }

    [Fact]
    public void BadXPathOrMissingValueIsReportedWithTheOutputSoFar() {
      // "e[" is an unclosed predicate. DocWithErrorMsgs holds the output so far ("a ") followed by
      // the error marker.
      var e = Assert.Throws<TemplateException>(() => TemplateFormatter.Format("a <?insert e[ ?>", Xml, (System.Xml.IXmlNamespaceResolver)null));
      Assert.StartsWith("a ", e.DocWithErrorMsgs);
      Assert.Contains("*** Error occurred in template processing ***", e.DocWithErrorMsgs);

      // a file target still receives the partial output, then the error is rethrown
      var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".txt");
      // @none is absent and has no DefaultValue, so this throws, but only after the partial output
      // is written to the file.
      Assert.Throws<TemplateException>(() => TemplateFormatter.Format("b <?insert @none ?>", Xml, file));
      Assert.StartsWith("b ", File.ReadAllText(file));
      File.Delete(file);

      // A foreach with no endforeach is also an error.
      Assert.Throws<TemplateException>(() => TemplateFormatter.Format("<?foreach e ?>x", Xml, (System.Xml.IXmlNamespaceResolver)null));
    }

    [Fact]
    public void InsertOfAnXPathThatSelectsNothingGivesTheDefaultValue() {
      var xml = "<root><e name='Order'>text<p name='Id'/></e></root>";
      // q matches nothing under e, so the default is inserted.
      Assert.Equal("[none]", TemplateFormatter.Format("<?foreach e ?>[<?insert q/@name DefaultValue='none' ?>]<?endforeach ?>", xml, (System.Xml.IXmlNamespaceResolver)null));
    }
  }
}
