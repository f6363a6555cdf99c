/*
 * Runs the persistence server hosts as separate mono processes and checks that a client
 * PersistenceManager reaches them: the console host over Remoting, the console host from a copied
 * folder whose config says WCF, and the service host under mono-service. Before each start the
 * tests wait until the trace port is free. WaitForPrompt then reads the host's output until its
 * ready line. The tests end a console host by writing an empty line to its input, and kill it in
 * finally if it is still running. Results are checked by reading the database that TestSupport
 * seeds.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace FensaFen.Persistence.Tests {
  /// <summary>
  /// The console host started as its own process from this folder (so it reads the tests' FensaFen.ibconfig:
  /// Remoting on port 9111, the model in this assembly) and a client PersistenceManager that reaches it over
  /// Remoting.
  /// </summary>
  [Collection("Database")]
  public class RemoteHostTests {
    /// <summary>
    /// The host executables and the FensaFen.ibconfig they read are taken from here, and it is also
    /// the hosts' working directory.
    /// </summary>
    private static string BaseDir { get { return AppDomain.CurrentDomain.BaseDirectory; } }

    /// <summary>
    /// The hosts publish their trace on TracePublisher's fixed port 9922, which other test assemblies
    /// may hold for a moment: wait until it is free.
    /// </summary>
    internal static void WaitForTracePort() {
      // A successful connect means something still listens on the port, so sleep and retry; a
      // refused connect throws and means the port is free. After 300 tries (about 30 s plus
      // connect time) the method returns anyway.
      for (int i = 0; i < 300; i++) {
        try {
          using (new System.Net.Sockets.TcpClient("127.0.0.1", 9922)) { }
          Thread.Sleep(100);
        } catch (System.Net.Sockets.SocketException) {
          return;
        }
      }
    }

    internal static Process StartHost(string pExe, string pArguments = "") {
      WaitForTracePort();
      // The executable path is quoted so spaces survive. Input is redirected so the test can send
      // Enter, and output is redirected so WaitForPrompt can read it.
      var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(BaseDir, pExe) + "\" " + pArguments) {
        UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, WorkingDirectory = BaseDir
      };
      return Process.Start(psi);
    }

    /// <summary>Reads the host's output up to its prompt; false if it ends first.</summary>
    internal static bool WaitForPrompt(Process pHost) {
      string line;
      // ReadLine returns null once the host closes its output or exits, which ends the loop with
      // false; it blocks with no timeout while the host is silent.
      while ((line = pHost.StandardOutput.ReadLine()) != null) {
        if (line == "Press <Enter> to end publication.") return true;
      }
      return false;
    }

    private static void WaitForPort(int pPort) {
      // This is the opposite of WaitForTracePort: it returns on the first successful connect,
      // tries up to 100 times 100 ms apart, and returns silently if the port never opens, leaving
      // the failure to the client call.
      for (int i = 0; i < 100; i++) {
        try {
          using (new System.Net.Sockets.TcpClient("127.0.0.1", pPort)) return;
        } catch (System.Net.Sockets.SocketException) {
          Thread.Sleep(100);
        }
      }
    }

    [Fact]
    public void ConsoleHostServesRemotingClientsUntilEnter() {
      TestSupport.CreateSchema();
      using (var host = StartHost("FensaFen.Persistence.Server.ConsoleHost.exe")) {
        try {
          Assert.True(WaitForPrompt(host));
          using (TestSupport.Licensed()) {
            var pm = PersistenceTests.LoggedIn(TestSupport.CompanyA, PersistenceServiceOption.UseRemoteService);
            Assert.True(pm.UsesRemotePersistenceService);
            // The seed gives Beta (Id 2) exactly one order, 12, so this also checks that a
            // navigation loads across the process boundary.
            var beta = pm.GetEntities<Customer>(new EntityQuery(typeof(Customer), Customer.NameEntityColumn, EntityQueryOp.EQ, "Beta")).Single();
            Assert.Equal(new[] { 12 }, beta.Orders.Select(o => o.Id).ToArray());
            beta.Name = "Remote";
            Assert.True(pm.SaveChanges().Ok);
            // The name is read straight from the database, which proves the save went through the
            // host.
            Assert.Equal("Remote", TestSupport.Scalar("select \"Name\" from \"Customer\" where \"Id\" = 2"));
            pm.Logout();
          }
          // An empty line is the Enter the prompt asks for, and the host should then exit with
          // code 0.
          host.StandardInput.WriteLine();
          Assert.True(host.WaitForExit(30000));
          Assert.Equal(0, host.ExitCode);
        } finally {
          // Kills the host after a failed assertion so it does not keep holding its ports for
          // later tests.
          if (!host.HasExited) host.Kill();
        }
      }
    }

    [Fact]
    public void ConsoleHostServesWcfClientsWhenTheSettingsSayWcf() {
      TestSupport.CreateSchema();
      // Copies the whole test folder and rewrites its config to WCF on port 9112 with endpoint
      // PersistenceService, so this host does not use the Remoting settings on port 9111.
      var dir = Path.Combine(Path.GetTempPath(), "wcfhost-" + Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(dir);
      foreach (var file in Directory.GetFiles(BaseDir)) File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
      File.WriteAllText(Path.Combine(dir, "FensaFen.ibconfig"), File.ReadAllText(Path.Combine(BaseDir, "FensaFen.ibconfig"))
        .Replace(">Remoting<", ">WCF<").Replace(">9111<", ">9112<").Replace(">PersistenceServer<", ">PersistenceService<"));
      var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(dir, "FensaFen.Persistence.Server.ConsoleHost.exe") + "\"") {
        UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, WorkingDirectory = dir
      };
      WaitForTracePort();
      using (var host = Process.Start(psi)) {
        try {
          Assert.True(WaitForPrompt(host));
          // The client reads its config from the copied folder so it picks up the same WCF
          // settings; this is reset to null in finally.
          FensaFen.Util.FensaFenConfig.ConfigFileLocation = dir;
          using (TestSupport.Licensed()) {
            // A data source extension of its own, so that this client gets a WCF proxy of its own.
            var pm = new PersistenceManager(true, "wcf", PersistenceServiceOption.UseRemoteService);
            Assert.NotNull(pm.Login(new LoginCredential("user", "password", "domain")));
            pm.SetSubscriberCompanyId(TestSupport.CompanyB);
            // Company B owns only Gamma (Id 3) in the seed, so the unfiltered query returns
            // exactly one row.
            var gamma = pm.GetEntities<Customer>(new EntityQuery(typeof(Customer))).Single();
            gamma.Name = "OverWcf";
            Assert.True(pm.SaveChanges().Ok);
            Assert.Equal("OverWcf", TestSupport.Scalar("select \"Name\" from \"Customer\" where \"Id\" = 3"));
          }
          host.StandardInput.WriteLine();
          Assert.True(host.WaitForExit(10000));
          Assert.Equal(0, host.ExitCode);
        } finally {
          FensaFen.Util.FensaFenConfig.ConfigFileLocation = null;
          if (!host.HasExited) host.Kill();
        }
      }
    }

    [Fact]
    public void TheWcfServiceGivesConcurrentCallersOneServerPerExtension() {
      var service = new FensaFen.Persistence.Wcf.WcfPersistenceService();
      // In each round a Barrier releases eight threads together so their GetPersistenceServer
      // calls overlap. Every round uses a new extension name, "race0" to "race19", so no round
      // finds a server cached by an earlier one.
      for (int round = 0; round < 20; round++) {
        var servers = new IPersistenceServer[8];
        var start = new Barrier(servers.Length);
        var threads = Enumerable.Range(0, servers.Length).Select(i => new Thread(() => {
          start.SignalAndWait();
          servers[i] = service.GetPersistenceServer("race" + round);
        })).ToList();
        threads.ForEach(t => t.Start());
        threads.ForEach(t => t.Join());
        Assert.All(servers, s => Assert.Same(servers[0], s));
      }
    }

    [Fact]
    public void ServiceHostStartsAndStopsUnderMonoService() {
      TestSupport.CreateSchema();
      // The lock file name is unique per run; mono-service writes the service's process id into
      // it, and the test reads it back below.
      var lockFile = Path.Combine(Path.GetTempPath(), "persistence-service-" + Guid.NewGuid().ToString("N") + ".lock");
      WaitForTracePort();
      var start = Process.Start(new ProcessStartInfo("mono-service",
          "-l:\"" + lockFile + "\" -d:\"" + BaseDir + "\" FensaFen.Persistence.Server.ServiceHost.exe") { UseShellExecute = false });
      // The launcher is expected to exit once it has started the service in the background.
      Assert.True(start.WaitForExit(30000));
      int pid = 0;
      try {
        // Polls for up to about 10 s; TryParse leaves pid at 0 while the file is missing, empty or
        // only partly written.
        for (int i = 0; i < 100 && pid == 0; i++) {
          Thread.Sleep(100);
          if (File.Exists(lockFile)) int.TryParse(File.ReadAllText(lockFile).Trim(), out pid);
        }
        Assert.NotEqual(0, pid);
        WaitForPort(9111);
        using (TestSupport.Licensed()) {
          var pm = PersistenceTests.LoggedIn(TestSupport.CompanyB, PersistenceServiceOption.UseRemoteService);
          Assert.Equal("Gamma", pm.GetEntities<Customer>(new EntityQuery(typeof(Customer))).Single().Name);
        }
      } finally {
        // kill with no signal option sends SIGTERM, which lets mono-service stop the service and
        // remove its lock file.
        if (pid != 0) Process.Start("kill", pid.ToString()).WaitForExit();
      }
      // mono-service removes its lock file once the service has stopped.
      for (int i = 0; i < 100 && File.Exists(lockFile); i++) Thread.Sleep(100);
      Assert.False(File.Exists(lockFile));
    }
  }
}
