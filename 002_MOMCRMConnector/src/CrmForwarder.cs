/*
 * Turns batches of monitoring alerts into CRM case operations and acknowledges them to the
 * connector framework. For a new alert, the computer mapping selects an account, subject and
 * optional contract, each looked up and created if missing, and a case is created whose id is the
 * alert id. For an updated alert, its resolution state decides whether that case is cancelled,
 * resolved or reactivated. Each batch method acknowledges, in one AckData call, only the alerts
 * whose handler returned true.
 */
using System;






using System.ComponentModel;




using System.Resources;


using System.Web;

using Microsoft.EnterpriseManagement.Mom.Connector.V2;



namespace MOMCRMConnector

{
    public class CrmForwarder
    {
        #region Enumeration PriorityCode
        /// <summary>
        /// Implicit numbering gives High 1, Normal 2 and Low 3; these integers are sent as the case
        /// prioritycode.
        /// </summary>
        enum PriorityCode
        {
            High = 1,
            Normal,
            Low
        }
        #endregion

        #region Members
        private FrameworkBase m_mcf;
        private AppSettingsLoader m_settings;
        private CrmConnector m_crmConnector;
        private Tracer m_tracer;
        #endregion

        #region Constructors
        public CrmForwarder(FrameworkBase mcf, AppSettingsLoader settings, Tracer tracer)
        {
            m_mcf = mcf;
            m_settings = settings;
            m_tracer = tracer;
            // Building the CrmConnector contacts the CRM here, so creating a forwarder fails if
            // the CRM cannot be reached.
            m_crmConnector = new CrmConnector(settings, m_tracer);
        }
        #endregion

        public void ForwardNewAlerts(Alert[] alerts)
        {
            // The array is sized for the whole batch and then shrunk to the number of accepted
            // alerts; with 5 alerts of which 3 succeed, 3 ids are acknowledged. With none
            // accepted, AckData is still called with an empty array.
            Guid[] ackIds = new Guid[alerts.Length];
            int i = 0;
            foreach (Alert alert in alerts)
            {
                // An alert that CRM could not take is not acknowledged, so it is forwarded again.
                if (CreateNewAlert(alert))
                {
                    ackIds[i] = alert.AckId;
                    i++;
                }
            }
            Array.Resize(ref ackIds, i);
            // The registration id string is parsed on every call, so an invalid value throws
            // FormatException out of the batch after the CRM work is done.
            m_mcf.AckData(new Guid(m_settings.McfRegistrationID), ackIds);
        }

        public void ForwardUpdatedAlerts(Alert[] alerts)
        {
            Guid[] ackIds = new Guid[alerts.Length];
            int i = 0;
            foreach (Alert alert in alerts)
            {
                // An alert that CRM could not take is not acknowledged, so it is forwarded again.
                if (UpdateAlert(alert))
                {
                    ackIds[i] = alert.AckId;
                    i++;
                }
            }
            Array.Resize(ref ackIds, i);
            m_mcf.AckData(new Guid(m_settings.McfRegistrationID), ackIds);
        }

        /// <summary>
        /// Returns true when the alert may be acknowledged and false when it should be offered
        /// again.
        /// </summary>
        public bool CreateNewAlert(Alert alert)
        {
            try
            {
                ComputerMapping compM = m_settings.ComputerMapping.GetMappingForComputer(alert.ComputerName);
                // An alert from a computer with no mapping is acknowledged without creating
                // anything, so it is never turned into a case.
                if (compM == null)
                    return true;

                string accId = m_crmConnector.GetAccountId(compM.AccountName, compM.AccountZip);
                if (accId == null || accId == String.Empty)
                {
                    // If creation also fails it returns "", and the case is still attempted with
                    // an empty account id.
                    accId = m_crmConnector.CreateAccount(compM.AccountName, compM.AccountZip);
                }

                string subjId = m_crmConnector.GetSubjectId(alert.Name);
                if (subjId == null || subjId == String.Empty)
                {
                    // The missing alert subject is created under the configured root subject,
                    // which is itself created first, without a parent, when it does not exist.
                    string parSubjId = m_crmConnector.GetSubjectId(m_settings.RootSubject);
                    if (parSubjId == null || parSubjId == String.Empty)
                    {
                        parSubjId = m_crmConnector.CreateSubject(m_settings.RootSubject, null);
                    }
                    subjId = m_crmConnector.CreateSubject(alert.Name, parSubjId);
                }

                string contractId = m_crmConnector.GetContractId(compM.ContractId);
                string contractLineId = "";
                if (contractId != null && contractId != String.Empty)
                {
                    contractLineId = m_crmConnector.GetContractLineId(contractId, compM.ContractLine);
                }

                // For example computer SRV1 and alert Disk Full give the title "SRV1 Disk Full".
                string title = alert.ComputerName + " " + alert.Name;
                int priorityCode = Convert.ToInt32(GetPriorityCodeFromSeverity(alert.Severity));
                int caseOriginCode = m_settings.IncidentOriginIndex;
                // The "B" format gives the braced GUID, the same format UpdateAlert uses to
                // address the case.
                m_crmConnector.CreateCase(alert, alert.AlertId.ToString("B"), title, priorityCode, caseOriginCode, alert.Description, accId, subjId, contractId, contractLineId);
                return true;
            }
            catch (System.Web.Services.Protocols.SoapException soapEx)
            {
                ErrorManager.LogError(ErrorManager.ErrorType.WARNING, "Error while creating the Case in the CRM : " + soapEx.Message + " " + soapEx.Detail?.OuterXml + " Source: " + soapEx.Source, m_tracer);
                // The CRM server refused it (a case that already exists, or none to update): the same alert would be refused again.
                return true;
            }
            catch (Exception ex)
            {
                ErrorManager.LogError(ErrorManager.ErrorType.WARNING, "Error while creating the Case in the CRM : " + ex.Message, m_tracer);
                return false;
            }
        }

        /// <summary>
        /// The cancelled states are checked first, then the resolved states, then equality with the
        /// configured open ResolutionState; the first match wins. Cancel and resolve only act on a
        /// case that is active, and reactivation only on one that is cancelled. Any other state, or
        /// a case in a different state, does nothing and the alert is still acknowledged.
        /// </summary>
        public bool UpdateAlert(Alert alert)
        {
            try
            {
                int alertResState = alert.ResolutionState;
                string caseId = alert.AlertId.ToString("B");
                if (m_settings.CancelledResolutionStates.IndexOf(alertResState.ToString()) != -1)
                {
                    if (m_crmConnector.IsCaseActive(caseId))
                    {
                        int caseOriginCode = m_settings.IncidentOriginArchiveIndex;
                        m_crmConnector.CancelCase(caseId, caseOriginCode);
                    }
                }
                else if (m_settings.ResolvedResolutionStates.IndexOf(alertResState.ToString()) != -1)
                {
                    if (m_crmConnector.IsCaseActive(caseId))
                    {
                        m_crmConnector.ResolveCase(caseId);
                    }
                }
                else if (alertResState == Convert.ToInt32(m_settings.ResolutionState))
                {
                    if (m_crmConnector.IsCaseCancelled(caseId))
                    {
                        int caseOriginCode = m_settings.IncidentOriginIndex;
                        m_crmConnector.ReactivateCase(caseId, caseOriginCode);
                    }
                }
                return true;
            }
            catch (System.Web.Services.Protocols.SoapException soapEx)
            {
                ErrorManager.LogError(ErrorManager.ErrorType.WARNING, "Error while updating the Case in the CRM : " + soapEx.Message + " " + soapEx.Detail?.OuterXml + " Source: " + soapEx.Source, m_tracer);
                // The CRM server refused it (a case that already exists, or none to update): the same alert would be refused again.
                return true;
            }
            catch (Exception ex)
            {
                ErrorManager.LogError(ErrorManager.ErrorType.WARNING, "Error while updating the Case in the CRM : " + ex.Message, m_tracer);
                return false;
            }
        }

        /// <summary>
        /// Critical, Error and Warning give High (1); Information and FailureAudit give Normal (2).
        /// Success, SuccessAudit and any other value give Low (3).
        /// </summary>
        private PriorityCode GetPriorityCodeFromSeverity(Severity severity)
        {
            if (Severity.Critical == severity || Severity.Error == severity || Severity.Warning == severity)
                return PriorityCode.High;
            else if (Severity.Information == severity || Severity.FailureAudit == severity)
                return PriorityCode.Normal;
            else if (Severity.Success == severity || Severity.SuccessAudit == severity)
                return PriorityCode.Low;
            else
                return PriorityCode.Low;
        }
    }
}
