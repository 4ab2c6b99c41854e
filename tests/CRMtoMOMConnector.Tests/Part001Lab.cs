// Test helper: a Lab with part 001's shipped settings file installed, pointing at the lab's CRM
// records and monitoring stand-in.
using System;
using System.IO;
using System.Xml;
using CRMtoMOMConnector.Config;

public class Part001Lab : Lab
{
    public static readonly string InstallFolder = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + "\\MOMCRMConnector";
    public static readonly string SettingsFile = InstallFolder + "\\CRMMOMConnectorConfig.xml";
    public static readonly string TraceFile = InstallFolder + "\\logCRMMOM.txt";

    public Part001Lab(string alerts = "", string connectors = "") : base(alerts, connectors: connectors)
    {
        // Connectors of earlier tests write their ForwardeeID back when finalized.
        GC.Collect();
        GC.WaitForPendingFinalizers();
        Directory.CreateDirectory(InstallFolder);
        XmlDocument settings = new XmlDocument();
        settings.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CRMMOMConnectorConfig.xml"));
        settings.SelectSingleNode("//CRMServerURL").InnerText = new Uri(Root).AbsoluteUri;
        settings.SelectSingleNode("//MOMServerURL").InnerText = MomUrl;
        settings.Save(SettingsFile);
        File.Delete(TraceFile);
    }

    public AppSettingManager Settings { get { return new AppSettingManager(SettingsFile); } }

    /// <summary>A case owned by the lab's user, with the given origin code and fields.</summary>
    public void Case(string id, string origin, string fields = "")
    {
        Record("incident", id, "<caseorigincode>" + origin + "</caseorigincode><ticketnumber>CAS-" + id.Substring(1, 4) + "</ticketnumber><ownerid type=\"8\">" + UserId + "</ownerid>" + fields);
    }

    public string RecordXml(string entity, string id)
    {
        return File.ReadAllText(Path.Combine(CrmFolder, entity, id + ".xml"));
    }
}
