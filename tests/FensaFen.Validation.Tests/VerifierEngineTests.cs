using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.Linq;
using FensaFen.Core.Composition;
using FensaFen.Validation;
using Xunit;

namespace FensaFen.Validation.Tests {

  public class Order {
    [Int32RangeVerifier(MinValue = 1, MaxValue = 10)]
    public int Quantity { get; set; }

    [StringLengthVerifier(MaxValue = 5)]
    public string Code { get; set; }

    [RequiredValueVerifier]
    public string Customer { get; set; }

    [RegexVerifier("", @"^\d{5}$")]
    public string Zip { get; set; }

    public decimal Price { get; set; }
  }

  /// <summary>Found by the engine as an IVerifierProvider export (FensaFen.* assemblies are not probed, so
  /// the test adds its own assembly to the CompositionHost as an application would add a catalog).</summary>
  public class OrderVerifierProvider : IVerifierProvider {
    public IEnumerable<Verifier> GetVerifiers(object verifierProviderContext) {
      yield return new DelegateVerifier<Order>("Price must be positive",
        (o, tc, vc) => new VerifierResult(o.Price > 0));
    }
  }

  public class VerifierEngineTests {

    [Fact]
    public void Validation_AttributesAndProvider_ExecuteAndBeforeSet() {
      // Without this catalog, OrderVerifierProvider is not found and the Price rule never runs.
      CompositionHost.Add(new AssemblyCatalog(typeof(OrderVerifierProvider).Assembly));
      var engine = new VerifierEngine();
      // Each property breaks exactly one rule, which gives five errors.
      var order = new Order { Quantity = 20, Code = "TOOLONG", Customer = null, Zip = "12a", Price = 0 };

      var errors = engine.Execute(order).Errors.Select(r => r.Message).ToList();

      Assert.Contains("Quantity must be greater than or equal to 1 and Quantity must be less than or equal to 10", errors);
      Assert.Contains("Code must be a String or array type with a maximum length of '5'", errors);
      Assert.Contains("The Customer field is required.", errors);
      Assert.Contains("Invalid Zip format. Must be in the form of \"Zip\"", errors);
      Assert.Contains("Price must be positive", errors);
      Assert.Equal(5, errors.Count);

      var good = new Order { Quantity = 3, Code = "AB", Customer = "Ann", Zip = "12345", Price = 1 };
      Assert.True(engine.Execute(good).Ok);
      // The proposed value is checked against the range 1..10: 5 passes and 11 fails.
      Assert.True(engine.ExecuteBeforeSet(good, "Quantity", 5).Ok);
      Assert.True(engine.ExecuteBeforeSet(good, "Quantity", 11).HasErrors);
    }
  }
}
