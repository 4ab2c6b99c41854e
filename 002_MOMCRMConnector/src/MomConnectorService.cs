namespace MOMCRMConnector
{
	using System;
	using System.ServiceProcess;
	using System.ComponentModel;
	using Microsoft.EnterpriseManagement.Mom.Connector.V2;



    /// <summary>
    /// This class implements the MOM connector as a Windows Service.
    /// </summary>
    public class MomConnectorService : System.ServiceProcess.ServiceBase
    {
        #region Fields

        //The connector
        private MomConnector m_momConnector;

        //The settings
        private AppSettingsLoader m_settings;

        //The designer components
        private System.ComponentModel.Container components = null;

        #endregion

        #region Constructor

        /// <summary>
        /// The constructor only sets the service name; settings and the connector are created in
        /// OnStart, where errors can be logged.
        /// </summary>
        public MomConnectorService()
        {
            // This call is required by the Windows.Forms Designer.
            InitializeComponent();
        }

        #endregion

        #region Main method

        /// <summary>
        /// The main entry point for the process
        /// </summary>

        static void Main()
        {
            System.ServiceProcess.ServiceBase[] ServicesToRun;

            // This process hosts exactly one service.
            ServicesToRun = new System.ServiceProcess.ServiceBase[] { new MomConnectorService() };

            System.ServiceProcess.ServiceBase.Run(ServicesToRun);
        }

        #endregion

        #region Methods

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = "MOMCRMConnector";
            this.CanPauseAndContinue = true;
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

        /// <summary>
        /// Starts the service
        /// </summary>
        /// <param name="args"></param>
        protected override void OnStart(string[] args)
        {		
            // Initialization must come before StartMonitoring, because StartMonitoring refuses to
            // enable the timer unless IsInitialized is set.
            try
            {
                // Initialize settings
                m_settings = new AppSettingsLoader();
                // Initialize Connector
                m_momConnector = new MomConnector(m_settings);
                // Initialize Service
                m_momConnector.InitializeConnector();

                // Start the monitoring on our events.
                m_momConnector.StartMonitoring();
            }
            catch(Exception exc)
            {
                // Rethrowing makes the Service Control Manager report the start as failed.
                ErrorManager.LogError(ErrorManager.ErrorType.ERROR, 
                    "Cannot start the monitoring : " + exc.Message);

                //Raise the exception upper in the call stack
                throw exc;
            }
        }//end protected override void OnStart(string[] args)

        /// <summary>
        /// Stops the service
        /// </summary>
        protected override void OnStop()
        {
            // If OnStart failed before the connector was created, m_momConnector is null and this
            // call throws.
            try
            {
                // Stop the monitoring.
                m_momConnector.StopMonitoring();

                // Uninitialize the MomConnector
                m_momConnector.UninitializeConnector();
            }
            catch(Exception exc)
            {
                // A failure here is logged and rethrown, and the settings may keep IsInitialized
                // as true.
                ErrorManager.LogError(ErrorManager.ErrorType.ERROR, 
                    "Cannot stop the monitoring : " + exc.Message);

                //Raise the exception upper in the call stack
                throw exc;
            }

        }//end protected override void OnStop()

        /// <summary>
        /// Pauses the service
        /// </summary>
        protected override void OnPause()
        {		
            // Pause only stops the timer. The framework session stays initialized, so OnContinue
            // can resume it.
            try
            {
 		        // Stop the monitoring.
                m_momConnector.StopMonitoring();
			}
			catch(Exception exc)
            {	
                ErrorManager.LogError(ErrorManager.ErrorType.ERROR, 
                    "Cannot pause the monitoring : " + exc.Message);

                //Raise the exception upper in the call stack
                throw exc;
            }

        }//end protected override void OnPause()

        /// <summary>
        /// Resumes the service
        /// </summary>
        protected override void OnContinue()
        {		
            // StartMonitoring checks registration and initialization again and logs an error
            // rather than throwing when either is missing.
            try
            {
                // Start the monitoring.
                m_momConnector.StartMonitoring();
			}
			catch (Exception exc)
            {
				ErrorManager.LogError(ErrorManager.ErrorType.ERROR, 
                    "Cannot resume the monitoring : " + exc.Message);

				//Raise the exception upper in the call stack
				throw exc;
			}

        }//end protected override void OnContinue()

        #endregion
    }//end public class MomConnectorService
}
