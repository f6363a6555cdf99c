using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using Xunit;

namespace FensaFen.Core.Tests {
  public class DynamicTypeTests {
    [Fact]
    public void AnonymousObjectBecomesADynamicTypeThatTheWireCanRebuild() {
      var dynamicObject = DynamicTypeConverter.Convert(new { Id = 7, Name = "Ann" });
      var type = dynamicObject.GetType();
      Assert.True(DynamicTypeInfo.IsDynamicType(type));
      Assert.True(AnonymousFns.IsAnonymousType(type, true));
      Assert.Equal(new object[] { 7, "Ann" }, AnonymousFns.Deconstruct(dynamicObject, false));
      // Construct takes values in property order, as Deconstruct gives them, and the result equals
      // the original object.
      Assert.Equal(dynamicObject, AnonymousFns.Construct(type, 7, "Ann"));

      // the info goes over the wire; the receiving side rebuilds the same shape from it.
      var info = DynamicTypeInfo.FindByDynamicTypeName(type.Name);
      var serializer = new DataContractSerializer(typeof(DynamicTypeInfo));
      var stream = new MemoryStream();
      serializer.WriteObject(stream, info);
      // Rewind so the reader starts at the start of the serialized data.
      stream.Position = 0;
      var received = (DynamicTypeInfo)serializer.ReadObject(stream);
      Assert.Equal(info.DynamicTypeName, received.DynamicTypeName);
      // The rebuilt type is generic over the property types in declaration order: Id gives int,
      // Name gives string.
      Assert.Equal(new[] { typeof(int), typeof(string) }, received.DynamicType.GetGenericArguments());
      Assert.Equal(new[] { "Id", "Name" }, received.Properties.Select(p => p.Name));
    }
  }
}
