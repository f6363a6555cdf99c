using System;
using Xunit;
namespace FensaFen.Persistence.Tests {
  [Collection("Database")]
  public class Scratch {
    [Fact]
    public void Dbg() {
      TestSupport.CreateSchema();
      var fa = new log4net.Appender.FileAppender { File = "/tmp/dbglog.txt", AppendToFile = false, Layout = new log4net.Layout.PatternLayout("%level %logger - %message%newline%exception") }; fa.ActivateOptions(); log4net.Config.BasicConfigurator.Configure(fa);
      try {
        var pm = new PersistenceManager(true, null, PersistenceServiceOption.UseLocalService);
        pm.Login(new LoginCredential("u", "p", "d"));
        pm.SetSubscriberCompanyId(TestSupport.CompanyA);
        var q = new EntityQuery(typeof(Customer), Customer.NameEntityColumn, EntityQueryOp.StartsWith, "A");
        var c = pm.GetEntities<Customer>(q);
        System.IO.File.WriteAllText("/tmp/dbg.txt", "OK " + c.Count);
      } catch (Exception e) {
        var s = "";
        for (var x = e; x != null; x = x.InnerException) s += x.GetType() + ": " + x.Message + "\n" + x.StackTrace + "\n-----\n";
        System.IO.File.WriteAllText("/tmp/dbg.txt", s);
      }
    }
  }
}
