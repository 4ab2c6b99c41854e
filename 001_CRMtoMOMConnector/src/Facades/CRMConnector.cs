/*
 * Receives CRM create, update and delete callouts and hands each one to a
 * Connector.CRMMOMConnector running on its own new thread, so the callout returns without waiting
 * for that work. Failures while building the connector or starting the thread go to the event log
 * instead of back to the caller.
 */
using System;
using System.Threading;
using System.EnterpriseServices;
using System.Runtime.InteropServices;
using CRMtoMOMConnector.Logger;

namespace CRMtoMOMConnector.Facades
{
	/// <summary>
	/// Summary description for CRMConnector.
	/// </summary>
	[Guid("67374E0A-3E20-4703-AF73-C04D37534A95")]
	[ClassInterface(ClassInterfaceType.AutoDual)]
	public class CRMConnector : ServicedComponent,ICRMCallout
	{
		/// <summary>
		/// Created once per component and shared by all three callouts for error reporting.
		/// </summary>
		EventViewerLog eventViewer;
		public CRMConnector()
		{
			eventViewer = new EventViewerLog();
		}
		
		public void PostCreate(int ObjectType,string ObjectId,string OrigObjectXml)
		{
			try
			{
				Connector.CRMMOMConnector mcc = new Connector.CRMMOMConnector(ObjectType,ObjectId,OrigObjectXml);
				ThreadStart ts = new ThreadStart(mcc.PostCreate);
				Thread t = new Thread(ts);
				// Once started, the thread runs on its own, and exceptions raised inside it do not
				// reach the catch below.
				t.Start();
			}
			catch(Exception e)
			{
				//Log Error to Event Log
				eventViewer.Log("CRM Connector Exception at PostCreate :" + e.Message);
			}
		}
		
		public void PostUpdate(int ObjectType,string ObjectId,string OrigObjectXml)
		{
			try
			{	
				Connector.CRMMOMConnector mcc = new Connector.CRMMOMConnector(ObjectType,ObjectId,OrigObjectXml);
				ThreadStart ts = new ThreadStart(mcc.PostUpdate);
				Thread t = new Thread(ts);
				t.Start();
			}
			catch(Exception e)
			{
				//Log Error to Event Log
				eventViewer.Log("CRM Connector Exception at PostUpdate :" + e.Message);
			}
		}
		
		public void PostDelete(int ObjectType,string ObjectId)
		{
			try
			{
				// A delete carries no object XML, so an empty string is passed for it.
				Connector.CRMMOMConnector mcc = new Connector.CRMMOMConnector(ObjectType,ObjectId,"");
				ThreadStart ts = new ThreadStart(mcc.PostDelete);
				Thread t = new Thread(ts);
				t.Start();
			}
			catch(Exception e)
			{
				//Log Error to Event Log
				eventViewer.Log("CRM Connector Exception at PostDelete :" + e.Message);
			}
		}
	}
}
