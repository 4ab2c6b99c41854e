/*
 * Wraps a MOM connector web service client that inserts and updates alerts under one forwardee
 * registration. The constructor points the client at the service URL and, if no registration id is
 * given, registers a forwardee and returns the new id through the ref parameter. Each alert
 * operation initializes the registration for new-alert changes, makes its service call, then
 * uninitializes it. The two update methods also hold a machine-wide named mutex around that
 * sequence. Failures are rethrown as plain exceptions that name the method and keep only the inner
 * message.
 */
using System;
using System.Net;
using System.Threading;
using CRMtoMOMConnector.Proxy;
using CRMtoMOMConnector.Logger;

namespace CRMtoMOMConnector.Facades
{
	public class MOMConnector
	{
		/***	Logger Facade Class	***/
		private EventViewerLog eventViewer;

		/***	Global Variables for MOM Connector	***/
		Guid MOMRegistrationID;
		private ConnectorServiceV2 MyMOMConnector;
		
		/// <summary>
		/// Sets the endpoint and, when the stored forwardee id is empty, registers the connector and
		/// hands the new id back.
		/// </summary>
		public MOMConnector(string _MOMWebServiceV2URL, string _forwardeeName, ref string _registrationGuid)
		{
			InitConnector(_MOMWebServiceV2URL);
			if(_registrationGuid == null || _registrationGuid == "")
			{
				_registrationGuid = RegisterMCF(_forwardeeName).ToString();
			}
			// Throws if the id is not valid Guid text, and the id stays fixed for the life of the
			// object.
			MOMRegistrationID = new Guid(_registrationGuid);
		}

		/***	Functions for MOM Connector	***/
		private void InitConnector(string _MOMWebServiceV2URL)
		{
			try
			{
				MyMOMConnector = new ConnectorServiceV2();
				MyMOMConnector.Url = _MOMWebServiceV2URL;
				// Calls authenticate with the security context the code is running under.
				MyMOMConnector.Credentials = CredentialCache.DefaultCredentials;
			}
			catch(Exception e)
			{
				throw new Exception("MOMConnector.InitConnector Exception : " + e.Message);
			}
		}
		private Guid RegisterMCF(string _forwardeeName)
		{
			ForwardeeInfo forwardeeInfo = new ForwardeeInfo();
			forwardeeInfo.ForwardeeName	= _forwardeeName;
			
			try
			{
				return MyMOMConnector.Setup(forwardeeInfo);
			}
			catch(Exception e)
			{
				throw new Exception("MOMConnector.RegisterMCF Exception : " + e.Message);
			}
		}
		
		public void InitializeMCF()
		{
			try
			{
				// If the first Initialize fails for any reason, the registration is uninitialized
				// and Initialize is tried once more, and a second failure falls through to the
				// outer catch.
				try
				{
					MyMOMConnector.Initialize(MOMRegistrationID, DataChanges.NewAlerts);
				}
				catch
				{
					this.UnInitializeMCF();
					MyMOMConnector.Initialize(MOMRegistrationID, DataChanges.NewAlerts);
				}
			}
			catch(Exception e)
			{
				throw new Exception("MOMConnector.InitializeMCF Exception : " + e.Message);
			}
		}
		public void UnInitializeMCF()
		{
			try
			{
				MyMOMConnector.Uninitialize(MOMRegistrationID, DataChanges.NewAlerts);
			}
			catch(Exception e)
			{
				throw new Exception("MOMConnector.UnInitializeMCF Exception : " + e.Message);
			}
		}
		public UpdateAlertsResults UpdateAlert(AlertUpdate _alertUpdate)
		{
			bool isNew = true;
			bool isCreatedNew;
			
			// The name makes the mutex visible to every process on the machine. When this call
			// creates it, the thread already owns it; otherwise the ownership request is ignored
			// and the thread must wait for it.
			Mutex m = new Mutex(isNew, "CRMMOMMutex", out isCreatedNew);
			if(isNew == false || isCreatedNew == false)
			{
				m.WaitOne();
			}
			
			try
			{
				this.InitializeMCF();
				AlertUpdate[] alertUpdates = new AlertUpdate[1];
				alertUpdates[0] = _alertUpdate;
			
				UpdateAlertsResults result = MyMOMConnector.UpdateAlerts(MOMRegistrationID, alertUpdates);
				this.UnInitializeMCF();
				// The mutex is released here and in the catch, and closed in finally, so the
				// handle is freed on both paths.
				m.ReleaseMutex();
				return result;
			}
			catch(Exception e)
			{
				m.ReleaseMutex();
				throw new Exception("MOMConnector.UpdateAlert Exception : " + e.Message);
			}
			finally
			{
				m.Close();
			}
		}
		public void UpdateAlerts(AlertUpdate[] _alertUpdates)
		{
			bool isNew = true;
			bool isCreatedNew;
			
			Mutex m = new Mutex(isNew, "CRMMOMMutex", out isCreatedNew);
			if(isNew == false || isCreatedNew == false)
			{
				m.WaitOne();
			}
			
			try
			{
				this.InitializeMCF();
				MyMOMConnector.UpdateAlerts(MOMRegistrationID, _alertUpdates);
				this.UnInitializeMCF();
				m.ReleaseMutex();
			}
			catch(Exception e)
			{
				m.ReleaseMutex();
				throw new Exception("MOMConnector.UpdateAlerts Exception : " + e.Message);
			}
			finally
			{
				m.Close();
			}
			
		}
		public void InsertAlert(AlertInsert _alertInsert)
		{
			try
			{
				this.InitializeMCF();
				AlertInsert[] alertInserts = new AlertInsert[1];
				alertInserts[0] = _alertInsert;
			
				MyMOMConnector.InsertAlerts(MOMRegistrationID,alertInserts);
				// This insert path takes no mutex, unlike the two update methods.
				this.UnInitializeMCF();
			}
			catch(Exception e)
			{
				throw new Exception("MOMConnector.InsertAlert Exception : " + e.Message);
			}
		}
		
	}
}
