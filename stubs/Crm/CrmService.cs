// Stand-in for the CRM SDK's web service proxies, not the CRM server itself: each class keeps Url
// and Credentials as its callers set them and does the server's work on records kept as XML files,
// ENTITY/ID.xml in the folder that a file: Url names. Only the members the connectors call are here.
using System;
using System.IO;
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
            activityTypeName = "activity";
            return Read("activity", id, "");
        }
    }
}
