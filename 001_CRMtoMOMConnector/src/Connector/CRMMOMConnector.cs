/*
 * Mirrors CRM changes onto MOM alerts: from an object's type code, ID and XML it finds the parent
 * incident and, when that incident's case origin equals the configured connector origin, sends an
 * alert update keyed by the incident ID. The constructor runs setup in a fixed order (logger,
 * settings file, CRM identity and service URL, MOM connection), each step using fields the earlier
 * ones stored. A caller then invokes PostCreate, PostUpdate or PostDelete, which dispatch by type
 * code to incident, note or activity handlers. Handlers log and rethrow their own errors, but only
 * log when MOM reports a failed alert.
 */
using System;
using System.Net;
using System.Xml;
using Microsoft.Win32;

using System.IO;

using System.Web.Services.Protocols;
using System.EnterpriseServices;

//CRM Actions
using Microsoft.Crm.Platform.Proxy;

//MOMCRMConnectorProject
using CRMtoMOMConnector.Config; 
using CRMtoMOMConnector.Logger;
using CRMtoMOMConnector.Proxy;
using CRMtoMOMConnector.Facades;

namespace CRMtoMOMConnector.Connector
{
	public partial class CRMMOMConnector 
	{
		//Connector
		AppSettingManager connectorSettingManager;
		MultiLogger logger;
		EventViewerLog eventViewer;

		/// <summary>
		/// WhoAmI result from InitCRM, passed as the caller identity to every CRM Retrieve in this
		/// class except getNoteByID.
		/// </summary>
		CUserAuth userAuth;
		/// <summary>
		/// Base URL of the CRM services; empty until InitCRM runs, so every helper that appends a
		/// .srf page depends on InitCRM having succeeded.
		/// </summary>
		string strDir = "";

		//Context
		int ObjectType;
		string ObjectId;
		string OrigObjectXml;
		
		//MOM
		MOMConnector momConnector;
		/// <summary>
		/// ForwardeeID read from settings; InitMOM and the finalizer both write it back to the
		/// file.
		/// </summary>
		string registrationGuid;
		
		/// <summary>
		/// All setup happens here, so a failure in any init step surfaces as an exception from the
		/// constructor and no instance is returned.
		/// </summary>
		public CRMMOMConnector(int _ObjectType, string _ObjectId, string _OrigObjectXml)
		{
			ObjectType = _ObjectType;
			ObjectId = _ObjectId;
			OrigObjectXml = _OrigObjectXml;
			ObjectInitialisation ();
		}
		/// <summary>
		/// When the object is finalized, the forwardee ID that InitMOM read is written back to the
		/// settings file; a failure is dropped, as the finalizer thread has no caller to take it.
		/// </summary>
		~CRMMOMConnector()
		{
			try
			{
				if (connectorSettingManager != null && registrationGuid != null)
					connectorSettingManager.SetValue("CRMtoMOM", registrationGuid ,"ForwardeeID");
			}
			catch
			{}
		}
		/// <summary>
		/// Called once from the constructor; every init failure is rethrown with this method's
		/// prefix, after logging when a logger exists.
		/// </summary>
		private void ObjectInitialisation()
		{
			try
			{			
				// If InitLogger itself throws, the catch below has no logger to log to.
				InitLogger();

				logger.Log("Begin Initialization");
				
				// Order matters: settings must exist before InitCRM and InitMOM read them, and
				// InitCRM sets strDir and userAuth before any CRM lookup.
				InitFileSetting();
				InitCRM();
				InitMOM();

				logger.Log("End Initialization");
				logger.Log("");
			}
			catch(Exception ex)
			{
				if (logger != null)
					logger.Log("CRMtoMOMConnector.ObjectInitialisation() Exception :" + ex.Message);
				throw new Exception("CRMtoMOMConnector.ObjectInitialisation() Exception :" + ex.Message);					 
			}
		}

		private void InitFileSetting()
		{
			// Settings always come from a fixed MOMCRMConnector folder under Program Files; a
			// missing file aborts initialization.
			string exeSettingsPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + "\\MOMCRMConnector\\CRMMOMConnectorConfig.xml";

			if (File.Exists(exeSettingsPath))  
			{
				connectorSettingManager = new AppSettingManager(exeSettingsPath);
				logger.Log("FileSettingManagerCreated");
			}
			else 
			{
				throw new Exception("CRMtoMOMConnector.InitFileSetting() error: Setting file could not be found");				
			}
		}		
		/// <summary>
		/// Builds the event-log sink and a multi-sink logger, then adds a text log file only when
		/// tracing is switched on in the registry.
		/// </summary>
		private void InitLogger()
		{
			try
			{
				eventViewer = new EventViewerLog();
				logger = new MultiLogger();
				
				// Text logging is opt-in: only a Trace value equal to 1 under HKLM
				// SOFTWARE\MOMCRMConnector adds the file logger.
				RegistryKey parent = Registry.LocalMachine;
				if(parent != null)
				{
					int val = 0;
					try
					{
						// A missing key yields null and a non-integer value fails the cast; both
						// throw here and are swallowed, leaving val at 0 so tracing stays off.
						using (RegistryKey key = parent.OpenSubKey("SOFTWARE\\MOMCRMConnector"))
							val =   (int) key.GetValue("Trace");
					}
					catch
					{}					
					if(val == 1)
					{
						String filename = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + "\\MOMCRMConnector\\logCRMMOM.txt";
						logger.AddLogger(new TextLogger(filename));
					}					
				} 
				logger.Log("Logger Created");
			}
			catch(Exception ex)
			{
				throw new Exception("CRMtoMOMConnector.InitLogger() error:" + ex.Message);
			}
			
		}

		/// <summary>
		/// Needs connectorSettingManager from InitFileSetting; stores strDir and userAuth for all
		/// later CRM calls.
		/// </summary>
		private void InitCRM()
		{
			try
			{
				logger.Log("Begin CRM init");
		
				string strServer = connectorSettingManager.GetValue("CRMtoMOM","CRMServerURL");
				logger.Log("CRM Server :" + strServer);

				string vdir = "mscrmservices";
				strDir = strServer + "/" + vdir + "/";
				logger.Log("CRM Path :" + strDir);
				
				BizUser bizUser = new BizUser();

				bizUser.Credentials = CredentialCache.DefaultCredentials; 
				bizUser.Url         = strDir + "BizUser.srf";			
				// Runs under the process's default credentials; any error from this call fails
				// initialization.
				userAuth            = bizUser.WhoAmI();

				logger.Log("End CRM init");
                
			}
			catch(Exception ex)
			{
				throw new Exception("CRMtoMOMConnector.InitCRM() error:" + ex.Message);
			}

		}
		private void InitMOM()
		{
			try
			{
				registrationGuid = connectorSettingManager.GetValue("CRMtoMOM","ForwardeeID");
				// MOMServerURL is normalised to the connector service endpoint before use.
				string momServerURL  = VerifyMOMURL( connectorSettingManager.GetValue("CRMtoMOM","MOMServerURL") );
				// registrationGuid is passed by ref, so the MOMConnector constructor may replace
				// it; the possibly new value is then saved back to ForwardeeID.
				momConnector = new MOMConnector( momServerURL , connectorSettingManager.GetValue("CRMtoMOM","ForwardeeName") , ref registrationGuid );
				connectorSettingManager.SetValue("CRMtoMOM", registrationGuid ,"ForwardeeID");	
			}
			catch(Exception ex)
			{
				throw new Exception("CRMtoMOMConnector.InitMOM error:" + ex.Message);
			}
		}
		
		
		/// <summary>
		/// Logs the event context, then dispatches by type code: 112 to the incident handler, 5 to
		/// the note handler, 134 to the activity handler; any other code only logs.
		/// </summary>
		public void PostCreate()
		{
			logger.Log("Begin PostCreate");

			logger.Log("ObjectType :" + ObjectType);
			logger.Log("ObjectId :" + ObjectId);
			logger.Log("OrigObjectXml :" + OrigObjectXml);
			// This owner-name lookup sits outside the try, so a CRM failure here propagates to the
			// caller and no handler runs.
			logger.Log("User Acount Name:" + getUserFullNameByID(userAuth.UserId));
			// A handler exception is logged here and not rethrown; the handlers have already
			// written it to the event log.
			try
			{
				//Verifing ObjectType
				if(ObjectType == 112)
					OnPostCreateIncident(ObjectType, ObjectId, OrigObjectXml);

				if(ObjectType == 5)
					OnPostCreateNote(ObjectType, ObjectId, OrigObjectXml);

				if(ObjectType == 134)
					OnPostCreateActivity(ObjectType, ObjectId, OrigObjectXml);
			}
			catch(Exception ex)
			{
				logger.Log(ex.Message);
			}
			logger.Log("End PostCreate");
			logger.Log("");
		}
		/// <summary>
		/// Same routing as PostCreate, but the update handlers re-read the object from CRM instead
		/// of relying on OrigObjectXml.
		/// </summary>
		public void PostUpdate()
		{
			logger.Log("Begin PostUpdate");

			logger.Log("ObjectType :" + ObjectType);
			logger.Log("ObjectId :" + ObjectId);
			logger.Log("OrigObjectXml :" + OrigObjectXml);
			logger.Log("User Acount Name:" + getUserFullNameByID(userAuth.UserId));
			try
			{
				//Verifing ObjectType
				if(ObjectType == 112)
					OnPostUpdateIncident(ObjectType, ObjectId, OrigObjectXml);

				if(ObjectType == 5)
					OnPostUpdateNote(ObjectType, ObjectId, OrigObjectXml);

				if(ObjectType == 134)
					OnPostUpdateActivity(ObjectType, ObjectId, OrigObjectXml);
			}
			catch(Exception ex)
			{
				logger.Log(ex.Message);
			}

			logger.Log("End PostUpdate");
			logger.Log("");
		}

		/// <summary>
		/// Only incidents (type 112) are handled on delete; notes and activities fall through to
		/// the closing log line.
		/// </summary>
		public void PostDelete()
		{
			logger.Log("Begin PostDelete");

			logger.Log("ObjectType :" + ObjectType);
			logger.Log("ObjectId :" + ObjectId);
			logger.Log("OrigObjectXml :" + OrigObjectXml);
			logger.Log("User Acount Name:" + getUserFullNameByID(userAuth.UserId));

			//Verifying ObjectType
			try
			{
				if(ObjectType == 112)
					OnPostDeleteIncident(ObjectType, ObjectId);
			}
			catch(Exception ex)
			{
				logger.Log(ex.Message);
			}
			
			logger.Log("End PostDelete");
		}

		/// <summary>
		/// When the new incident carries the connector's case origin, its alert gets the
		/// acknowledge resolution state, the initial status reason in CustomField1 and the CRM
		/// ticket number as ticket ID.
		/// </summary>
		public void OnPostCreateIncident(int ObjectType, string ObjectId, string OrigObjectXml)
		{
			try
			{
				int caseoriginMOM = int.Parse(connectorSettingManager.GetValue("CRMtoMOM","CaseOriginMOMConnector"));
				
				XmlDocument incObject = new XmlDocument();
				incObject.LoadXml(OrigObjectXml);

				// The check uses the incident ID, not the XML, so it costs one CRM retrieve of
				// caseorigincode.
				if(IsMOMIncident(ObjectId))
				{
					XmlDocument incObjectRetrieved = new XmlDocument();
					incObjectRetrieved.LoadXml(OrigObjectXml);

					// Each field assigned below is paired with its UseExisting flag cleared; keep
					// that pairing when adding fields.
					AlertUpdate update = ConvertCrmToMOMAlert(ObjectId, OrigObjectXml);
					update.ResolutionStateUseExisting = false;
					// Byte.Parse means the configured state must be 0 to 255; anything else throws
					// into the catch.
					update.ResolutionState = Byte.Parse( connectorSettingManager.GetValue("CRMtoMOM","AcknowledgeResolutionState") );
					update.CustomField1UseExisting = false;
					update.CustomField1 = connectorSettingManager.GetValue("CRMtoMOM","InitialStatusReason");
					update.TicketIDUseExisting = false;
					// Throws if the supplied XML has no ticketnumber element, which sends the
					// whole handler to the catch.
					update.TicketID = incObjectRetrieved.SelectNodes(@".//ticketnumber")[0].InnerText;

					UpdateAlertsResults results = momConnector.UpdateAlert(update);
					// A failed alert update is only logged, and only the first failure's error is
					// written; the handler still logs "Alert Updated" below.
					if(results.FailedUpdatedAlerts.Length != 0)
					{							
						logger.Log("CRMMOMConnector exception at OnPostCreateIncident UpdateFailed : " + results.FailedUpdatedAlerts[0].Error.ToString());						
					}
					logger.Log("Incident created -> Alert Updated ...");				
				}
				else
				{
					logger.Log("Incident created -> Alert not Updated ...");				
				}
			}
			catch(Exception ex)
			{
				// Failures go to the event log regardless of tracing, then are rethrown for
				// PostCreate to log and swallow.
				eventViewer.Log("CRMMOMConnector exception at OnPostCreateIncident : " + ex.Message);
				throw new Exception ("CRMMOMConnector.OnPostCreateIncident() :" + ex.Message);
			}
		}

		/// <summary>
		/// The incoming XML is replaced by a fresh retrieve, so statuscode and ownerid reflect what
		/// CRM has stored.
		/// </summary>
		public void OnPostUpdateIncident(int ObjectType, string ObjectId, string OrigObjectXml)
		{
			try
			{
				OrigObjectXml = getIncidentByID(ObjectId);
				AlertUpdate update = CreateAndInitUpdateAlert(ObjectId);

				XmlDocument incObjectRetrieved = new XmlDocument();
				incObjectRetrieved.LoadXml(OrigObjectXml);
				
				if(IsMOMIncident(ObjectId))
				{
				
					// statuscode must parse as an integer, otherwise the handler fails before any
					// alert update.
					int incidentStatusCode = int.Parse(incObjectRetrieved.SelectNodes(@".//statuscode")[0].InnerText);

					string ownerId = incObjectRetrieved.SelectNodes(@".//ownerid")[0].InnerText;
					update.CustomField1UseExisting = false;
					// The status name goes to CustomField1; an integer with no StatusCode member
					// prints as the bare number.
					update.CustomField1 = ((StatusCode)incidentStatusCode).ToString();
					update.CustomField2UseExisting = false;				
					// CustomField2 carries the current owner's full name whatever the status.
					update.CustomField2 = getUserFullNameByID(ownerId);  

					UpdateAlertsResults results;
					// Worked case: statuscode equal to StatusCode.ProblemSolved sets
					// ResolvedResolutionState and also records the owner's full name in
					// CustomField3 as well as CustomField2.
					switch(incidentStatusCode)
					{
						case (int)StatusCode.InProgress:
							update.ResolutionStateUseExisting = false;
							update.ResolutionState = Byte.Parse(connectorSettingManager.GetValue("CRMtoMOM","AcknowledgeResolutionState"));
							break;
						case (int)StatusCode.ProblemSolved:
							update.ResolutionStateUseExisting = false;
							update.ResolutionState = Byte.Parse(connectorSettingManager.GetValue("CRMtoMOM","ResolvedResolutionState"));
							update.CustomField3UseExisting = false;
							update.CustomField3 = getUserFullNameByID(ownerId);
							break;
						case (int)StatusCode.Canceled:
							update.ResolutionStateUseExisting = false;
							update.ResolutionState = Byte.Parse(connectorSettingManager.GetValue("CRMtoMOM","CanceledResolutionState"));
							break;				
						// Other status codes still send the update, carrying only the status and
						// owner fields set above.
						default:
							break;				
					}
					results = momConnector.UpdateAlert(update);
					if(results.FailedUpdatedAlerts.Length != 0)
					{							
						logger.Log("CRMMOMConnector exception at OnPostUpdateIncident UpdateFailed : " + results.FailedUpdatedAlerts[0].Error.ToString());						
					}
					logger.Log("Incident updated -> Alert Updated ...");
				}
				else
				{
					logger.Log("Incident updated -> Alert not Updated ...");	
				}
			}
			catch(Exception ex)
			{
				eventViewer.Log("CRMMOMConnector exception at OnPostUpdateIncident : " + ex.Message);			
				throw new Exception("CRMMOMConnector.OnPostUpdateIncident Exception :" + ex.Message);
			}
		}

		/// <summary>
		/// PostDelete passes only the ID, so no XML is read; the alert is marked with the
		/// configured deleted status reason and deleted resolution state.
		/// </summary>
		public void OnPostDeleteIncident(int ObjectType, string ObjectId)
		{		
			try
			{
				if(IsMOMIncident(ObjectId))
				{				
					AlertUpdate update = CreateAndInitUpdateAlert(ObjectId);
					update.CustomField1UseExisting = false;
					update.CustomField1 = connectorSettingManager.GetValue("CRMtoMOM","DeletedStatusReason");
					update.ResolutionStateUseExisting = false;
					update.ResolutionState = Byte.Parse( connectorSettingManager.GetValue("CRMtoMOM","DeletedResolutionState"));
					UpdateAlertsResults results = momConnector.UpdateAlert(update);					
					if(results.FailedUpdatedAlerts.Length != 0)
					{							
						logger.Log("CRMMOMConnector exception at OnPostDeleteIncident UpdateFailed : " + results.FailedUpdatedAlerts[0].Error.ToString());						
					}
					logger.Log("Incident Deleted -> Alert Updated ...");
				}
				else
				{
					logger.Log("Incident Deleted -> Alert not Updated ...");	
				}
			}
			catch(Exception ex)
			{			
				eventViewer.Log("CRMMOMConnector exception at OnPostDeleteIncident : " + ex.Message);			
				throw new Exception("CRMMOMConnector.OnPostDeleteIncident() :" + ex.Message);	
			}
		}

		/// <summary>
		/// Notes reach MOM only through their parent: objectid names the incident, and the note's
		/// subject and text become one alert history comment.
		/// </summary>
		public void OnPostCreateNote(int ObjectType, string ObjectId, string OrigObjectXml)
		{
			try
			{
				XmlDocument noteObject = new XmlDocument();
				noteObject.LoadXml(OrigObjectXml);
				// A raw text search guards the XPath lookup; a note without objectid exits with
				// nothing logged.
				if(OrigObjectXml.IndexOf("objectid") != -1)
				{
					string incidentID = noteObject.SelectNodes(@".//objectid")[0].InnerText;					
					if(IsMOMIncident(incidentID))
					{
						AlertUpdate update = CreateAndInitUpdateAlert(incidentID);					
						// Both the update and the history entry are keyed on the parent incident
						// ID, not the note ID.
						AlertHistoryInsert history = CreateAndInitAlertHistoryInsert(incidentID);
						history.CommentUseExisting = false;
						// Example: subject "Restarted" and text "Service back" give "NOTES ->
						// Restarted: " followed by the \n\r pair and "Service back".
						history.Comment = "NOTES -> ";
						history.Comment += noteObject.SelectNodes(@".//subject")[0].InnerText;
						history.Comment += ": \n\r";
						history.Comment += noteObject.SelectNodes(@".//notetext")[0].InnerText;
						update.AlertHistory = new AlertHistoryInsert[]{history};
						UpdateAlertsResults results = momConnector.UpdateAlert(update);					
						if(results.FailedUpdatedAlerts.Length != 0)
						{							
							logger.Log("CRMMOMConnector.OnPostCreateNote.results : " + results.FailedUpdatedAlerts[0].Error.ToString());						
						}
						logger.Log("Note Created -> Alert Updated ...");
					}
					else
					{
						logger.Log("Note Created -> Alert not Updated ...");	
					}	
				}			
			}
			catch(Exception ex)
			{
				eventViewer.Log("CRMMOMConnector exception at OnPostCreateNote : " + ex.Message);				
				throw new Exception("CRMMOMConnector.OnPostCreateNote Exception :" + ex.Message);
			}
		}

		public void OnPostUpdateNote(int ObjectType, string ObjectId, string OrigObjectXml)
		{
			try
			{
				// As with incident updates, the note is re-read from CRM by its own ID before the
				// parent incident is looked up.
				OrigObjectXml = getNoteByNoteID(ObjectId);

				XmlDocument noteObject = new XmlDocument();
				noteObject.LoadXml(OrigObjectXml);
				if(OrigObjectXml.IndexOf("objectid") != -1)
				{
					string incidentID = noteObject.SelectNodes(@".//objectid")[0].InnerText;
					if(IsMOMIncident(incidentID))
					{
						AlertUpdate update = CreateAndInitUpdateAlert(incidentID);					
						AlertHistoryInsert history = CreateAndInitAlertHistoryInsert(incidentID);
						history.CommentUseExisting = false;
						history.Comment = "NOTES -> ";
						history.Comment += noteObject.SelectNodes(@".//subject")[0].InnerText;
						history.Comment += ": \n\r";
						history.Comment += noteObject.SelectNodes(@".//notetext")[0].InnerText;
						update.AlertHistory = new AlertHistoryInsert[]{history};
						UpdateAlertsResults results = momConnector.UpdateAlert(update);					
						if(results.FailedUpdatedAlerts.Length != 0)
						{							
							logger.Log("CRMMOMConnector.OnPostCreateNote.results : " + results.FailedUpdatedAlerts[0].Error.ToString());						
						}
						logger.Log("Note Updated -> Alert Updated ...");
					}
					else
					{
						logger.Log("Note Updated -> Alert not Updated ...");	
					}	
				}
			}
			catch(Exception ex)
			{
				eventViewer.Log("CRMMOMConnector exception at OnPostUpdateNote : " + ex.Message);				
				throw new Exception("CRMMOMConnector.OnPostUpdateNote Exception :" + ex.Message);	
			}
		}		

		/// <summary>
		/// Activities are mirrored like notes, except that the history comment starts with the
		/// activity type name.
		/// </summary>
		public void OnPostCreateActivity(int ObjectType, string ObjectId, string OrigObjectXml)
		{
			try
			{
				XmlDocument actObject = new XmlDocument();
				actObject.LoadXml(OrigObjectXml);
				if(OrigObjectXml.IndexOf("objectid") != -1)
				{
					string incidentID = actObject.SelectNodes(@".//objectid")[0].InnerText;
					if(IsMOMIncident(incidentID))
					{
						AlertUpdate update = CreateAndInitUpdateAlert(incidentID);
						// activitytypecode must be numeric; it is parsed even when no history
						// entry results.
						int activitytypecode = int.Parse(actObject.SelectNodes(@".//activitytypecode")[0].InnerText);
						// For a FAX activity no history entry is attached, yet the alert update is
						// still sent.
						if(activitytypecode != (int) ActivityObjectType.FAX)
						{						
							AlertHistoryInsert history = CreateAndInitAlertHistoryInsert(incidentID);
							history.CommentUseExisting = false;
							history.Comment = ((ActivityObjectType)activitytypecode).ToString();
							history.Comment += " ACTIVITY -> ";
							history.Comment += actObject.SelectNodes(@".//subject")[0].InnerText;
							history.Comment += ": \n\r";
							// A missing description is tolerated here, leaving the comment ending
							// after the subject separator.
							try
							{
								history.Comment += actObject.SelectNodes(@".//description")[0].InnerText;
							}
							catch{}
							update.AlertHistory = new AlertHistoryInsert[]{history};
						}
						UpdateAlertsResults results = momConnector.UpdateAlert(update);					
						if(results.FailedUpdatedAlerts.Length != 0)
						{							
							logger.Log("CRMMOMConnector.OnPostCreateActivity.results : " + results.FailedUpdatedAlerts[0].Error.ToString());						
						}
						logger.Log("Activity created ->Alert Updated ...");
					}
					else
					{
						logger.Log("Activity created ->Alert not Updated ...");	
					}	
				}
			}
			catch(Exception ex)
			{			
				eventViewer.Log("CRMMOMConnector exception at OnPostCreateActivity : " + ex.Message);				
				throw new Exception("CRMMOMConnector.OnPostCreateActivity Exception :" + ex.Message);	
			}
		}

		public void OnPostUpdateActivity(int ObjectType, string ObjectId, string OrigObjectXml)
		{
			try
			{	
				OrigObjectXml = getActivitybyActivityID(ObjectId);

				XmlDocument actObject = new XmlDocument();
				actObject.LoadXml(OrigObjectXml);
			
				if(OrigObjectXml.IndexOf("objectid") != -1)
				{
					string incidentID = actObject.SelectNodes(@".//objectid")[0].InnerText;
					if(IsMOMIncident(incidentID))
					{
						AlertUpdate update = CreateAndInitUpdateAlert(incidentID);
						AlertHistoryInsert history = CreateAndInitAlertHistoryInsert(incidentID);
						int activitytypecode = int.Parse(actObject.SelectNodes(@".//activitytypecode")[0].InnerText);
						history.CommentUseExisting = false;
						history.Comment = ((ActivityObjectType)activitytypecode).ToString();
						history.Comment += " ACTIVITY -> ";
						history.Comment += actObject.SelectNodes(@".//subject")[0].InnerText;
						history.Comment += ": \n\r";
						// Unlike the create handler, a missing description here throws and
						// abandons the whole update.
						history.Comment += actObject.SelectNodes(@".//description")[0].InnerText;
						update.AlertHistory = new AlertHistoryInsert[]{history};
						UpdateAlertsResults results = momConnector.UpdateAlert(update);					
						if(results.FailedUpdatedAlerts.Length != 0)
						{							
							logger.Log("CRMMOMConnector.OnPostUpdateActivity.results : " + results.FailedUpdatedAlerts[0].Error.ToString());						
						}
						logger.Log("Activity updated -> Alert Updated ...");
					}
					else
					{
						logger.Log("Activity updated -> Alert not Updated ...");	
					}	
				}		
			}
			catch(Exception ex)
			{				
				eventViewer.Log("CRMMOMConnector exception at OnPostUpdateActivity : " + ex.Message);				
				throw new Exception("CRMMOMConnector.OnPostUpdateActivity Exception :" + ex.Message);
			}
		}				

		/// <summary>
		/// Works apart from InitCRM: targets the local host, calls WhoAmI into a local userAuth,
		/// and does not keep the retrieved note; errors are logged, never thrown.
		/// </summary>
		public void getNoteByID(string noteID)
		{

			string IPServer = "localhost";
			string vdir     = "mscrmservices";

			String strDir = "http://" + IPServer + "/" + vdir + "/";
			
			BizUser bizUser = new BizUser();
			bizUser.Credentials = CredentialCache.DefaultCredentials; 
			bizUser.Url         = strDir + "BizUser.srf";

			CRMNotesManager noteIns = new CRMNotesManager();
			noteIns.Credentials     = CredentialCache.DefaultCredentials;
			noteIns.Url             = strDir + "CRMNotesManager.srf";
			try
			{
				CUserAuth userAuth      = bizUser.WhoAmI();
				noteIns.Retrieve(userAuth, noteID ,"");				
			}
			catch(SoapException inner)
			{
				logger.Log("ErrorMessage: " + inner.Message + " " + inner.Detail?.OuterXml + " Source: " + inner.Source );	          
			}
			catch(Exception ex)
			{
				logger.Log("ErrorMessage: " + ex.Message);	
			}
		}

		/// <summary>
		/// An incident belongs to the connector when its caseorigincode equals the
		/// CaseOriginMOMConnector setting.
		/// </summary>
		public bool IsMOMIncident(string CRMIncidentID)
		{
			try
			{
				CRMIncident inc = new CRMIncident();
				inc.Credentials = CredentialCache.DefaultCredentials; 
				inc.Url = strDir + "CRMIncident.srf";
				
				try
				{
					// Logged before the retrieve so the IDs are recorded even when the call fails.
					logger.Log("ISIncident userAuth :" + userAuth.UserId + " strIncidentId :" + CRMIncidentID); 


					string dsColumns;
					// Only caseorigincode is requested, the one column compared below.
					dsColumns = "<columnset>";
					dsColumns+= "<column>caseorigincode</column>";
					dsColumns+= "</columnset>";	

						


					string IncidentXml = inc.Retrieve(userAuth, CRMIncidentID, dsColumns);
					int caseorigin = int.Parse(connectorSettingManager.GetValue("CRMtoMOM","CaseOriginMOMConnector"));
					XmlDocument doc = new XmlDocument();
					doc.LoadXml(IncidentXml);
					int caseoriginincident;
					// A missing or non-numeric origin counts as 0, so with setting 3 and no origin
					// on the incident the result is false.
					try
					{
						caseoriginincident = int.Parse(doc.SelectNodes(@".//caseorigincode")[0].InnerText);
					}
					catch
					{
						caseoriginincident = 0;
					}
					if(caseorigin == caseoriginincident)
					{
						logger.Log("ISMOMIncident: true");	
						return true;	
					}
				
					logger.Log("ISMOMIncident: false");	
					return false;
				}
				catch(SoapException sx)
				{
					// This is caught by the outer handler and wrapped again, so the message reads
					// "IsMOMIncident() Exception:" followed by this SoapException text.
					throw new Exception("CRMMOMConnector.IsMOMIncident() SoapException:" + sx.Detail?.OuterXml);
				}
			}
			catch(Exception ex)
			{
				throw new Exception("CRMMOMConnector.IsMOMIncident() Exception:" + ex.Message);
			}
		}

		/// <summary>
		/// Returns the raw incident XML with an empty column set string; OnPostUpdateIncident
		/// expects statuscode and ownerid in it.
		/// </summary>
		public string getIncidentByID(string IncidentID)
		{
			CRMIncident inc = new CRMIncident();
			inc.Credentials = CredentialCache.DefaultCredentials; 
			inc.Url = strDir + "CRMIncident.srf";
				
			try
			{
				return inc.Retrieve(userAuth, IncidentID, "");
			}
			catch(SoapException sx)
			{
				throw new Exception("CRMMOMConnector.getIncidentByID() SoapException:" + sx.Detail?.OuterXml);
			}
			catch(Exception ex)
			{
				throw new Exception("CRMMOMConnector.getIncidentByID() Exception:" + ex.Message);
			}
		}

		/// <summary>
		/// Same pattern for notes; OnPostUpdateNote expects objectid, subject and notetext in the
		/// returned XML.
		/// </summary>
		public string getNoteByNoteID(string noteID)
		{
			CRMNotesManager noteIns = new CRMNotesManager();
			noteIns.Credentials     = CredentialCache.DefaultCredentials;
			noteIns.Url             = strDir + "CRMNotesManager.srf";
			try
			{
				return noteIns.Retrieve(userAuth, noteID ,"");
			}
			catch(SoapException sx)
			{
				throw new Exception("CRMMOMConnector.getIncidentIDByNoteID() SoapException:" + sx.Detail?.OuterXml);
			}
			catch(Exception ex)
			{
				throw new Exception("CRMMOMConnector.getIncidentIDByNoteID() Exception:" + ex.Message);
			}	
		}

		public string getActivitybyActivityID(string ActivityID)
		{		
			CRMActivity act = new CRMActivity();
			act.Credentials = CredentialCache.DefaultCredentials; 
			act.Url         = strDir + "CRMActivity.srf";

			string activityTypeName;
			try
			{
				// The activity type name output is not used; callers read activitytypecode from
				// the XML instead.
				return act.Retrieve(userAuth, ActivityID , out activityTypeName);
			}
			catch(SoapException sx)
			{
				throw new Exception("CRMMOMConnector.getIncidentIDbyActivityID() SoapException:" + sx.Detail?.OuterXml);
			}
			catch(Exception ex)
			{
				throw new Exception("CRMMOMConnector.getIncidentIDbyActivityID() Exception:" + ex.Message);
			}
					
		}


		/// <summary>
		/// Asks only for fullname and returns the first fullname element; a missing element throws
		/// and is rewrapped.
		/// </summary>
		public string getUserFullNameByID(string userID)
		{
			BizUser user = new BizUser();
			user.Credentials = CredentialCache.DefaultCredentials; 
			user.Url         = strDir + "BizUser.srf";
			
			try              
			{   
				String columns;
				columns = "<columnset>";
				columns+= "<column>fullname</column>";
				columns+= "</columnset>";	
	            
				String userXml = user.Retrieve(userAuth,userID, columns);

				XmlDocument doc = new XmlDocument();
				doc.LoadXml(userXml);
	        
				return doc.SelectNodes(@".//fullname")[0].InnerText;
	            
			}
			catch(SoapException sx)
			{
				throw new Exception("CRMMOMConnector.getUserFullNameByID() SoapException:" + sx.Detail?.OuterXml);
			}
			catch(Exception ex)
			{
				throw new Exception("CRMMOMConnector.getUserFullNameByID() Exception:" + ex.Message);
			}
		}

		internal static string VerifyMOMURL(string url)
		{
			string fullURL = url;
			if (fullURL.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || fullURL.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
			{
				fullURL += "/ConnectorServiceV2.asmx";
			}
			else
			{
				fullURL = "http://" + url + "/ConnectorServiceV2.asmx";
			}
			return fullURL;

		}


	}
}
