// Test helper: a Lab with part 002's shipped settings in the .config file next to its assembly,
// pointing at the lab's CRM records and monitoring stand-in, and a service the test starts.
using System;
using System.IO;
using System.Xml;
using MOMCRMConnector;

public class Part002Lab : Lab
{
    /// <summary>
    /// The settings file that the MOMCRMConnector assembly reads: its own path plus ".config".
    /// </summary>
    public static readonly string ConfigFile = typeof(AppSettingsLoader).Assembly.Location + ".config";
    /// <summary>
    /// One service per lab, which Dispose stops.
    /// </summary>
    public readonly Service Connector = new Service();

    public Part002Lab(string alerts = "", string resolutionStates = "<ResolutionState><Id>0</Id><Name>New</Name></ResolutionState>", string connectors = "", string version = "5.0.2911.0")
        : base(alerts, resolutionStates, connectors, version)
    {
        // Copied over on each lab, so settings changed by an earlier test do not carry over.
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "shipped.config"), ConfigFile, true);
        Set("McfWebServiceUri", MomUrl + "/ConnectorServiceV2.asmx");
        // CRM is reached as a file URI to CrmFolder, with a trailing slash.
        Set("CRMPath", new Uri(CrmFolder).AbsoluteUri + "/");
        Set("TraceFilePath", Path.Combine(Root, "trace.log"));
        Set("UpdateInterval", "300");
        Set("PollingPeriod", "300");
        // Contract CON-01 and its Support line, which the ServiceTests mapping
        // SRV1=Contoso|98052|CON-01|Support resolves to these two ids.
        Record("contract", "{c0000000-0000-0000-0000-000000000001}", "<contractnumber>CON-01</contractnumber><statecode>2</statecode>");
        Record("contractdetail", "{d0000000-0000-0000-0000-000000000001}", "<contractid>{c0000000-0000-0000-0000-000000000001}</contractid><title>Support</title>");
    }

    /// <summary>
    /// Loads, edits and saves the whole file on each call. The key must already exist in the
    /// shipped file, or the cast result is null and SetAttribute throws.
    /// </summary>
    public void Set(string key, string value)
    {
        XmlDocument config = new XmlDocument();
        config.Load(ConfigFile);
        ((XmlElement)config.SelectSingleNode("//add[@key='" + key + "']")).SetAttribute("value", value);
        config.Save(ConfigFile);
    }

    public string Get(string key)
    {
        // Uses Lab.Load, which retries while the running service may be writing the file. A
        // missing key throws.
        XmlDocument config = Load(ConfigFile);
        return config.SelectSingleNode("//add[@key='" + key + "']/@value").Value;
    }

    public string Trace()
    {
        string file = Path.Combine(Root, "trace.log");
        // Empty until the service has traced something.
        return File.Exists(file) ? File.ReadAllText(file) : "";
    }

    /// <summary>The connector element for the data file, and its id in the settings.</summary>
    public static string RegisteredConnector(string id, string initialized, string acks = "")
    {
        // Acks are inserted after Initialized, inside the connector element.
        return "<Connector><Id>" + id + "</Id><Name>MOMCRMConnector</Name><Initialized>" + initialized + "</Initialized>" + acks + "</Connector>";
    }

    public void UseRegistration(string id)
    {
        Set("McfRegistrationID", id);
        // Marks the id as registered, so the service starts with this connector instead of
        // registering a new one.
        Set("IsRegistered", "True");
    }

    public string Field(string entity, string id, string field)
    {
        // Rebuilds the id through Guid, so "{ABC...}" and "abc..." both map to the lowercase
        // braced file name that Lab.Record writes for NewId ids.
        string file = Path.Combine(CrmFolder, entity, "{" + new Guid(id) + "}.xml");
        if (!File.Exists(file)) return null;
        XmlDocument record = Load(file);
        // The first child element with that name. The result is null when the record or the field
        // does not exist.
        XmlNode node = record.DocumentElement[field];
        return node == null ? null : node.InnerText;
    }

    public override void Dispose()
    {
        // Stopping a service that never started may throw. The exception is ignored so that the
        // base still stops the server.
        try { Connector.StopNow(); } catch (Exception) { }
        base.Dispose();
    }

    /// <summary>The service, started, paused, continued and stopped as its service manager does.</summary>
    public class Service : MomConnectorService
    {
        /// <summary>
        /// Calls the protected service handlers directly. Pause and continue do nothing when
        /// CanPauseAndContinue is false.
        /// </summary>
        public void StartNow() { OnStart(new string[0]); }
        public void PauseNow() { if (CanPauseAndContinue) OnPause(); }
        public void ContinueNow() { if (CanPauseAndContinue) OnContinue(); }
        public void StopNow() { OnStop(); }
    }
}
