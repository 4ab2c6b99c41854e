namespace MOMCRMConnector
{
	using System;
	using Microsoft.Win32;
	using System.Threading;
	using System.Diagnostics;
	using System.Timers;
	using System.ServiceProcess;
	using System.Configuration.Install;

	using Microsoft.EnterpriseManagement.Mom.Connector.V2;
	using System.Web.Services.Protocols;

	/// <summary>
	/// The MomConnector class is the class that handles all the logic of the webservice.
	/// It initializes, registers, and checks for new alerts.
	/// </summary>
	public class MomConnector 
	{
        //Message sent by the connector framework when the connector is already initialized.
        //This error is treated and the connector is uninitialized and reinitialized.
        private const string ErrorAlreadyInitialized = "Already initialized.";

        //Message send by the connector framework when the forwardee ID is invalid.
        private const string ErrorForwardeeIDInvalid = "Forwardee id: 00000000-0000-0000-0000-000000000000 is invalid.";

		/// <summary>Fields</summary>

		//The timer that launches the connector
		private System.Timers.Timer m_timer;
		
		//The settings stored in web.config
		private AppSettingsLoader m_settings;

		//Stores the data used for communicating with the MOM webservice
		private FrameworkWebServiceProxy m_connectorWebService;

        //Forwards the alerts to the target systems
        private CrmForwarder m_crmForwarder;
        

		//The registerer
		private MomRegisterer m_registerer;

		//The tracer.
		private Tracer m_tracer;	

		//Whether the monitoring is on: a poll that runs while it is stopped does not re-enable the timer.
		private bool m_monitoring = false;

		//The kind of alerts to take in account by the connector:
		//  - New alerts
		//  - Updated alerts
		private DataChanges m_changeFlags = DataChanges.NewAlerts|DataChanges.UpdatedAlerts; 

		/// <summary>Constructor</summary>
		public MomConnector(AppSettingsLoader settings)
		{
			// Any failure here is logged and rethrown, so a partly built connector never reaches
			// InitializeConnector or StartMonitoring.
			try
			{				
				//Store the settings
				m_settings = settings;
				
				//Initialize a new tracer.
				m_tracer = new Tracer(m_settings);
				
				//Intialize the timer.
				m_timer = new System.Timers.Timer(m_settings.UpdateInterval);
				// The handler runs on a thread-pool thread, so the tracer and settings are reached
				// from more than one thread.
				m_timer.Elapsed += new ElapsedEventHandler(this.OnTimer);
				// The timer stays off until StartMonitoring, so no poll runs before the connector
				// framework is initialized.
				m_timer.Enabled = false;

				//Intialize the web service proxy.
				m_connectorWebService = new FrameworkWebServiceProxy(m_settings.McfWebServiceUri);

				//Initialize the registerer.
				m_registerer = new MomRegisterer(m_connectorWebService, m_settings, m_tracer);

				//If the connector is not yet registered.
				if(!m_settings.IsRegistered)
				{	
					//Register the connector to MOM.
					m_registerer.Register();
				}						

				//Initialize the forwarder
				m_crmForwarder = new CrmForwarder(m_connectorWebService, m_settings ,m_tracer);
			}
			catch(Exception exc)
			{
				// The tracer is built first, so a failure in its constructor leaves it null and
				// the error is logged without it.
				if(m_tracer!=null)
				{
					ErrorManager.LogError(ErrorManager.ErrorType.ERROR,
                        "Error, the service cannot start : " + exc.Message, m_tracer);
				}
				else
				{
					ErrorManager.LogError(ErrorManager.ErrorType.ERROR,
                        "Error, the service cannot start : " + exc.Message);
				}
				
				//Raise the exception upper in the call stack.
				throw exc;
			}			

			
		}//end public MomConnector(AppSettingsLoader)
		
		//Destructor
		~MomConnector()
		{
			//A constructor that failed before the proxy was made leaves nothing to stop.
			if (m_connectorWebService == null)
				return;

			//Stop the monitoring.
			StopMonitoring();	

			//If the connector is initialized.
			if (m_settings.IsInitialized)
			{
				// This finalizer calls the web service during garbage collection, after the timer
				// has been disabled.
				UninitializeConnector();
			}//end if (m_settings.IsInitialized)


		}//end ~MomConnector

		/// <summary>
		///  Intialize the connector (called by the setup or on connector startup)
		/// </summary>
		public void InitializeConnector()
		{
			// The IsInitialized flag in the settings guards against a second Initialize call on
			// the framework.
			if (m_settings.IsInitialized == false)
			{
				try
				{
					//Initialize the connector framework, sending the registration ID previously created.
					m_tracer.Trace("Initialize the Connector");
					// The flag is set only after Initialize succeeds, so a failure here leaves the
					// settings showing an uninitialized connector.
					m_connectorWebService.Initialize(new Guid(m_settings.McfRegistrationID), m_changeFlags);
                    m_settings.IsInitialized = true;
					
					//Set the bookmark to track the last evaluated alerts.
					m_connectorWebService.SetBookmark(new Guid(m_settings.McfRegistrationID), m_changeFlags, m_settings.LastExecutionDate);	
				}
				catch (SoapException exc)
				{
					// The framework reports this case only through the SOAP message text, so a
					// change in that text sends it to the generic error branch.
					if ( exc.Message.IndexOf(ErrorAlreadyInitialized) >= 0 )
					{
						m_tracer.Trace("Connector was already initilized, so uninitialize and reinitialize the Connector");
						// The old session is dropped before initializing again, then the bookmark
						// is restored from the last saved execution date.
						m_connectorWebService.Uninitialize(new Guid(m_settings.McfRegistrationID), m_changeFlags);
						m_connectorWebService.Initialize(new Guid(m_settings.McfRegistrationID), m_changeFlags);
                        m_settings.IsInitialized = true;
						m_connectorWebService.SetBookmark(new Guid(m_settings.McfRegistrationID), m_changeFlags, m_settings.LastExecutionDate);
					}
					else if ( exc.Message.IndexOf(ErrorForwardeeIDInvalid) >= 0 )
					{
                        // Both branches log and rethrow, so OnStart fails and the service does not
                        // start.
                        ErrorManager.LogError(ErrorManager.ErrorType.ERROR,
                            "Error, invalid ID while initializing connector: " + exc.ToString(), m_tracer);
						throw;
					}
					else
					{
						ErrorManager.LogError(ErrorManager.ErrorType.ERROR,
                            "Error during initialization: " + exc.ToString(), m_tracer);
						throw;
					}
				}
			}
			else
			{
				// This branch only logs; StartMonitoring still runs afterwards because the flag
				// already reads as initialized.
				m_tracer.Trace("A call to initialize has been performed, but the connector was " +
					"already initialized");

				ErrorManager.LogError(ErrorManager.ErrorType.ERROR,
                    "Error, the service cannot start because already initilized. " + 
					"An error has occured at last uninitilization.");
			}

		}//end public void InitializeConnector()

		/// <summary>
		///  Uninitialize the connector (called on connector stop)
		/// </summary>
		public void UninitializeConnector()
		{
            //Stop the monitoring.
            StopMonitoring();

            // If Uninitialize throws, the flag stays true and the next InitializeConnector call
            // takes the already-initialized branch.
            if (m_settings.IsInitialized)
			{
				m_tracer.Trace("Uninitialize the connector");
				
				//Uninitialize the connector.
				m_connectorWebService.Uninitialize(new Guid(m_settings.McfRegistrationID), m_changeFlags);
			
                //Uninit. the connector.
                m_settings.IsInitialized = false;
            }
			else
			{
				m_tracer.Trace("A call to Uninitialize has been performed, but the " +
					"connector was already uninitialized."); 
			}

		}//end public void UninitializeConnector()

		/// <summary>
		///  Launch periodically the check of alerts
		/// </summary>
		public void StartMonitoring()
		{
			m_tracer.Trace("Start the Monitoring");
			//If the connector is correctly registered in MOM.
			if (m_settings.IsRegistered)
			{
				//If the connector is initialized.
				if (m_settings.IsInitialized)
				{
					m_monitoring = true;
					// Enabling a running timer again is harmless, so this check only decides
					// whether to log the INFO message.
					if(!m_timer.Enabled)
					{
						m_timer.Enabled = true;
					}
					else
					{
						 ErrorManager.LogError(ErrorManager.ErrorType.INFO,"The service is already started.", m_tracer);
					}
				}//end if (m_settings.IsInitialized)
				else
				{
					ErrorManager.LogError(ErrorManager.ErrorType.ERROR, 
                        "Error, the service cannot start, because the Connector is not initialized.", m_tracer);
				}//end else

			}//end if (m_settings.IsRegistered)
			else
			{
				ErrorManager.LogError(ErrorManager.ErrorType.ERROR, 
                    "Error, the service cannot start, because the Connector is not registered correctly", m_tracer);
			}//end else


		}//end public void StartMonitoring()

		/// <summary>
		///  Stop periodically checking for new/updated alerts.
		/// </summary>
		public void StopMonitoring()
		{			
			//Stop the monitoring			
			m_monitoring = false;
			if(m_timer.Enabled == true)
			{			
				// StopMonitoring is idempotent, so the destructor, OnStop and
				// UninitializeConnector can each call it.
				m_tracer.Trace("Stop the Monitoring");
                m_timer.Enabled = false;
			}

            

		}//end public void StopMonitoring( )

		/// <summary>
		///  Gets new events and sends the data to the handler
		/// </summary>
		public void OnTimer(object sender, ElapsedEventArgs e)
		{
            // disable timer until this method exits
            m_timer.Enabled = false;
            
			// The timer is re-enabled even after an error, so one failed poll does not stop
			// monitoring. A failed poll keeps the old bookmark.
			try
			{
				// The timestamp is taken before GetData, so alerts changed during processing are
				// fetched again on the next run rather than lost.
				m_tracer.Trace("Pooling... Get the data");

				// save time before processing alerts
				//  (this will be used for next time)
				DateTime newLastEvaluatedDate = DateTime.Now;

				//Get the new / updated alerts.
                // We limit to 100 alerts at the same time, to prevent from overloading CRM
				Data monitoredData = m_connectorWebService.GetData(new Guid(m_settings.McfRegistrationID), m_changeFlags,100);
                
                //if there are new/updated alerts
				ForwardAlerts(monitoredData);

				//Store the last evaluated date and time 
				//  = the moment before processing alerts.
				m_settings.LastExecutionDate = newLastEvaluatedDate;
                // Settings are saved only after ForwardAlerts returns, so a forwarding failure
                // skips the save and leaves the old bookmark date.
                m_settings.SaveSettings();
            }
			catch (Exception exc)
			{
				ErrorManager.LogError(ErrorManager.ErrorType.WARNING ,
                    "Error while getting the alerts : " + exc.Message, m_tracer);
			}

            // reenable timer, unless the monitoring was stopped during this poll
            m_timer.Enabled = m_monitoring;

		}//end public void OnTimer(object sender, ElapsedEventArgs e)

		/// <summary>
		///  Forwards the alerts to CRM.
		///  New alerts are transferred to Microsoft Dynamics CRM,
		///  Modified alerts are updated
		/// </summary>
		public void ForwardAlerts(Data alerts)
		{
			// If the flags are not set, the batch is traced and dropped while OnTimer still saves
			// the new date.
			if (m_settings.IsRegistered  && m_settings.IsInitialized)
			{
				// A null NewAlerts or UpdatedAlerts array throws here, and OnTimer logs that as a
				// warning.
				try
				{
					//Send the new alerts
					if (alerts.NewAlerts.Length > 0 )
					{
					   m_tracer.Trace("New alerts found !");
					   					   
					   // New alerts are forwarded before updated ones, so an update to an alert in
					   // the same batch meets an existing CRM record.
					   m_crmForwarder.ForwardNewAlerts(alerts.NewAlerts);
					}

					//Send the updated alerts
					if (alerts.UpdatedAlerts.Length > 0)
					{
					   m_tracer.Trace("Updated alerts found !");
					   m_crmForwarder.ForwardUpdatedAlerts(alerts.UpdatedAlerts);
					}
				}
				catch (Exception exc)
				{					
					// The error is traced here and rethrown, so OnTimer skips saving the bookmark.
					m_tracer.Trace("Error while checking new alerts" + exc.ToString());
					//Raise the exception upper in the call stack
					throw;
				}

				
			}//end if m_settings.
			else
			{
				m_tracer.Trace("Error not registered or initialized");
			}

		}//end public void ForwardAlerts()

	}//end public class MomConnector

} //end namespace MOMCRMConnector
