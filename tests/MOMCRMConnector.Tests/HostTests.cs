/*
 * Tests McfServiceHost.Start, which starts the MOM-to-CRM service from a command line, a working
 * directory and a notification, and returns the service so it can be stopped. Registered prepares
 * each test: a data file with an initialized connector, its id set as McfRegistrationID, and
 * IsRegistered set to True. The tests then read the event log, the data file and the CRM record
 * files to see what the service did before StopService.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using MOMCRMConnector;
using Xunit;

public class HostTests
{
    private static Part002Lab Registered(string alerts = "", string acks = "")
    {
        string id = Guid.NewGuid().ToString();
        // Any acks are placed inside the connector element.
        Part002Lab lab = new Part002Lab(alerts, connectors: Part002Lab.RegisteredConnector(id, "true", acks));
        lab.UseRegistration(id);
        return lab;
    }

    [Fact]
    public void StartReportsRunningAndPollsNewAlertsOldestFirstAndUpdatedAlertsUntilStopped()
    {
        string older = Lab.NewId(), newer = Lab.NewId(), updated = Lab.NewId();
        // Newer is listed before older in the data file. The third alert's ResolutionState is
        // changed from 0 to 200, and an Ack for its id is kept in the connector, so it is handled
        // as an updated alert rather than a new one.
        using (Part002Lab lab = Registered(
            Lab.AlertXml(newer, "<ComputerName>SRV2</ComputerName><TimeRaised>2026-12-13T10:05:00</TimeRaised>")
            + Lab.AlertXml(older, "<ComputerName>SRV1</ComputerName><TimeRaised>2026-12-13T10:00:00</TimeRaised>")
            + Lab.AlertXml(updated, "<AckId>" + Guid.NewGuid() + "</AckId>").Replace("<ResolutionState>0<", "<ResolutionState>200<"),
            "<Ack AlertId='" + new Guid(updated) + "'>" + Guid.NewGuid() + "</Ack>"))
        {
            lab.Set("ComputerMapping", "SRV1=Contoso|98052||;SRV2=Contoso|||");
            lab.Record("incident", updated, "<statecode>0</statecode>");
            MOMCRMConnector.MOMCRMConnector service = McfServiceHost.Start("", "", null);
            // Waits, up to about 30 seconds, until a case exists for the newer alert and the
            // updated alert's case has state 2.
            Lab.WaitFor(() => lab.Field("incident", newer, "title") != null && lab.Field("incident", updated, "statecode") == "2");
            service.StopService();
            AppSettingsLoader.GetInstance().McfRegistrationID = "no longer polled";
            Thread.Sleep(1000);

            Assert.Contains("Scope 1: IsRunning = Running", lab.EventLog());
            Assert.NotNull(lab.Data().SelectSingleNode("//Connector/LastRunning"));
            Assert.Equal(lab.Field("incident", older, "accountid"), lab.Field("incident", newer, "accountid"));
            // An updated alert in state 200 sets the case origin to 5, as in the ServiceTests
            // theory for state 200.
            Assert.Equal("5", lab.Field("incident", updated, "caseorigincode"));
            Assert.DoesNotContain("Guid should contain", lab.EventLog());
        }
    }

    /// <summary>
    /// Each bad setting keeps the service stopped: the error is logged, IsRunning is reported as
    /// Stopped, and no LastRunning is written to the connector.
    /// </summary>
    [Theory]
    [InlineData("CRMPath", "", "The MOM CRM Connector is not correctly configured.CRMPath is missing.")]
    [InlineData("McfRegistrationID", "not a guid", "The Registration ID you have configured")]
    public void StartIsStoppedByInvalidSettings(string setting, string value, string error)
    {
        using (Part002Lab lab = Registered())
        {
            lab.Set(setting, value);
            McfServiceHost.Start("", "", null).StopService();

            Assert.Contains(error, lab.EventLog());
            Assert.Contains("Scope 1: IsRunning = Stopped", lab.EventLog());
            Assert.Null(lab.Data().SelectSingleNode("//Connector/LastRunning"));
        }
    }

    [Theory]
    [InlineData("echo hello", "EntryType: 4", "hello")]
    [InlineData("echo oops >&2", "EntryType: 1", "Error while executing the custom command locally: \r\noops")]
    [InlineData("seq 1 20000 >&2; echo done", "EntryType: 1", "Error while executing the custom command locally: \r\n1\r\n2\r\n")]
    public void ParametersRunTheCommandLineAndLogItsOutput(string command, string type, string entry)
    {
        string stubs = AppDomain.CurrentDomain.BaseDirectory;
        // Climbs from the test directory to the first folder that has stubs/cmd.
        while (!File.Exists(Path.Combine(stubs, "stubs", "cmd")))
            stubs = Path.GetDirectoryName(stubs.TrimEnd('/'));
        // PATH is colon-separated here, and the stubs folder is put first so its cmd is the one
        // that runs.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(stubs, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH"));
        using (Part002Lab lab = Registered())
        {
            // Start runs the command line. Running it in a task with a 60-second limit makes a
            // hang fail the test instead of blocking it.
            Assert.True(Task.Run(() => McfServiceHost.Start(command, lab.Root, null).StopService()).Wait(60000));

            // The pattern allows no "InstanceID" between the entry type and the text. Both must
            // therefore be in the same event log record: type 4 for stdout, type 1 for stderr. The
            // 20000-line case checks that the entry begins with the first lines of the output.
            Assert.Matches(type + "\n((?!InstanceID)[\\s\\S])*" + Regex.Escape(entry), lab.EventLog());
        }
    }

    [Theory]
    [InlineData("CH:SFD:HostRebound", "Service Cache Update|AlertCmdLine = '<>, AlertWorkingDir = </srv/work>")]
    [InlineData("CH:XYZ", "Notification not handled: CH:XYZ")]
    public void RefreshNotificationsSendTheParameterValuesOthersGoToTheBase(string notification, string entry)
    {
        using (Part002Lab lab = Registered())
        {
            McfServiceHost.Start("", "/srv/work", notification).StopService();

            Assert.Contains(entry, lab.EventLog());
        }
    }
}
