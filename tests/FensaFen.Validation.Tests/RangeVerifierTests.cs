using System;
using System.Linq;
using FensaFen.Validation;
using Xunit;

namespace FensaFen.Validation.Tests {

  public class Shipment {
    public int Qty { get; set; }
    public DateTime When { get; set; }
  }

  public class RangeVerifierTests {

    [Fact]
    public void SingleExclusiveBounds_RejectTheEndpoint_WithTheBoundInTheMessage() {
      var engine = new VerifierEngine();
      var start = new DateTime(2020, 1, 1);
      // Only an upper bound of 10 on Qty and a lower bound of start on When, both exclusive: 9 and
      // start+1 day pass, while 10 and start fail.
      engine.AddVerifier(new Int32RangeVerifier(typeof(Shipment), "Qty", false, null, true, 10, false));
      engine.AddVerifier(new DateTimeRangeVerifier(typeof(Shipment), "When", false, start, false, null, true));
      var shipment = new Shipment();

      Assert.True(engine.ExecuteBeforeSet(shipment, "Qty", 9).Ok);
      var qty = engine.ExecuteBeforeSet(shipment, "Qty", 10).Errors.Single();
      Assert.Equal("Qty must be less than 10 exclusively", qty.Message);

      Assert.True(engine.ExecuteBeforeSet(shipment, "When", start.AddDays(1)).Ok);
      var when = engine.ExecuteBeforeSet(shipment, "When", start).Errors.Single();
      // The date is in the message in the current culture's short format, hence {0:d}.
      Assert.Equal(string.Format("When must be a date after {0:d} exclusively", start), when.Message);
    }
  }
}
