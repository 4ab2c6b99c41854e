namespace MOMCRMConnector
{
	using System;
	using System.Globalization;

	using Microsoft.EnterpriseManagement.Mom.Connector.V2;

	/// <summary>
	/// The MomRegisterer class is used to register the connector to MOM.
	/// </summary>
	public class MomRegisterer
	{
		//Provides information to callers regarding their attempts to call Setup 
		//with the same name as a connector that has already been registered with the Connector Framework.
		private const string ErrorEmptyIDString = "00000000-0000-0000-0000-000000000000";

		/// <summary>Fields</summary>

		//the settings.
		private AppSettingsLoader m_settings;

		//The settings need to communicate.
		private FrameworkBase m_mcf;

		//The tracer
		private Tracer m_tracer;
		
		
		/// <summary>Constructor</summary>
		public MomRegisterer(FrameworkBase mcf, AppSettingsLoader settings, Tracer tracer)
		{
			// The framework proxy and settings are shared with the owning connector, so
			// registration state written here is seen there.
			m_mcf = mcf;
			m_settings = settings;
			m_tracer = tracer; 
		}

		/// <summary>
		///  Register a connector in the MOM Connector Framework or
		///  call the _Register action in the activity responder to
		///  call the Connector Framework to register the connector.
		/// </summary>
		public void Register()
		{
			// Every failure is only logged, so the caller cannot tell that registration failed
			// except from IsRegistered staying false.
			try
			{
				//Test the compatibility with MOM Version
				CheckMcfVersion();

                //Test for existing states
                CheckAvailableResolutionStates();

				//If we are not already registered.
				if (!m_settings.IsRegistered)
				{	
					//Registration
					DoRegistration();	
				
				}//end if (!m_settings.IsRegistered)
				else
				{
					// The constructor checks IsRegistered before calling Register, so this branch
					// is reached only when another caller invokes it.
					m_tracer.Trace("Asked to register the connector, but is already registered !");
				}
				

			}//end try
			catch(Exception exc)
			{
                ErrorManager.LogError(ErrorManager.ErrorType.ERROR, "Error During Registration : " + exc.ToString(), m_tracer);

			}//end catch
			
		}//end public void Register()

		/// <summary>
		///  Unregister a connector in the MOM Connector Framework or
		///  remove the _Register action in the activity responder to
		///  call the Connector Framework to unregister the connector.
		/// </summary>
		/// <param name="connectorID">The connector ID</param>
		public void UnRegister(Guid connectorID)
		{
			// Errors are only traced, and IsRegistered stays true when Cleanup throws.
			try 
			{
				if (m_settings.IsRegistered)
				{
					// IsRegistered is cleared in memory but not saved here.
					m_tracer.Trace("Unregister the connector");
					//Remove the connector MCF registry keys.
					m_mcf.Cleanup(connectorID);

					//Update the settings.
					m_settings.IsRegistered = false;
				}
				else
				{
					m_tracer.Trace("Tried to unregister the connector but it was already unregistered");
				}	
			}
			catch(Exception exc)
			{
				m_tracer.Trace("Error during unregistration of the connector : "+exc.Message);
			}
		}

		/// <summary>
		///  Checks the version of the MOM Connector Framework.
		///  Raises an Exception if not matching with the expected version.
		/// </summary>
		private void CheckMcfVersion( )
		{
			//Version Number is like "3.1.6288.0".
			//Major Version Number (first number) is around 3.
			//Minor Version Number (second number) is around 1.
			//Build Number QFE : 6288
			//Revision 0 
						
			//Get the global config
			GlobalConfig config = m_mcf.GetGlobalConfig();

			//Get the version number.
			string versionNumber = config.Version;

			//Cut using "." to obtain an array of strings
			string[] versionParts = versionNumber.Split('.');

			// Fewer than three dot-separated parts throws IndexOutOfRangeException. The build part
			// is read but never compared.
			string majorVersion = versionParts[0];
			string minorVersion = versionParts[1];
			string build = versionParts[2];

			//Compare the obtained number with the number expect by the connector.
			if (m_settings.SupportedMcfMajorVersion != majorVersion || m_settings.SupportedMcfMinorVersion != minorVersion)
			{
				// Only major and minor are compared as exact strings, so "3.1.6288.0" matches
				// settings "3" and "1" whatever the build.
				throw new Exception("ErrorMcfVersionNotSupported" + config.Version );
			}

		}//end private void CheckMcfVersion(

        /// <summary>
        /// Checks the available resolution states registered in MOM.
        /// Raises an Exception if the connector's resolution state is already in use
        /// </summary>
        private void CheckAvailableResolutionStates() 
        {
            //Get the global config
            GlobalConfig config = m_mcf.GetGlobalConfig();

            //Get the resolution states
            ResolutionState[] resolutionStates = config.ResolutionStates;
            
            // Registration is refused if the configured state number already exists in the
            // framework; the comparison is on invariant-culture text, such as "5" against "5".
            foreach( ResolutionState resolutionState in resolutionStates )
            {
                if (resolutionState.Id.ToString(CultureInfo.InvariantCulture) == m_settings.ResolutionState)
                {
                    // This aborts Register before DoRegistration, so the connector stays
                    // unregistered.
                    throw new Exception("This registration state is already in use : " 
                        + m_settings.ResolutionState);
                }
            }
        }//end method CheckAvailableResolutionStates

		/// <summary>
		/// Performs the registration of the connector in MOM
		/// </summary>
		private void DoRegistration()
		{
			//Convert the ResolutionState from string to byte.
			byte resolutionState = byte.Parse(m_settings.ResolutionState, CultureInfo.InvariantCulture);				
			
			// byte.Parse runs outside this try, so a value such as "300" or "abc" throws
			// OverflowException or FormatException up to Register.
			try
			{
				//Register the connector, get the guid.
				Guid guid = m_mcf.Setup(m_settings.Info, resolutionState);				
				
				//Store the response ID
				string registrationIDString = guid.ToString();
 
				//Check if there is no empty GUID.
				if(registrationIDString != ErrorEmptyIDString)                    
				{
                    // The ID, flag and file save happen together, so later runs skip registration
                    // and reuse this ID.
                    m_settings.McfRegistrationID = registrationIDString;
                    m_settings.IsRegistered = true;
                    m_settings.SaveSettings();
				   
					// An empty GUID from Setup counts as failure, and nothing is stored.
					m_tracer.Trace("Register the connector. Using ID "+ m_settings.McfRegistrationID);
				}
				else
				{
					throw new Exception("Error Empty Guid");
				}
			}
			catch(Exception exc)
			{
                ErrorManager.LogError(ErrorManager.ErrorType.ERROR, "Error During Registration : " + exc.ToString(), m_tracer);
		                			
			}//end try catch
		}//end Do registration


	}//end public class MomRegisterer

} //end namespace MOMCRMConnector
