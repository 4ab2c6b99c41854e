using System;

using CRMtoMOMConnector.Proxy;

namespace CRMtoMOMConnector.Connector
{
	public partial class CRMMOMConnector
	{
		/// <summary>
		/// The update for the alert whose id is the case's id; the caller sets the fields it changes.
		/// </summary>
		private AlertUpdate ConvertCrmToMOMAlert(string _IncidentId, string _IncidentXml)
		{
			return CreateAndInitUpdateAlert(_IncidentId);
		}

		/// <summary>
		/// Every field keeps the alert's existing value until a caller sets it and clears its
		/// UseExisting flag.
		/// </summary>
		private AlertUpdate CreateAndInitUpdateAlert(string _IncidentId)
		{
			AlertUpdate update = new AlertUpdate();
			update.AlertId = new Guid(_IncidentId);
			update.ResolutionStateUseExisting = true;
			update.CustomField1UseExisting = true;
			update.CustomField2UseExisting = true;
			update.CustomField3UseExisting = true;
			update.TicketIDUseExisting = true;
			return update;
		}

		private AlertHistoryInsert CreateAndInitAlertHistoryInsert(string _IncidentId)
		{
			AlertHistoryInsert history = new AlertHistoryInsert();
			history.AlertId = new Guid(_IncidentId);
			history.CommentUseExisting = true;
			return history;
		}
	}
}
