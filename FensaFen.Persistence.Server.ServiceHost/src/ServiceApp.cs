/*
 * Runs the persistence server as a Windows service. On start it makes the local trace publisher
 * remotable, then starts either the .NET Remoting or the WCF persistence configurator, whichever
 * the configuration names. On stop it stops the same one and forces a garbage collection.
 */
using System;
using System.ServiceProcess;

using FensaFen.Util;

namespace FensaFen.Persistence.Server {
  public class ServiceApp : ServiceBase {
    private System.ComponentModel.Container components;

    public ServiceApp() {
      InitializeComponent();
      this.CanStop = true;
      this.CanPauseAndContinue = true;
      this.AutoLog = true;
    }

    private static void Main() {
      // Run hands this single instance to the service control manager and blocks until the service
      // ends.
      ServiceApp.Run(new ServiceBase[] { new ServiceApp() });
    }

    protected override void OnStart(string[] args) {
      TracePublisher.LocalInstance.MakeRemotable();
      // There is no default case, so any other configured technology starts nothing.
      switch (FensaFenConfig.Instance.Remoting.CommunicationsTechnology) {
        case CommunicationsTechnology.DotNet: 
          PersistenceServiceConfigurator.Start(false);
          break;
        case CommunicationsTechnology.WCF: 
          WcfPersistenceServiceConfiguratorWrapper.Start(false);
          break;
      }
    }

    protected override void OnStop() {
      // The configuration is read again here, so the choice matches OnStart only while the setting
      // is unchanged.
      switch (FensaFenConfig.Instance.Remoting.CommunicationsTechnology) {
        case CommunicationsTechnology.DotNet: 
          PersistenceServiceConfigurator.Stop();
          break;
        case CommunicationsTechnology.WCF: 
          WcfPersistenceServiceConfiguratorWrapper.Stop();
          break;
      }
      // Waiting for pending finalizers lets objects released by the stop finish their cleanup
      // before OnStop returns.
      GC.Collect();
      GC.WaitForPendingFinalizers();
    }

    private void InitializeComponent() {
      this.components = new System.ComponentModel.Container();
      this.ServiceName = "ServiceApp";
    }

    protected override void Dispose(bool disposing) {
      if (disposing) {
        if (components != null)
          components.Dispose();
      }
      base.Dispose(disposing);
    }
  }
}
