using System.Linq;
using FensaFen.Validation;
using Xunit;

namespace FensaFen.Validation.Tests {

  public class Parcel {
    public int Weight { get; set; }
  }

  public class Item {
    public string Name { get; set; }
  }

  public class Part : Item {
    public string Code { get; set; }
  }

  public class SparePart : Part {
  }

  public class VerifierLifecycleTests {

    [Fact]
    public void Clear_RemovesEveryVerifier() {
      var engine = new VerifierEngine();
      engine.AddVerifier(new DelegateVerifier<Parcel>("Too heavy", (p, tc, vc) => new VerifierResult(p.Weight < 10)));
      engine.AddVerifier(new DelegateVerifier<Parcel>("Too light", (p, tc, vc) => new VerifierResult(p.Weight > 0)));

      // Without Clear, Weight 20 would fail "Too heavy".
      engine.Clear();

      Assert.Empty(engine.GetVerifiers());
      Assert.True(engine.Execute(new Parcel { Weight = 20 }).Ok);
    }

    [Fact]
    public void RemoveTrigger_OnAttachedVerifier_StopsItFiring() {
      var engine = new VerifierEngine();
      // The rule reads the proposed value from ExecuteBeforeSet, not parcel.Weight, which stays 0.
      var verifier = new DelegateVerifier<Parcel>("Too heavy", (p, tc, vc) => new VerifierResult((int)tc.ProposedValue < 10));
      verifier.AddTrigger("Weight");
      engine.AddVerifier(verifier);
      var parcel = new Parcel();
      Assert.Single(engine.ExecuteBeforeSet(parcel, "Weight", 20).Errors);

      // The trigger is removed after the verifier is already in the engine, and that still takes
      // effect.
      verifier.RemoveTrigger("Weight");

      Assert.True(engine.ExecuteBeforeSet(parcel, "Weight", 20).Ok);
    }

    [Fact]
    public void VerifierWithTriggerOnBaseType_RunsOnceForSubtype() {
      var engine = new VerifierEngine();
      var verifier = new DelegateVerifier<Part>("Name is required", (p, tc, vc) => new VerifierResult(p.Name != null));
      // The trigger is on Item.Name, while SparePart derives from Part and Item.
      verifier.AddTrigger(new TriggerLink(new TriggerItem(typeof(Item), "Name"), o => o, false));
      engine.AddVerifier(verifier);

      var errors = engine.Execute(new SparePart()).Errors.ToList();

      // One error shows that walking the type chain does not run the verifier twice.
      Assert.Single(errors);
    }
  }
}
