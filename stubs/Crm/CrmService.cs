// Stand-in for the CRM SDK's web service proxies, not the CRM server itself: each class keeps Url
// and Credentials as its callers set them and does the server's work on records kept as XML files,
// ENTITY/ID.xml in the folder that a file: Url names. Only the members the connectors call are here.
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Net;
using System.Security;
using System.Web.Services.Protocols;
using System.Xml;

namespace Microsoft.Crm.Platform.Proxy
{
    public class CUserAuth
    {
        public string UserId;
    }

    /// <summary>Object type codes, the activity types agreeing with part 001's ActivityObjectType.</summary>
    public enum ObjectType
    {
        OBJ_SYSTEMUSER = 8,
        OBJ_INCIDENT = 112,
        OBJ_TASK = 134,
        OBJ_FAX = 136,
        OBJ_PHONECALL = 137,
        OBJ_EMAIL = 138,
        OBJ_LETTER = 141,
        OBJ_APPOINTMENT = 142,
        OBJ_CAMPAIGNRESPONSE = 4401
    }

    /// <summary>An activity's statecode.</summary>
    public enum ACTIVITY_STATE
    {
        ACTIVITY_ACTIVE = 0
    }

    public class CObjectName
    {
        public string Id;
        public ObjectType Type;
    }

    /// <summary>
    /// In this stub, Url only names a folder of XML record files and Credentials is never read,
    /// whereas the CRM SDK proxies send each call as a SOAP request to Url using those credentials.
    /// </summary>
    public abstract class CrmService
    {
        public string Url;
        public ICredentials Credentials;

        protected string Folder()
        {
            Uri uri;
            if (Url == null || !Uri.TryCreate(Url, UriKind.Absolute, out uri) || !uri.IsFile)
                throw Fault("The CRM URL is not a file: URL: " + Url);
            return Path.GetDirectoryName(uri.LocalPath);
        }

        protected string RecordPath(string entity, string id)
        {
            Guid guid;
            string name = Guid.TryParse(id, out guid) ? guid.ToString("B") : id;
            return Path.Combine(Path.Combine(Folder(), entity), name + ".xml");
        }

        protected XmlDocument Load(string entity, string id)
        {
            if (id == null || !File.Exists(RecordPath(entity, id)))
                throw Fault("There is no " + entity + " with id " + id + ".");
            XmlDocument doc = new XmlDocument();
            doc.Load(RecordPath(entity, id));
            return doc;
        }

        protected void Save(XmlDocument doc, string entity, string id)
        {
            Directory.CreateDirectory(Path.Combine(Folder(), entity));
            doc.Save(RecordPath(entity, id));
        }

        /// <summary>The record as XML, with only the columns of the column set unless it is empty.</summary>
        protected string Read(string entity, string id, string columnSet)
        {
            XmlElement record = Load(entity, id).DocumentElement;
            if (columnSet != null && columnSet.Length > 0)
            {
                XmlDocument columns = new XmlDocument();
                columns.LoadXml(columnSet);
                for (int i = record.ChildNodes.Count - 1; i >= 0; i--)
                    if (columns.SelectSingleNode("//column[text()='" + record.ChildNodes[i].Name + "']") == null)
                        record.RemoveChild(record.ChildNodes[i]);
            }
            return record.OuterXml;
        }

        /// <summary>Saves a new record; its id is the one the XML holds, or else a new one.</summary>
        protected string Create(string entity, string xml)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            XmlElement record = doc.DocumentElement;
            if (record.Name != entity)
                throw Fault("A " + record.Name + " is not a " + entity + ".");
            if (record[entity + "id"] == null)
                record.PrependChild(doc.CreateElement(entity + "id")).InnerText = Guid.NewGuid().ToString("B").ToUpper();
            if (record["statecode"] == null)
                record.AppendChild(doc.CreateElement("statecode")).InnerText = "0";
            string id = record[entity + "id"].InnerText;
            if (File.Exists(RecordPath(entity, id)))
                throw Fault("A " + entity + " with id " + id + " already exists.");
            Save(doc, entity, id);
            return id;
        }

        protected XmlDocument Update(string entity, string id, string xml)
        {
            XmlDocument doc = Load(entity, id);
            XmlDocument changes = new XmlDocument();
            changes.LoadXml(xml);
            foreach (XmlNode change in changes.DocumentElement.ChildNodes)
            {
                XmlNode old = doc.DocumentElement[change.Name];
                if (old != null)
                    doc.DocumentElement.RemoveChild(old);
                doc.DocumentElement.AppendChild(doc.ImportNode(change, true));
            }
            Save(doc, entity, id);
            return doc;
        }

        /// <summary>Sets statecode, and statuscode to the status given or, for -1, to the state's default status.</summary>
        protected XmlDocument SetState(string entity, string id, int state, int status, int defaultStatus)
        {
            return Update(entity, id, "<" + entity + "><statecode>" + state + "</statecode><statuscode>" + (status == -1 ? defaultStatus : status) + "</statuscode></" + entity + ">");
        }

        protected static SoapException Fault(string message)
        {
            XmlElement detail = new XmlDocument().CreateElement(SoapException.DetailElementName.Name, SoapException.DetailElementName.Namespace);
            detail.InnerXml = "<error><description>" + SecurityElement.Escape(message) + "</description></error>";
            return new SoapException(message, SoapException.ServerFaultCode, "", detail);
        }
    }

    public class BizUser : CrmService
    {
        /// <summary>The system user whose domainname is the name this process runs as.</summary>
        public CUserAuth WhoAmI()
        {
            string folder = Path.Combine(Folder(), "systemuser");
            if (Directory.Exists(folder))
            {
                foreach (string file in Directory.GetFiles(folder, "*.xml"))
                {
                    XmlDocument user = new XmlDocument();
                    user.Load(file);
                    XmlNode domainName = user.SelectSingleNode("/systemuser/domainname");
                    if (domainName != null && string.Equals(domainName.InnerText, Environment.UserName, StringComparison.OrdinalIgnoreCase))
                    {
                        CUserAuth auth = new CUserAuth();
                        auth.UserId = user.SelectSingleNode("/systemuser/systemuserid").InnerText;
                        return auth;
                    }
                }
            }
            throw Fault("No system user has the domain name " + Environment.UserName + ".");
        }

        /// <summary>
        /// Every method of this stub ignores the auth argument, so no record is refused or hidden
        /// for lack of privileges, as the CRM server can do.
        /// </summary>
        public string Retrieve(CUserAuth auth, string id, string columnSet)
        {
            return Read("systemuser", id, columnSet);
        }
    }

    public class CRMIncident : CrmService
    {
        public string Retrieve(CUserAuth auth, string id, string columnSet)
        {
            return Read("incident", id, columnSet);
        }

        public string Create(CUserAuth auth, string incidentXml)
        {
            return Create("incident", incidentXml);
        }

        public void Update(CUserAuth auth, string id, string incidentXml)
        {
            Update("incident", id, incidentXml);
        }

        public void Cancel(CUserAuth auth, string id, int status)
        {
            SetState("incident", id, 2, status, 6);
        }

        /// <summary>Resolves the case that the resolution activity names, saving the activity as completed.</summary>
        public void Close(CUserAuth auth, string resolutionXml, string subject, int status)
        {
            XmlDocument resolution = new XmlDocument();
            resolution.LoadXml(resolutionXml);
            string id = resolution.SelectSingleNode("/activity/objectid").InnerText;
            Load("incident", id);
            SetState("activity", Create("activity", resolutionXml), 1, -1, 2);
            SetState("incident", id, 1, status, 5);
        }

        public void Open(CUserAuth auth, string id, int status)
        {
            SetState("incident", id, 0, status, 1);
        }
    }

    public class CRMAccount : CrmService
    {
        public string Create(CUserAuth auth, string accountXml)
        {
            return Create("account", accountXml);
        }
    }

    public class CRMSubject : CrmService
    {
        public string Create(CUserAuth auth, string subjectXml)
        {
            return Create("subject", subjectXml);
        }
    }

    public class CRMQuery : CrmService
    {
        /// <summary>
        /// Runs a fetch query over one entity: each record that meets every eq or like condition of
        /// its filter (case-insensitive, % and _ as wildcards) gives a result with the attributes asked.
        /// </summary>
        public string ExecuteQuery(CUserAuth auth, string fetchXml)
        {
            XmlDocument fetch = new XmlDocument();
            fetch.LoadXml(fetchXml);
            string entity = fetch.SelectSingleNode("/fetch/entity/@name").Value;
            StringBuilder results = new StringBuilder("<resultset>");
            string folder = Path.Combine(Folder(), entity);
            foreach (string file in Directory.Exists(folder) ? Directory.GetFiles(folder, "*.xml") : new string[0])
            {
                XmlDocument record = new XmlDocument();
                record.Load(file);
                bool match = true;
                foreach (XmlElement condition in fetch.SelectNodes("/fetch/entity/filter/condition"))
                {
                    XmlNode field = record.DocumentElement[condition.GetAttribute("attribute")];
                    // Here any operator other than like is matched as eq, and all conditions must
                    // hold even in a filter of type "or". FetchXML itself also has operators such
                    // as ne, gt and null, and supports or filters.
                    string pattern = condition.GetAttribute("operator") == "like"
                        ? Regex.Escape(condition.GetAttribute("value")).Replace("%", ".*").Replace("_", ".")
                        : Regex.Escape(condition.GetAttribute("value"));
                    match = match && field != null && Regex.IsMatch(field.InnerText, "^" + pattern + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                }
                if (!match)
                    continue;
                results.Append("<result>");
                foreach (XmlElement attribute in fetch.SelectNodes("/fetch/entity/attribute"))
                {
                    XmlNode field = record.DocumentElement[attribute.GetAttribute("name")];
                    if (field != null)
                        results.Append(field.OuterXml);
                }
                results.Append("</result>");
            }
            return results.Append("</resultset>").ToString();
        }
    }

    public class CRMNotesManager : CrmService
    {
        public string Retrieve(CUserAuth auth, string id, string columnSet)
        {
            return Read("annotation", id, columnSet);
        }
    }

    public class CRMActivity : CrmService
    {
        public string Retrieve(CUserAuth auth, string id, out string activityTypeName)
        {
            // This stub always reports "activity" as the type name, whatever the record's
            // activitytypecode holds.
            activityTypeName = "activity";
            return Read("activity", id, "");
        }

        /// <summary>The activities of the given types and states regarding the object, each with the columns asked.</summary>
        public string RetrieveByObject(CUserAuth auth, CObjectName regarding, string from, string to, ObjectType[] types, ACTIVITY_STATE[] states, string columnSet)
        {
            StringBuilder activities = new StringBuilder("<activities>");
            string folder = Path.Combine(Folder(), "activity");
            foreach (string file in Directory.Exists(folder) ? Directory.GetFiles(folder, "*.xml") : new string[0])
            {
                XmlDocument activity = new XmlDocument();
                activity.Load(file);
                XmlNode objectId = activity.SelectSingleNode("/activity/objectid");
                if (objectId == null || !string.Equals(objectId.InnerText, regarding.Id, StringComparison.OrdinalIgnoreCase)
                    || Array.IndexOf(types, (ObjectType)int.Parse(activity.SelectSingleNode("/activity/activitytypecode").InnerText)) < 0
                    || Array.IndexOf(states, (ACTIVITY_STATE)int.Parse(activity.SelectSingleNode("/activity/statecode").InnerText)) < 0)
                    continue;
                activities.Append(Read("activity", activity.SelectSingleNode("/activity/activityid").InnerText, columnSet));
            }
            return activities.Append("</activities>").ToString();
        }

        public string Cancel(CUserAuth auth, string id, int status)
        {
            return SetState("activity", id, 2, status, 3).DocumentElement.OuterXml;
        }
    }
}
