/*
 * Checks that With, which moves a stored procedure query to another manager, carries over its data
 * source key name and command timeout.
 */
using System;
using Xunit;

namespace FensaFen.EntityModel.Tests {
  public class StoredProcQueryTests {

    [Fact]
    public void AStoredProcQueryMovedToAnotherManagerKeepsItsDataSourceAndTimeout() {
      var query = new StoredProcQuery(typeof(int), "CountOrders") { DataSourceKeyName = "Archive", CommandTimeout = 90 };
      var moved = query.With(TestEnv.NewManager());
      Assert.Equal("Archive", moved.DataSourceKeyName);
      Assert.Equal(90, moved.CommandTimeout);
    }
  }
}
