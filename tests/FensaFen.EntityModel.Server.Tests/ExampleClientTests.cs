/*
 * Runs the example client's Main in this process, with the console output caught in a string, then
 * checks its exit code and printed lines against the shared server.
 */
using System;
using System.IO;
using Xunit;

namespace FensaFen.EntityModel.Server.Tests {
  [Collection("Server")]
  public class ExampleClientTests {
    /// <summary>The example client's whole round trip, behind the licence check, against this process's server.</summary>
    [Fact]
    public void ExampleClientSavesAnOrderAndReadsItBack() {
      var output = new StringWriter();
      var stdout = Console.Out;
      Console.SetOut(output);
      int rc;
      try {
        rc = FensaFen.EntityModel.ExampleClient.Program.Main();
      } finally {
        // This is done in finally, so if Main throws, Console.Out is still put back for the tests
        // that follow.
        Console.SetOut(stdout);
      }
      var text = output.ToString();
      Assert.True(rc == 0, text);
      Assert.Contains("Logged in as Guest - ", text);
      Assert.Contains("3 x product 11, 1 x product 42.", text);
    }
  }
}
