// Test helper: CRM records in a temporary folder, the monitoring stand-in on a free loopback port
// with its data file there too, and the event log written as files under that folder.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml;
using Microsoft.Win32;
using MomServer;

public class Lab : IDisposable
{
    public readonly string Root = Path.Combine(Path.GetTempPath(), "crmmom-" + Guid.NewGuid().ToString("N"));
    public readonly string UserId = NewId();
    public readonly string DataFile;
    public readonly int Port;
    private readonly ConnectorService server;

    /// <param name="alerts">Alert elements (see AlertXml) for the data file.</param>
    public Lab(string alerts = "", string resolutionStates = "<ResolutionState><Id>0</Id><Name>New</Name></ResolutionState>", string connectors = "", string version = "5.0.2911.0")
    {
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(Root, "eventlog"));
        Record("systemuser", UserId, "<domainname>" + Environment.UserName + "</domainname><fullname>Ada Lovelace</fullname>");
        DataFile = Path.Combine(Root, "mom.xml");
        File.WriteAllText(DataFile, "<MomServer><Version>" + version + "</Version><ResolutionStates>" + resolutionStates
            + "</ResolutionStates><Connectors>" + connectors + "</Connectors><Alerts>" + alerts + "</Alerts></MomServer>");
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        server = new ConnectorService(Port, DataFile);
        server.Start();
    }

    public string CrmFolder { get { return Path.Combine(Root, "mscrmservices"); } }
    public string MomUrl { get { return "http://localhost:" + Port; } }

    public static string NewId() { return Guid.NewGuid().ToString("B"); }

    public static string AlertXml(string id, string fields = "")
    {
        return "<Alert xmlns='" + ConnectorService.Ns + "'><AlertId>" + new Guid(id) + "</AlertId><Name>Disk full</Name><ResolutionState>0</ResolutionState>" + fields + "</Alert>";
    }

    public void Record(string entity, string id, string fields)
    {
        Directory.CreateDirectory(Path.Combine(CrmFolder, entity));
        File.WriteAllText(Path.Combine(CrmFolder, entity, id + ".xml"), "<" + entity + "><" + entity + "id>" + id + "</" + entity + "id>" + fields + "</" + entity + ">");
    }

    public XmlDocument Data()
    {
        return Load(DataFile);
    }

    /// <summary>Loads an XML file that another thread may be writing (half written, or held open: a sharing violation under Mono).</summary>
    public static XmlDocument Load(string file)
    {
        for (int tries = 0; ; tries++)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(File.ReadAllText(file));
                return doc;
            }
            catch (Exception e) when (e is XmlException || e is IOException)
            {
                if (tries > 20) throw;
                Thread.Sleep(100);
            }
        }
    }

    /// <summary>The texts of a stored alert's field (or a path below it, such as AlertHistory/AlertHistoryEntry/Comment), joined by "|"; null if none.</summary>
    public string Alert(string id, string path)
    {
        XmlNamespaceManager ns = new XmlNamespaceManager(new NameTable());
        ns.AddNamespace("m", ConnectorService.Ns);
        string text = null;
        foreach (XmlNode node in Data().SelectNodes("//m:Alert[m:AlertId='" + new Guid(id) + "']/m:" + path.Replace("/", "/m:"), ns))
            text = (text == null ? "" : text + "|") + node.InnerText;
        return text;
    }

    public string EventLog()
    {
        string text = "";
        string folder = Path.Combine(Root, "eventlog");
        if (Directory.Exists(folder))
            foreach (string file in Directory.GetFiles(folder, "*.log", SearchOption.AllDirectories))
                text += File.ReadAllText(file);
        return text;
    }

    public static void Trace(bool on)
    {
        RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\MOMCRMConnector");
        if (on) key.SetValue("Trace", 1); else key.DeleteValue("Trace", false);
    }

    /// <summary>Runs Mono's installutil.exe, found beside its class library, with /u on the assembly; returns its exit code.</summary>
    public static int Uninstall(string assembly)
    {
        string installUtil = Path.Combine(Path.GetDirectoryName(typeof(object).Assembly.Location), "installutil.exe");
        System.Diagnostics.Process process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("mono", installUtil + " /u " + assembly) { UseShellExecute = false });
        process.WaitForExit();
        return process.ExitCode;
    }

    public static void WaitFor(Func<bool> condition)
    {
        for (int i = 0; i < 300 && !condition(); i++)
            Thread.Sleep(100);
    }

    public virtual void Dispose()
    {
        Trace(false);
        server.Stop();
    }
}
