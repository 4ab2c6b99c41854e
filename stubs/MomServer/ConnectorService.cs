// Stand-in for the monitoring server's connector framework web service, not the real server: it
// answers SOAP 1.1 document/literal requests at http://localhost:PORT/ConnectorServiceV2.asmx and
// keeps its whole state (version, resolution states, connectors, alerts) in an XML data file that
// it reads at start and writes after each change. Usage: MomServer.exe PORT DATAFILE
using System;
using System.Net;
using System.Security;
using System.Text;
using System.Threading;
using System.Xml;

namespace MomServer
{
    /// <summary>
    /// Serves one request at a time on a background thread. The element inside the SOAP Body names
    /// the operation, and Invoke runs it under a lock on the data document. The result is wrapped
    /// in an element named after the operation plus Response, and any exception becomes a SOAP
    /// fault with status 500. Every operation but GetGlobalConfig and GetData, which return early,
    /// saves the data file before answering. Each alert carries an AckId that Modified replaces on
    /// every insert or update, and each connector keeps one Ack per alert holding the AckId it last
    /// acknowledged. GetData lists an alert as new when the connector has no Ack for it, and as
    /// updated when its Ack differs. Modified moves the changing connector's own Ack forward when
    /// it has one, so its own updates are not reported back to it. A connector must be initialized
    /// before GetData, and must not be initialized when Cleanup removes it.
    /// </summary>
    public class ConnectorService
    {
        public const string Ns = "http://www.microsoft.com/EnterpriseManagement/Mom/Connector/V2";
        private const string SoapNs = "http://schemas.xmlsoap.org/soap/envelope/";

        private readonly HttpListener listener = new HttpListener();
        private readonly string dataFile;
        private readonly XmlDocument data = new XmlDocument();
        private readonly XmlNamespaceManager names;

        public ConnectorService(int port, string dataFile)
        {
            this.dataFile = dataFile;
            data.Load(dataFile);
            names = new XmlNamespaceManager(data.NameTable);
            names.AddNamespace("m", Ns);
            foreach (XmlElement alert in data.SelectNodes("/MomServer/Alerts/m:Alert[not(m:AckId)]", names))
                Field(alert, "AckId").InnerText = Guid.NewGuid().ToString();
            listener.Prefixes.Add("http://localhost:" + port + "/");
        }

        public static void Main(string[] args)
        {
            ConnectorService service = new ConnectorService(int.Parse(args[0]), args[1]);
            service.Start();
            Console.WriteLine("Listening at http://localhost:" + args[0] + "/ConnectorServiceV2.asmx");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            listener.Start();
            Thread thread = new Thread(Serve);
            thread.IsBackground = true;
            thread.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                Answer(context);
            }
        }

        private void Answer(HttpListenerContext context)
        {
            if (!string.Equals(context.Request.Url.AbsolutePath, "/ConnectorServiceV2.asmx", StringComparison.OrdinalIgnoreCase))
            {
                context.Response.StatusCode = 404;
                context.Response.Close();
                return;
            }
            string body;
            try
            {
                XmlDocument request = new XmlDocument();
                request.Load(context.Request.InputStream);
                XmlElement call = (XmlElement)request.SelectSingleNode("/*[local-name()='Envelope']/*[local-name()='Body']/*");
                string result;
                lock (data)
                {
                    result = Invoke(call);
                }
                body = "<" + call.LocalName + "Response xmlns=\"" + Ns + "\">" + result + "</" + call.LocalName + "Response>";
                context.Response.StatusCode = 200;
            }
            catch (Exception e)
            {
                body = "<soap:Fault><faultcode>soap:Server</faultcode><faultstring>" + SecurityElement.Escape(e.Message) + "</faultstring><detail /></soap:Fault>";
                context.Response.StatusCode = 500;
            }
            byte[] bytes = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"" + SoapNs
                + "\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\"><soap:Body>"
                + body + "</soap:Body></soap:Envelope>");
            context.Response.ContentType = "text/xml; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private string Invoke(XmlElement call)
        {
            XmlElement connector;
            string result = "";
            switch (call.LocalName)
            {
                case "Setup":
                    result = "<SetupResult>" + Setup(Param(call, "ForwardeeName"), Param(call, "resolutionState")) + "</SetupResult>";
                    break;
                case "GetGlobalConfig":
                    return "<GetGlobalConfigResult>" + data.SelectSingleNode("/MomServer/Version").OuterXml
                        + data.SelectSingleNode("/MomServer/ResolutionStates").OuterXml + "</GetGlobalConfigResult>";
                case "GetData":
                    return "<GetDataResult>" + GetData(Connector(call), Param(call, "changeFlags"), int.Parse(Param(call, "maxCount"))) + "</GetDataResult>";
                case "SetBookmark":
                    Field(Connector(call), "Bookmark", "").InnerText = Param(call, "bookmark");
                    break;
                case "AckData":
                    connector = Connector(call);
                    foreach (XmlNode ackId in call.SelectNodes(".//*[local-name()='ackIds']/*"))
                    {
                        XmlNode alert = data.SelectSingleNode("/MomServer/Alerts/m:Alert[m:AckId='" + ackId.InnerText + "']/m:AlertId", names);
                        if (alert != null)
                            Acked(connector, alert.InnerText).InnerText = ackId.InnerText;
                    }
                    break;
                case "ReportRunning":
                    Field(Connector(call), "LastRunning", "").InnerText = Param(call, "time");
                    break;
                case "Initialize":
                    connector = Connector(call);
                    if (connector["Initialized"].InnerText == "true")
                        throw new Exception("Already initialized.");
                    connector["Initialized"].InnerText = "true";
                    break;
                case "Uninitialize":
                    Connector(call)["Initialized"].InnerText = "false";
                    break;
                case "UpdateAlerts":
                    result = "<UpdateAlertsResult><FailedUpdatedAlerts>" + UpdateAlerts(Connector(call), call) + "</FailedUpdatedAlerts></UpdateAlertsResult>";
                    break;
                case "Cleanup":
                    connector = Connector(call);
                    if (connector["Initialized"].InnerText == "true")
                        throw new Exception("Already initialized.");
                    connector.ParentNode.RemoveChild(connector);
                    break;
                case "InsertAlerts":
                    InsertAlerts(Connector(call), call);
                    break;
                default:
                    throw new Exception("Unknown operation " + call.LocalName + ".");
            }
            data.Save(dataFile);
            return result;
        }

        private static string Param(XmlElement call, string name)
        {
            XmlNode node = call.SelectSingleNode(".//*[local-name()='" + name + "']");
            return node == null ? null : node.InnerText;
        }

        private static string Now()
        {
            return XmlConvert.ToString(DateTime.Now, XmlDateTimeSerializationMode.Local);
        }

        private XmlElement Connector(XmlElement call)
        {
            string id = Param(call, "forwardeeId");
            XmlElement connector = (XmlElement)data.SelectSingleNode("/MomServer/Connectors/Connector[Id='" + id + "']");
            if (connector == null)
                throw new Exception("Forwardee id: " + id + " is invalid.");
            return connector;
        }

        /// <summary>
        /// A new id for a new name, its resolution state (if given) added to the server's states with
        /// the connector's name; an empty id when the name is already registered.
        /// </summary>
        private Guid Setup(string name, string resolutionState)
        {
            foreach (XmlNode registered in data.SelectNodes("/MomServer/Connectors/Connector/Name"))
                if (registered.InnerText == name)
                    return Guid.Empty;
            Guid id = Guid.NewGuid();
            XmlElement connector = data.CreateElement("Connector");
            connector.InnerXml = "<Id>" + id + "</Id><Name>" + SecurityElement.Escape(name) + "</Name><Initialized>false</Initialized>";
            data.SelectSingleNode("/MomServer/Connectors").AppendChild(connector);
            if (resolutionState != null)
            {
                XmlElement state = data.CreateElement("ResolutionState");
                state.InnerXml = "<Id>" + resolutionState + "</Id><Name>" + SecurityElement.Escape(name) + "</Name>";
                data.SelectSingleNode("/MomServer/ResolutionStates").AppendChild(state);
            }
            return id;
        }

        private XmlElement Field(XmlElement parent, string name, string ns = Ns)
        {
            XmlElement field = parent[name, ns];
            if (field == null)
                field = (XmlElement)parent.AppendChild(data.CreateElement(name, ns));
            return field;
        }

        /// <summary>The AckId of the alert's version that this connector acknowledged last.</summary>
        private XmlElement Acked(XmlElement connector, string alertId)
        {
            XmlElement ack = (XmlElement)connector.SelectSingleNode("Ack[@AlertId='" + alertId + "']");
            if (ack == null)
            {
                ack = (XmlElement)connector.AppendChild(data.CreateElement("Ack"));
                ack.SetAttribute("AlertId", alertId);
            }
            return ack;
        }

        /// <summary>
        /// New alerts: those this connector has not acknowledged; updated alerts: those changed by
        /// another party since it acknowledged them. At most maxCount of each, none changed before the bookmark.
        /// </summary>
        private string GetData(XmlElement connector, string changeFlags, int maxCount)
        {
            if (connector["Initialized"].InnerText != "true")
                throw new Exception("Forwardee id: " + connector["Id"].InnerText + " is not initialized.");
            StringBuilder newAlerts = new StringBuilder(), updatedAlerts = new StringBuilder();
            int newCount = 0, updatedCount = 0;
            XmlNode bookmark = connector["Bookmark"];
            foreach (XmlElement alert in data.SelectNodes("/MomServer/Alerts/m:Alert", names))
            {
                XmlElement modified = alert["TimeLastModified", Ns];
                if (bookmark != null && modified != null && XmlConvert.ToDateTime(modified.InnerText, XmlDateTimeSerializationMode.Local) < XmlConvert.ToDateTime(bookmark.InnerText, XmlDateTimeSerializationMode.Local))
                    continue;
                XmlElement ack = (XmlElement)connector.SelectSingleNode("Ack[@AlertId='" + alert["AlertId", Ns].InnerText + "']");
                if (ack == null && changeFlags.Contains("NewAlerts") && newCount++ < maxCount)
                    newAlerts.Append(alert.OuterXml);
                else if (ack != null && ack.InnerText != Field(alert, "AckId").InnerText && changeFlags.Contains("UpdatedAlerts") && updatedCount++ < maxCount)
                    updatedAlerts.Append(alert.OuterXml);
            }
            return "<NewAlerts>" + newAlerts + "</NewAlerts><UpdatedAlerts>" + updatedAlerts + "</UpdatedAlerts>";
        }

        /// <summary>Marks the alert changed by this connector: a new AckId that only the others have not acknowledged.</summary>
        private void Modified(XmlElement connector, XmlElement alert)
        {
            Field(alert, "TimeLastModified").InnerText = Now();
            Field(alert, "ModifiedBy").InnerText = connector["Name"].InnerText;
            Field(alert, "AckId").InnerText = Guid.NewGuid().ToString();
            if (connector.SelectSingleNode("Ack[@AlertId='" + alert["AlertId", Ns].InnerText + "']") != null)
                Acked(connector, alert["AlertId", Ns].InnerText).InnerText = alert["AckId", Ns].InnerText;
        }

        /// <summary>Applies each field whose UseExisting is false; returns the failed updates.</summary>
        private string UpdateAlerts(XmlElement connector, XmlElement call)
        {
            StringBuilder failed = new StringBuilder();
            foreach (XmlElement update in call.SelectNodes(".//m:AlertUpdate", names))
            {
                string id = update["AlertId", Ns].InnerText;
                XmlElement alert = (XmlElement)data.SelectSingleNode("/MomServer/Alerts/m:Alert[m:AlertId='" + id + "']", names);
                if (alert == null)
                {
                    failed.Append("<FailedUpdatedAlert><AlertId>" + id + "</AlertId><Error>InvalidAlertId</Error></FailedUpdatedAlert>");
                    continue;
                }
                foreach (XmlElement flag in update.SelectNodes("*[substring(local-name(), string-length(local-name()) - 10) = 'UseExisting' and text() = 'false']"))
                {
                    string name = flag.LocalName.Substring(0, flag.LocalName.Length - "UseExisting".Length);
                    if (name == "ResolutionState" && Field(alert, name).InnerText != update[name, Ns].InnerText)
                        Field(alert, "LastTimeStateModified").InnerText = Now();
                    Field(alert, name).InnerText = update[name, Ns].InnerText;
                }
                foreach (XmlElement insert in update.SelectNodes("m:AlertHistory/m:AlertHistoryInsert", names))
                {
                    XmlElement entry = data.CreateElement("AlertHistoryEntry", Ns);
                    Field(entry, "AlertHistoryId").InnerText = Guid.NewGuid().ToString();
                    if (insert["CommentUseExisting", Ns].InnerText == "false")
                        Field(entry, "Comment").InnerText = insert["Comment", Ns].InnerText;
                    Field(entry, "TimeModified").InnerText = Now();
                    Field(entry, "ModifiedBy").InnerText = connector["Name"].InnerText;
                    Field(entry, "ResolutionState").InnerText = Field(alert, "ResolutionState").InnerText;
                    Field(alert, "AlertHistory").AppendChild(entry);
                }
                Modified(connector, alert);
            }
            return failed.ToString();
        }

        private void InsertAlerts(XmlElement connector, XmlElement call)
        {
            foreach (XmlElement insert in call.SelectNodes(".//m:AlertInsert", names))
            {
                XmlElement alert = data.CreateElement("Alert", Ns);
                Field(alert, "AlertId").InnerText = Guid.NewGuid().ToString();
                foreach (XmlElement field in insert.SelectNodes("*"))
                    Field(alert, field.LocalName).InnerText = field.InnerText;
                Field(alert, "ResolutionState").InnerText = "0";
                Field(alert, "TimeRaised").InnerText = Now();
                Field(alert, "TimeAdded").InnerText = Now();
                Modified(connector, alert);
                data.SelectSingleNode("/MomServer/Alerts").AppendChild(alert);
            }
        }
    }
}
