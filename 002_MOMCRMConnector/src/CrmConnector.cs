/*
 * Wraps calls to the CRM web services. It looks up ids of accounts, subjects, contracts and
 * contract lines, creates accounts, subjects and cases, and cancels, resolves, reactivates or
 * checks the state of existing cases. Each method builds its own service proxy with the process's
 * default credentials and a URL made of the configured CRM path plus a service page name. It
 * passes along the user auth that the constructor obtained once. Requests and queries are XML
 * strings built by concatenation, and replies are parsed with XmlDocument, taking the first
 * matching element. The lookup and create helpers log failures and return an empty string.
 * CreateCase logs and rethrows, and the case-state methods let exceptions reach the caller.
 */
using System;









using System.Resources;

using System.IO;

using System.Web.Services;

using System.Web.Services.Protocols;

using System.Xml;




using Microsoft.Crm.Platform.Proxy;

using Microsoft.EnterpriseManagement.Mom.Connector.V2;



namespace MOMCRMConnector

{
    /// <summary>
    /// Service facade used by CrmForwarder; one instance holds a single CRM identity for its
    /// lifetime.
    /// </summary>
    public class CrmConnector
    {
        #region Members
        /// <summary>
        /// Supplies CRMPath, which is prefixed directly to each page name such as "CRMQuery.srf",
        /// so it must already end with the path separator for the URL to resolve.
        /// </summary>
        private AppSettingsLoader m_settings;
        /// <summary>
        /// Filled once by WhoAmI in the constructor and passed to every later service call; its
        /// UserId also becomes the owner of created accounts, cases and resolution activities.
        /// </summary>
        private CUserAuth m_userAuth = null;
        private Tracer m_tracer;
        #endregion

        #region Constructors
        /// <summary>
        /// Makes a network call to the BizUser service during construction, so a CRM that cannot be
        /// reached makes the constructor throw to whoever creates this object.
        /// </summary>
        public CrmConnector(AppSettingsLoader settings, Tracer tracer)
        {
            this.m_settings = settings;
            this.m_tracer = tracer;
            BizUser crm = new BizUser();
            crm.Credentials = System.Net.CredentialCache.DefaultCredentials;
            crm.Url = m_settings.CRMPath + "BizUser.srf";
            m_userAuth = crm.WhoAmI();
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Returns "" without calling the server when the name is null or empty. Name and zip are
        /// matched with the 'like' operator, and the zip condition is only added when a zip is
        /// given. Failures are logged and also give "", which callers treat as "not found".
        /// </summary>
        public string GetAccountId(string accountName, string accountZip)
        {
            string accId = "";
            if (accountName == null || accountName == String.Empty)
                return accId;
            try
            {
                CRMQuery crmQry = new CRMQuery();
                crmQry.Credentials = System.Net.CredentialCache.DefaultCredentials;
                crmQry.Url = m_settings.CRMPath + "CRMQuery.srf";

                string query = "<fetch mapping='logical'>";
                query += "<entity name='account'><attribute name = 'accountid'/>";
                query += "<filter type='and'>";
                // SecurityElement.Escape turns <, >, &, " and ' into entities so a value cannot
                // close the single-quoted attribute; for example "A&B" is sent as "A&amp;B".
                query += "<condition attribute = 'name' operator='like' value='" + System.Security.SecurityElement.Escape(accountName) + "'/>";
                if (accountZip != null && accountZip != String.Empty)
                {
                    query += "<condition attribute = 'address1_postalcode' operator='like' value='" + System.Security.SecurityElement.Escape(accountZip) + "'/>";
                }
                query += "</filter></entity></fetch>";

                string qryResult = crmQry.ExecuteQuery(m_userAuth, query);

                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(qryResult);

                // GetElementsByTagName searches the whole reply in document order, so when several
                // accounts match, the id of the first one listed is returned.
                XmlNodeList accountIdList = xmlDoc.GetElementsByTagName("accountid");

                if (accountIdList.Count > 0)
                    accId = accountIdList[0].InnerXml;
            }
            catch (System.Web.Services.Protocols.SoapException soapEx)
            {
                // Detail can be null on a SOAP fault; the null-conditional then adds nothing
                // instead of throwing inside the handler.
                ErrorManager.LogError(ErrorManager.ErrorType.ERROR, soapEx.Message + " " + soapEx.Detail?.OuterXml + " Source: " + soapEx.Source, m_tracer);
            }
            catch (Exception ex)
            {
                ErrorManager.LogError(ErrorManager.ErrorType.ERROR, ex.Message, m_tracer);
            }
            return accId;
        }

        /// <summary>
        /// Unlike the lookups, this has no empty-input check, and the postal code element is always
        /// written, even when empty. The id returned by Create is passed back; on any failure the
        /// error is logged and "" is returned.
        /// </summary>
        public string CreateAccount(string accountName, string accountZip)
        {
            string accId = "";
            try
            {
                CRMAccount crmAcc = new CRMAccount();
                crmAcc.Credentials = System.Net.CredentialCache.DefaultCredentials;
                crmAcc.Url = m_settings.CRMPath + "CRMAccount.srf";

                string accountXml = "<account>";
                accountXml += "<name>" + System.Security.SecurityElement.Escape(accountName) + "</name>";
                accountXml += "<address1_postalcode>" + System.Security.SecurityElement.Escape(accountZip) + "</address1_postalcode>";
                // The owner element's type attribute carries the integer value of
                // ObjectType.OBJ_SYSTEMUSER, and its content is the connected user's id, so the
                // account is owned by the service identity.
                accountXml += "<ownerid type=\"" + ((int)ObjectType.OBJ_SYSTEMUSER).ToString() + "\">";
                accountXml += m_userAuth.UserId + "</ownerid>";
                accountXml += "</account>";

                accId = crmAcc.Create(m_userAuth, accountXml);
            }
            catch (System.Web.Services.Protocols.SoapException soapEx)
            {
                ErrorManager.LogError(ErrorManager.ErrorType.ERROR, soapEx.Message + " " + soapEx.Detail?.OuterXml + " Source: " + soapEx.Source, m_tracer);
            }
            catch (Exception ex)
            {
                ErrorManager.LogError(ErrorManager.ErrorType.ERROR, ex.Message, m_tracer);
            }
            return accId;
        }

        /// <summary>
        /// Matches the subject title exactly ('eq'), unlike the 'like' used for accounts. Empty
        /// input returns "" without a server call, and errors are logged and also give "".
        /// </summary>
        public string GetSubjectId(string subjectName)
        {
            string subjectId = "";
            if (subjectName == null || subjectName == String.Empty)
                return subjectId;
            try
            {
                CRMQuery crmQry = new CRMQuery();
                crmQry.Credentials = System.Net.CredentialCache.DefaultCredentials;
                crmQry.Url = m_settings.CRMPath + "CRMQuery.srf";

                string query = "<fetch mapping='logical'>";
                query += "<entity name='subject'><attribute name = 'subjectid'/>";
                query += "<filter type='and'>";
                query += "<condition attribute = 'title' operator='eq' value='" + System.Security.SecurityElement.Escape(subjectName) + "'/>";
                query += "</filter></entity></fetch>";

                string qryResult = crmQry.ExecuteQuery(m_userAuth, query);

                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(qryResult);

                XmlNodeList subjectIdList = xmlDoc.GetElementsByTagName("subjectid");

                if (subjectIdList.Count > 0)
                    subjectId = subjectIdList[0].InnerXml;
            }
            catch (System.Web.Services.Protocols.SoapException soapEx)
            {
                ErrorManager.LogError(ErrorManager.ErrorType.ERROR, soapEx.Message + " " + soapEx.Detail?.OuterXml + " Source: " + soapEx.Source, m_tracer);
            }
            catch (Exception ex)
            {
                ErrorManager.LogError(ErrorManager.ErrorType.ERROR, ex.Message, m_tracer);
            }
            return subjectId;
        }

        /// <summary>
        /// The parent element is only written when a parent id is given, so CrmForwarder's call
        /// with null creates a subject with no parent. The parent id is inserted unescaped, as it
        /// comes from an earlier lookup or create.
        /// </summary>
        public string CreateSubject(string subjectName, string parentSubjectId)
        {
            string subjectId = "";
            try
            {
                CRMSubject crmSubj = new CRMSubject();
                crmSubj.Credentials = System.Net.CredentialCache.DefaultCredentials;
                crmSubj.Url = m_settings.CRMPath + "CRMSubject.srf";

                string subjectXml = "<subject>";
                subjectXml += "<title>" + System.Security.SecurityElement.Escape(subjectName) + "</title>";
                // featuremask is always sent as the fixed value 1.
                subjectXml += "<featuremask>1</featuremask>";
                if (parentSubjectId != null && parentSubjectId != String.Empty)
                {
                    subjectXml += "<parentsubject>" + parentSubjectId + "</parentsubject>";
                }
                subjectXml += "</subject>";

                subjectId = crmSubj.Create(m_userAuth, subjectXml);
            }
            catch (System.Web.Services.Protocols.SoapException soapEx)
            {
                ErrorManager.LogError(ErrorManager.ErrorType.ERROR, soapEx.Message + " " + soapEx.Detail?.OuterXml + " Source: " + soapEx.Source, m_tracer);
            }
            catch (Exception ex)
            {
                ErrorManager.LogError(ErrorManager.ErrorType.ERROR, ex.Message, m_tracer);
            }
            return subjectId;
        }

        /// <summary>
        /// Builds the incident XML and creates it. Unlike the other create methods, failures are
        /// logged with the XML built so far and then rethrown, so CrmForwarder's handlers decide
        /// whether the alert is acknowledged.
        /// </summary>
        public void CreateCase(Alert alert, string alertId, string title, int priorityCode, int caseOriginCode, string description, string accountId, string subjectId, string contractId, string contractLineId)
        {
            // Declared outside the try so both catch blocks can log whatever part of the case XML
            // was built before the failure.
            string caseXml = "";
            try
            {
                CRMIncident crmIncident = new CRMIncident();
                crmIncident.Credentials = System.Net.CredentialCache.DefaultCredentials;
                crmIncident.Url = m_settings.CRMPath + "CRMIncident.srf";

                // The description goes through Utilities.RemoveEndSpace before escaping, so the
                // escaping applies to the final text sent.
                description = Utilities.RemoveEndSpace(description);
                description = System.Security.SecurityElement.Escape(description);

                caseXml = "<incident>";
                // The case id is set to the alert id string; UpdateAlert later addresses the case
                // by the same string, so both must use the same GUID format.
                caseXml += "<incidentid>" + alertId + "</incidentid>";
                caseXml += "<title>" + System.Security.SecurityElement.Escape(Utilities.RemoveEndSpace(title)) + "</title>";
                caseXml += "<accountid>" + accountId + "</accountid>";
                caseXml += "<subjectid>" + subjectId + "</subjectid>";
                // A contract line is only written when a contract id is present, so a line id
                // without a contract is dropped.
                if (contractId != null && contractId != String.Empty)
                {
                    caseXml += "<contractid>" + contractId + "</contractid>";
                    if (contractLineId != null && contractLineId != String.Empty)
                    {
                        caseXml += "<contractdetailid>" + contractLineId + "</contractdetailid>";
                    }
                }
                caseXml += "<description>" + description + "</description>";
                caseXml += "<prioritycode>" + priorityCode + "</prioritycode>";
                caseXml += "<caseorigincode>" + caseOriginCode + "</caseorigincode>";
                // statuscode is always sent as 1 on creation.
                caseXml += "<statuscode>1</statuscode>";
                // Configured extra fields from the alert are inserted before the owner element;
                // with no alert or no mappings this adds nothing.
                caseXml += FormatAdvancedFields(alert);
                caseXml += "<ownerid type=\"" + ((int)ObjectType.OBJ_SYSTEMUSER).ToString() + "\">";
                caseXml += m_userAuth.UserId + "</ownerid>";
                caseXml += "</incident>";

                crmIncident.Create(m_userAuth, caseXml);
            }
            catch (System.Web.Services.Protocols.SoapException soapEx)
            {
                ErrorManager.LogError(ErrorManager.ErrorType.ERROR, "Error while creating the case in the CRM.\n CaseXml :" + caseXml + "\n" + soapEx.Message + " " + soapEx.Detail?.OuterXml + " Source: " + soapEx.Source, m_tracer);
                // Rethrowing keeps the exception type, so a SoapException here still reaches
                // CrmForwarder's SoapException handler.
                throw;
            }
            catch (Exception ex)
            {
                ErrorManager.LogError(ErrorManager.ErrorType.ERROR, "Error while creating the case in the CRM.\n CaseXml :" + caseXml + "\n" + ex.Message, m_tracer);
                throw;
            }
        }

        /// <summary>
        /// Has no exception handling: a failure in any of the three server calls reaches
        /// UpdateAlert. Changes already made by earlier steps, such as cancelled activities or a
        /// new origin, are not undone.
        /// </summary>
        public void CancelCase(string caseId, int caseOriginCode)
        {
            CRMIncident crmIncident = new CRMIncident();
            crmIncident.Credentials = System.Net.CredentialCache.DefaultCredentials;
            crmIncident.Url = m_settings.CRMPath + "CRMIncident.srf";
            //When Cancelling the case, we need first to close all the activities
            CloseAllActivitiesForCase(caseId);
            //Change the case origin for posting a ticket PSS
            ChangeCaseOrigin(caseId, caseOriginCode);
            //Now that all the activities are closed we can cancel the case
            crmIncident.Cancel(m_userAuth, caseId, -1);
        }

        /// <summary>
        /// Builds a resolution activity tied to the case through objectid and owned by the
        /// connected user, then passes it to Close. The activity type code 140 and object type code
        /// 112 are sent as fixed values.
        /// </summary>
        public void ResolveCase(string caseId)
        {
            CRMIncident crmIncident = new CRMIncident();
            crmIncident.Credentials = System.Net.CredentialCache.DefaultCredentials;
            crmIncident.Url = m_settings.CRMPath + "CRMIncident.srf";
            string activityXml = "<activity><activitytypecode>140</activitytypecode>";
            activityXml += "<objecttypecode>112</objecttypecode>";
            activityXml += "<objectid>" + caseId + "</objectid>";
            activityXml += "<ownerid type=\"" + ((int)ObjectType.OBJ_SYSTEMUSER).ToString() + "\">";
            activityXml += m_userAuth.UserId + "</ownerid></activity>";
            //When Resolving the case, we need first to close all the activities
            CloseAllActivitiesForCase(caseId);
            //Now that all the activities are closed we can resolve the case
            crmIncident.Close(m_userAuth, activityXml, "", -1);
        }

        /// <summary>
        /// The origin is updated before Open is called, so if Open fails the case keeps the new
        /// origin but stays in its old state.
        /// </summary>
        public void ReactivateCase(string caseId, int caseOriginCode)
        {
            CRMIncident crmIncident = new CRMIncident();
            crmIncident.Credentials = System.Net.CredentialCache.DefaultCredentials;
            crmIncident.Url = m_settings.CRMPath + "CRMIncident.srf";
            //Change the case origin for posting a ticket PSS
            ChangeCaseOrigin(caseId, caseOriginCode);
            //Reactivate the case
            crmIncident.Open(m_userAuth, caseId, -1);
        }

        /// <summary>
        /// Requests only the statecode column and returns true only when the first statecode
        /// element's text is exactly "0"; a missing element, empty id or any other value gives
        /// false. Service and XML errors propagate to the caller.
        /// </summary>
        public bool IsCaseActive(string caseId)
        {
            if (caseId == null || caseId == String.Empty)
                return false;

            CRMIncident crmIncident = new CRMIncident();
            crmIncident.Credentials = System.Net.CredentialCache.DefaultCredentials;
            crmIncident.Url = m_settings.CRMPath + "CRMIncident.srf";
            string columnSet = "<columnset>";
            columnSet += "<column>statecode</column>";
            columnSet += "</columnset>";
            string caseInfo = crmIncident.Retrieve(m_userAuth, caseId, columnSet);

            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(caseInfo);

            XmlNodeList stateCodeList = xmlDoc.GetElementsByTagName("statecode");

            if (stateCodeList.Count > 0 && stateCodeList[0].InnerText == "0")
                return true;
            else
                return false;
        }

        /// <summary>
        /// Same retrieval as IsCaseActive but true only for a statecode of exactly "2"; UpdateAlert
        /// uses it to decide whether to reactivate.
        /// </summary>
        public bool IsCaseCancelled(string caseId)
        {
            if (caseId == null || caseId == String.Empty)
                return false;

            CRMIncident crmIncident = new CRMIncident();
            crmIncident.Credentials = System.Net.CredentialCache.DefaultCredentials;
            crmIncident.Url = m_settings.CRMPath + "CRMIncident.srf";
            string columnSet = "<columnset>";
            columnSet += "<column>statecode</column>";
            columnSet += "</columnset>";
            string caseInfo = crmIncident.Retrieve(m_userAuth, caseId, columnSet);

            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(caseInfo);

            XmlNodeList stateCodeList = xmlDoc.GetElementsByTagName("statecode");

            if (stateCodeList.Count > 0 && stateCodeList[0].InnerText == "2")
                return true;
            else
                return false;
        }

        /// <summary>
        /// Looks up a contract by exact number, and only contracts whose statecode is 2 match. An
        /// empty number returns "", which makes CrmForwarder skip the contract line lookup.
        /// </summary>
        public string GetContractId(string contractNumber)
        {
            string contractId = "";
            if (contractNumber == null || contractNumber == String.Empty)
                return contractId;
            try
            {
                CRMQuery crmQry = new CRMQuery();
                crmQry.Credentials = System.Net.CredentialCache.DefaultCredentials;
                crmQry.Url = m_settings.CRMPath + "CRMQuery.srf";

                string query = "<fetch mapping='logical'>";
                query += "<entity name='contract'><attribute name = 'contractid'/>";
                query += "<filter type='and'>";
                query += "<condition attribute = 'contractnumber' operator='eq' value='" + System.Security.SecurityElement.Escape(contractNumber) + "'/>";
                query += "<condition attribute = 'statecode' operator='eq' value='2'/>";
                query += "</filter></entity></fetch>";

                string qryResult = crmQry.ExecuteQuery(m_userAuth, query);

                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(qryResult);

                XmlNodeList contractIdList = xmlDoc.GetElementsByTagName("contractid");

                if (contractIdList.Count > 0)
                    contractId = contractIdList[0].InnerXml;
            }
            catch (System.Web.Services.Protocols.SoapException soapEx)
            {
                ErrorManager.LogError(ErrorManager.ErrorType.ERROR, soapEx.Message + " " + soapEx.Detail?.OuterXml + " Source: " + soapEx.Source, m_tracer);
            }
            catch (Exception ex)
            {
                ErrorManager.LogError(ErrorManager.ErrorType.ERROR, ex.Message, m_tracer);
            }
            return contractId;
        }

        /// <summary>
        /// Both the contract id and the line title must be non-empty; the line must belong to that
        /// contract and carry the exact title. Otherwise, or on error, "" is returned.
        /// </summary>
        public string GetContractLineId(string contractId, string contractLineName)
        {
            string contractLineId = "";
            if (contractId == null || contractId == String.Empty || contractLineName == null || contractLineName == String.Empty)
                return contractLineId;
            try
            {
                CRMQuery crmQry = new CRMQuery();
                crmQry.Credentials = System.Net.CredentialCache.DefaultCredentials;
                crmQry.Url = m_settings.CRMPath + "CRMQuery.srf";

                string query = "<fetch mapping='logical'>";
                query += "<entity name='contractdetail'><attribute name = 'contractdetailid'/>";
                query += "<filter type='and'>";
                query += "<condition attribute = 'contractid' operator='eq' value='" + System.Security.SecurityElement.Escape(contractId) + "'/>";
                query += "<condition attribute = 'title' operator='eq' value='" + System.Security.SecurityElement.Escape(contractLineName) + "'/>";
                query += "</filter></entity></fetch>";

                string qryResult = crmQry.ExecuteQuery(m_userAuth, query);

                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(qryResult);

                XmlNodeList contractIdList = xmlDoc.GetElementsByTagName("contractdetailid");

                if (contractIdList.Count > 0)
                    contractLineId = contractIdList[0].InnerXml;
            }
            catch (System.Web.Services.Protocols.SoapException soapEx)
            {
                ErrorManager.LogError(ErrorManager.ErrorType.ERROR, soapEx.Message + " " + soapEx.Detail?.OuterXml + " Source: " + soapEx.Source, m_tracer);
            }
            catch (Exception ex)
            {
                ErrorManager.LogError(ErrorManager.ErrorType.ERROR, ex.Message, m_tracer);
            }
            return contractLineId;
        }

        #endregion

        #region Private Methods
        /// <summary>
        /// Sends an incident document holding only caseorigincode to Update for the given case id;
        /// exceptions are not caught here.
        /// </summary>
        private void ChangeCaseOrigin(string caseId, int caseOriginCode)
        {
            CRMIncident crmIncident = new CRMIncident();
            crmIncident.Credentials = System.Net.CredentialCache.DefaultCredentials;
            crmIncident.Url = m_settings.CRMPath + "CRMIncident.srf";
            string incidentXml = "<incident><caseorigincode>" + caseOriginCode + "</caseorigincode></incident>";
            crmIncident.Update(m_userAuth, caseId, incidentXml);
        }

        /// <summary>
        /// Fetches the activity ids of the case's active activities, limited to the seven listed
        /// types, and cancels each one. With no matching activities the reply has no activityid
        /// elements and nothing is cancelled. If one cancellation throws, the loop stops, later
        /// activities stay active, and the exception reaches CancelCase or ResolveCase.
        /// </summary>
        private void CloseAllActivitiesForCase(string caseId)
        {
            CRMActivity crmActivity = new CRMActivity();
            crmActivity.Credentials = System.Net.CredentialCache.DefaultCredentials;
            crmActivity.Url = m_settings.CRMPath + "CRMActivity.srf";

            CObjectName incidentObject = new CObjectName();
            incidentObject.Id = caseId;
            incidentObject.Type = ObjectType.OBJ_INCIDENT;

            string columnSet = "<columnset>";
            columnSet += "<column>activityid</column>";
            columnSet += "</columnset>";

            ObjectType[] oType = new ObjectType[] { ObjectType.OBJ_FAX, ObjectType.OBJ_PHONECALL, ObjectType.OBJ_TASK, ObjectType.OBJ_CAMPAIGNRESPONSE, ObjectType.OBJ_APPOINTMENT, ObjectType.OBJ_LETTER, ObjectType.OBJ_EMAIL };
            ACTIVITY_STATE[] actState = new ACTIVITY_STATE[] { ACTIVITY_STATE.ACTIVITY_ACTIVE };

            // The two empty strings and the type and state arrays narrow the retrieval; only the
            // activityid column is requested, since that is all the loop reads.
            string activities = crmActivity.RetrieveByObject(m_userAuth, incidentObject, "", "", oType, actState, columnSet);

            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(activities);

            XmlNodeList activityIdList = xmlDoc.GetElementsByTagName("activityid");
            foreach (XmlNode node in activityIdList)
            {
                // A separate proxy is built for each cancellation, configured the same way as the
                // retrieval proxy.
                CRMActivity closeActivity = new CRMActivity();
                closeActivity.Credentials = System.Net.CredentialCache.DefaultCredentials;
                closeActivity.Url = m_settings.CRMPath + "CRMActivity.srf";
                closeActivity.Cancel(m_userAuth, node.InnerText, -1);
            }
        }

        /// <summary>
        /// Returns "" for a null alert. For each mapping where both names are non-empty, it emits
        /// an element named after the CRM field and holding the alert's value, with null giving an
        /// empty element; for example a CRM field new_x with value abc gives
        /// "&lt;new_x&gt;abc&lt;/new_x&gt;".
        /// </summary>
        private string FormatAdvancedFields(Alert alert)
        {
            string res = "";

            if (alert == null)
                return res;

            foreach (AdvancedFieldsMapping afm in m_settings.AdvancedFieldsMapping)
            {
                string xmlElementToAdd = "";
                if (afm.MOMField != null && afm.MOMField != String.Empty && afm.CRMField != null && afm.CRMField != String.Empty)
                {
                    try
                    {
                        xmlElementToAdd = "<" + afm.CRMField + ">";
                        string momFieldVal = Utilities.GetAdvancedField(alert, afm.MOMField);
                        xmlElementToAdd += momFieldVal != null ? momFieldVal : "";
                        xmlElementToAdd += "</" + afm.CRMField + ">";
                        // The element is only added to the result after the value was read, so a
                        // mapping that throws adds nothing and the other mappings still go
                        // through.
                        res += xmlElementToAdd;
                    }
                    catch (System.Exception ex)
                    {
                        // Logged at INFO level because one unmapped property does not stop the
                        // case from being created.
                        ErrorManager.LogError(ErrorManager.ErrorType.INFO, "The MOM's property " + afm.MOMField + " cannot be mapped on the CRM's property " + afm.CRMField + ". Error : " + ex.Message, m_tracer);
                    }
                }
            }
            return res;
        }
        #endregion
    }
}
