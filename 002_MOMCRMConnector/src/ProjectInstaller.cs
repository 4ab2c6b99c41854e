namespace MOMCRMConnector
{
	using System;
	using System.ComponentModel;
	using System.Collections;
	using System.Configuration.Install;
	using System.ServiceProcess;
	using Microsoft.EnterpriseManagement.Mom.Connector.V2;
	using Microsoft.Win32;

	/// <summary>
	/// Installs the connector as a Windows service.
	/// </summary>
	[RunInstaller(true)]
	public class ProjectInstaller : System.Configuration.Install.Installer
	{
		/// <summary>
		/// These installers create the service with the name that the service class sets, which
		/// must match for the service to start.
		/// </summary>
		private System.ServiceProcess.ServiceProcessInstaller serviceProcessInstaller1;
		private System.ServiceProcess.ServiceInstaller serviceInstaller1;
		private System.ComponentModel.Container components = null;

        //Message sent by the connector framework when the connector is already initialized.
        //This error is treated and the connector is uninitialized and reinitialized.
        private const string ErrorAlreadyInitialized = "Already initialized.";


        //The kind of alerts to take in account by the connector:
        //  - New alerts
        //  - Updated alerts
        private DataChanges m_changeFlags = DataChanges.NewAlerts | DataChanges.UpdatedAlerts; 
		
		/// <summary>
		/// The service runs under the account the designer fields leave unset here.
		/// </summary>
		public ProjectInstaller()
        {
			InitializeComponent();
		}					

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}
		
		#region Component Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            this.serviceProcessInstaller1 = new System.ServiceProcess.ServiceProcessInstaller();
            this.serviceInstaller1 = new System.ServiceProcess.ServiceInstaller();

            // 
            // serviceProcessInstaller1
            // 
            this.serviceProcessInstaller1.Password = null;
            this.serviceProcessInstaller1.Username = null;

            // 
            // serviceInstaller1
            // 
            this.serviceInstaller1.ServiceName = "MOMCRMConnector";
            this.serviceInstaller1.StartType = System.ServiceProcess.ServiceStartMode.Automatic;

            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] { this.serviceProcessInstaller1, this.serviceInstaller1 });

		}//end private void InitializeComponent()
		#endregion

        /// <summary>
        /// Removes any remaining references to the connector from the Connector framework
        /// </summary>
        protected override void OnBeforeUninstall( IDictionary savedState )
        {
            // Settings are read from the installed configuration, so an unregistered connector
            // with an invalid ID makes new Guid throw before the try.
            AppSettingsLoader settings = new AppSettingsLoader();


            // get access to MCF
            FrameworkWebServiceProxy connectorWebService = new 
                FrameworkWebServiceProxy(settings.McfWebServiceUri);

            try
            {
                // Cleanup removes the framework registration; if it is still initialized, it is
                // uninitialized first and then cleaned up.
                connectorWebService.Cleanup(new Guid(settings.McfRegistrationID));                
            }
            catch (Exception exc)
            {
                // Any other error is only logged, so uninstall goes on and the registration may
                // remain in the framework.
                if ( exc.Message.IndexOf(ErrorAlreadyInitialized) >= 0 )
                {
                    // A failure in this retry is not caught and aborts the uninstall.
                    connectorWebService.Uninitialize( new Guid(settings.McfRegistrationID), m_changeFlags ); 
                    connectorWebService.Cleanup(new Guid(settings.McfRegistrationID));
                }
                else
                {
                    ErrorManager.LogError(ErrorManager.ErrorType.ERROR,
                        "Error at uninstallation, unable to permanently remove the MOM Connector : " + exc.Message);
                }
            }
   
            base.OnBeforeUninstall( savedState );
        }

	}//end public class ProjectInstaller : System.Configuration.Installer
}
