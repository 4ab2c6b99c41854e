using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using System.Net; 
using System.Configuration;
using System.Xml.Serialization;
using CRMtoMOMConnector.Config;

namespace CRMtoMOMConnector
{
	/// <summary>
	/// Summary description for ProjectInstaller.
	/// </summary>
	[RunInstaller(true)]
	public class ProjectInstaller : System.Configuration.Install.Installer
	{
		private const string ErrorAlreadyInitialized = "Already initialized.";
		private System.ComponentModel.Container components = null;
		/// <summary>
		/// Flags passed to Uninitialize when a first Cleanup reports the connector still
		/// initialized.
		/// </summary>
		private Proxy.DataChanges m_changeFlags = Proxy.DataChanges.NewAlerts ;

		public ProjectInstaller()

		{
			// This call is required by the Designer.
			InitializeComponent();
		}

		protected override void Dispose( bool disposing )
		{
			if ( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose(disposing);
		}

		#region Component Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
		}
		#endregion

		/// <summary>
		/// Unregisters the connector from the monitoring server before files are removed, using the
		/// settings file that the connector reads and saves its ForwardeeID in.
		/// </summary>
		protected override void OnBeforeUninstall(System.Collections.IDictionary savedState) 
		{
			//Clean Up Security settings on MOM server.

			string ConfigFile_Path_token = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles); 
			string strConfigFile  = ConfigFile_Path_token + @"\MOMCRMConnector\CRMMOMConnectorConfig.xml";
			// Without the settings file there is nothing to unregister, and the method returns
			// without calling the base uninstall step.
			if(File.Exists(strConfigFile))
			{
				AppSettingManager objAppSettingManager = new AppSettingManager(strConfigFile);
				Proxy.ConnectorServiceV2 MOMWebService = new Proxy.ConnectorServiceV2();
				MOMWebService.Url = Connector.CRMMOMConnector.VerifyMOMURL(objAppSettingManager.GetValue("CRMtoMOM", "MOMServerURL"));
				// The call runs as the account doing the uninstall.
				MOMWebService.Credentials = System.Net.CredentialCache.DefaultCredentials;
			
				try 
				{
					MOMWebService.Cleanup(new System.Guid(objAppSettingManager.GetValue("CRMtoMOM","ForwardeeID")));
				}
				catch(Exception rcex)
				{
					// The service refuses Cleanup while the connector is initialized, detected
					// only by this text in the message; the retry uninitializes and cleans up
					// again, and a failure there is not caught here.
					if(rcex.Message.IndexOf(ErrorAlreadyInitialized)>=0)
					{
						//Try to Uninitialize the connector and call Cleanup again.
						MOMWebService.Uninitialize(new System.Guid(objAppSettingManager.GetValue("CRMtoMOM","ForwardeeID")), m_changeFlags);
						MOMWebService.Cleanup(new System.Guid(objAppSettingManager.GetValue("CRMtoMOM","ForwardeeID")));
					}
					else
					{
						CRMtoMOMConnector.Logger.EventViewerLog eventViewer = new Logger.EventViewerLog();
						// Other failures are logged and uninstall continues, so a server that
						// cannot be reached does not block removal.
						eventViewer.Log("CRMMOMConnector Exception at Unregistering the connector : " + rcex.Message);
					}
				}			
			}
			else
			{
				return;
			}
			base.OnBeforeUninstall (savedState);
		}

	}
}
