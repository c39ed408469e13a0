using System.ComponentModel;
using System.ServiceProcess;

namespace DallaLia {
  [RunInstaller(true)]
  public class Installer : System.Configuration.Install.Installer {
    private System.ComponentModel.IContainer components = null;

    public Installer () {
      InitializeComponent();

      // BEGIN: [new in 2.0.0000 for ITG00002092]

      ServiceProcessInstaller spi = new ServiceProcessInstaller();
      ServiceInstaller si = new ServiceInstaller();
      // The service runs as LocalSystem, so the account name and password are left unset.
      spi.Account = ServiceAccount.LocalSystem;
      spi.Username = null;  // use default
      spi.Password = null;  // use default
      // The service name must stay the same across versions, because uninstall and upgrade
      // identify the service by it.
      si.ServiceName = "draleRexDallaLia";
      si.DisplayName = "draleRex CALVEZA Connectivity Service";
      si.Description = "Provides external interfaces to / from draleRex CALVEZA applications";
      si.StartType = ServiceStartMode.Automatic;
      // Delayed start only applies together with the Automatic start type.
      si.DelayedAutoStart = true;   // delayed start (improve startup use/fault issues) for ITG00003204
      // Both installers must be added for the service to register.
      this.Installers.Add(spi);
      this.Installers.Add(si);

      // END: [new in 2.0.0000 for ITG00002092]
    }

    /// <summary>
    /// Clean up any resources being used.
    /// </summary>
    protected override void Dispose(bool disposing) {
      if (disposing && (components != null)) {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    #region Component Designer generated code

    /// <summary>
    /// Required method for Designer support - do not modify
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent() {
      this.components = new System.ComponentModel.Container();
    }

    #endregion
  }
}
