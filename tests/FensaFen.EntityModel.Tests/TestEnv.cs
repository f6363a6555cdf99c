using System;
using FensaFen.Core;
using FensaFen.Core.Composition;
using FensaFen.Tests;

namespace FensaFen.EntityModel.Tests {
  /// <summary>
  /// Starts Core (configuration and composition, whose start runs the licence check), then puts the
  /// licence state a passed check leaves (test-only helper), and builds cache-only managers.
  /// </summary>
  internal static class TestEnv {
    static TestEnv() {
      var config = FensaFenConfig.Instance;
      var host = CompositionHost.Instance;
      LicenseState.SetLicensed();
    }

    public static EntityManager NewManager() {
      var em = new EntityManager(false);
      em.DefaultQueryStrategy = QueryStrategy.CacheOnly;
      return em;
    }
  }
}
