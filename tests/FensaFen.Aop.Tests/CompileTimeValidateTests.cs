using FensaFen.Aop;
using Xunit;

namespace FensaFen.Aop.Tests {

  [ProvideEntityAspect]
  public class Product {
    public string Name { get; set; }
  }

  [ProvideEntityAspect]
  public class ShortNamed {
    public string AAA { get; set; }
  }

  [ProvideEntityAspect]
  public class SpecialProduct : Product {
    public string Grade { get; set; }
  }

  public class CompileTimeValidateTests {

    [Fact]
    public void RejectsNamesSortingBeforeAAAA_AndASecondMarkedClassInAHierarchy() {
      var aspect = new ProvideEntityAspect();
      Assert.True(aspect.CompileTimeValidate(typeof(Product)));
      // Its property AAA sorts before AAAA, so validation fails.
      Assert.False(aspect.CompileTimeValidate(typeof(ShortNamed)));
      // Its base class Product also carries the aspect.
      Assert.False(aspect.CompileTimeValidate(typeof(SpecialProduct)));
    }
  }
}
