/*
 * End-to-end tests of the service through Part002Lab.Service: registering on first start,
 * reinitializing, turning new alerts into cases and acknowledging them, changing cases for updated
 * alerts, retrying after CRM write failures, pause and continue, and tracing. Polling runs in the
 * background, so each test waits with Lab.WaitFor on a file change before it stops the service and
 * asserts. Tests share the static config file, the environment variables and the registry trace
 * switch, which is why parallel runs are turned off for the assembly.
 */
using System;
using System.IO;
using System.Threading;
using System.Xml;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ServiceTests
{
    private const string Disk = "<Name>Disk full</Name><Description>C: is full  </Description><Source>Disk</Source><Severity>CriticalError</Severity>";

    [Fact]
    public void FirstStartRegistersLaterStartsReuseTheRegistration()
    {
        using (Part002Lab lab = new Part002Lab())
        {
            // With no connector in the data file, the first start registers one and writes its id
            // to McfRegistrationID.
            lab.Connector.StartNow();
            lab.Connector.StopNow();
            string id = lab.Get("McfRegistrationID");
            // A second service reads the saved id and uses it: the connector is initialized while
            // it runs, and nothing about registration is logged.
            Part002Lab.Service later = new Part002Lab.Service();
            later.StartNow();
            string initialized = lab.Data().SelectSingleNode("//Connector/Initialized").InnerText;
            later.StopNow();

            Assert.Equal("True", lab.Get("IsRegistered"));
            Assert.Equal(id, lab.Data().SelectSingleNode("//Connector[Name='MOMCRMConnector']/Id").InnerText);
            // Registration claims resolution state 50 under the connector's name.
            Assert.Equal("MOMCRMConnector", lab.Data().SelectSingleNode("//ResolutionState[Id='50']/Name").InnerText);
            Assert.Equal("true", initialized);
            Assert.DoesNotContain("Registration", lab.EventLog());
        }
    }

    [Fact]
    public void StartReinitializesAnAlreadyInitializedConnectorAndSetsTheBookmark()
    {
        string id = Guid.NewGuid().ToString();
        using (Part002Lab lab = new Part002Lab(connectors: Part002Lab.RegisteredConnector(id, "true")))
        {
            lab.UseRegistration(id);
            // The saved last execution time becomes the connector's bookmark, compared here in
            // UTC.
            lab.Set("LastExecutionDate", "2026-12-01T08:00:00.0000000Z");
            Lab.Trace(true);
            lab.Connector.StartNow();

            Assert.Contains("already initilized, so uninitialize and reinitialize", lab.Trace());
            Assert.Equal("true", lab.Data().SelectSingleNode("//Connector/Initialized").InnerText);
            Assert.Equal(new DateTime(2026, 12, 1, 8, 0, 0, DateTimeKind.Utc),
                XmlConvert.ToDateTime(lab.Data().SelectSingleNode("//Connector/Bookmark").InnerText, XmlDateTimeSerializationMode.Utc));
        }
    }

    [Fact]
    public void NewAlertFromAMappedComputerBecomesACaseThenIsAcknowledged()
    {
        string first = Lab.NewId(), second = Lab.NewId(), unmapped = Lab.NewId(), id = Guid.NewGuid().ToString();
        // The second alert is listed first. "srv1" is lower case yet still matches SRV1 in the
        // mapping. PC9 has no mapping, so it gets no case but is still acknowledged, which gives
        // the three acks awaited below.
        using (Part002Lab lab = new Part002Lab(
            Lab.AlertXml(second, Disk + "<ComputerName>SRV2</ComputerName><TimeRaised>2026-12-13T10:05:00</TimeRaised>")
            + Lab.AlertXml(first, Disk + "<ComputerName>srv1</ComputerName><TimeRaised>2026-12-13T10:00:00</TimeRaised>")
            + Lab.AlertXml(unmapped, Disk + "<ComputerName>PC9</ComputerName>"),
            connectors: Part002Lab.RegisteredConnector(id, "false")))
        {
            lab.UseRegistration(id);
            lab.Set("ComputerMapping", "SRV1=Contoso|98052|CON-01|Support;SRV2=Fabrikam|10001||");
            // Contoso with postal code 98052 is seeded, so the SRV1 case reuses this account id.
            lab.Record("account", "{a0000000-0000-0000-0000-000000000001}", "<name>Contoso</name><address1_postalcode>98052</address1_postalcode>");
            lab.Connector.StartNow();
            Lab.WaitFor(() => lab.Data().SelectNodes("//Ack").Count == 3);
            lab.Connector.StopNow();

            Assert.Equal("srv1 Disk full", lab.Field("incident", first, "title"));
            Assert.Equal("{a0000000-0000-0000-0000-000000000001}", lab.Field("incident", first, "accountid"));
            Assert.Equal("{c0000000-0000-0000-0000-000000000001}", lab.Field("incident", first, "contractid"));
            Assert.Equal("{d0000000-0000-0000-0000-000000000001}", lab.Field("incident", first, "contractdetailid"));
            Assert.Equal("C: is full", lab.Field("incident", first, "description"));
            Assert.Equal("1", lab.Field("incident", first, "prioritycode"));
            Assert.Equal("4", lab.Field("incident", first, "caseorigincode"));
            Assert.Equal("Disk", lab.Field("incident", first, "new_source"));
            // The subject is the alert name under a parent titled "Monitoring", and both cases
            // share one subject record.
            string subject = lab.Field("incident", first, "subjectid");
            Assert.Equal("Disk full", lab.Field("subject", subject, "title"));
            Assert.Equal("Monitoring", lab.Field("subject", lab.Field("subject", subject, "parentsubject"), "title"));
            Assert.Equal(subject, lab.Field("incident", second, "subjectid"));
            Assert.Equal("Fabrikam", lab.Field("account", lab.Field("incident", second, "accountid"), "name"));
            Assert.Null(lab.Field("incident", second, "contractid"));
            Assert.Null(lab.Field("incident", unmapped, "title"));
        }
    }

    [Theory]
    [InlineData("200", "0", "2", "5", "2")]
    [InlineData("255", "0", "1", "4", "2")]
    [InlineData("50", "2", "0", "4", "0")]
    public void UpdatedAlertCancelsResolvesOrReactivatesItsCase(string alertState, string caseState, string newCaseState, string origin, string activityState)
    {
        string alert = Lab.NewId(), id = Guid.NewGuid().ToString();
        using (Part002Lab lab = new Part002Lab(Lab.AlertXml(alert, "<AckId>" + Guid.NewGuid() + "</AckId>").Replace("<ResolutionState>0<", "<ResolutionState>" + alertState + "<"),
            connectors: Part002Lab.RegisteredConnector(id, "false", "<Ack AlertId='" + new Guid(alert) + "'>" + Guid.NewGuid() + "</Ack>")))
        {
            lab.UseRegistration(id);
            // The case already exists with origin 4, so it is treated as one that came from an
            // alert.
            lab.Record("incident", alert, "<caseorigincode>4</caseorigincode><statecode>" + caseState + "</statecode>");
            // An open activity of type 137 attached to the case.
            lab.Record("activity", "{e0000000-0000-0000-0000-000000000001}", "<objectid>" + alert + "</objectid><activitytypecode>137</activitytypecode><statecode>0</statecode>");
            lab.Connector.StartNow();
            Lab.WaitFor(() => lab.Field("incident", alert, "statecode") != caseState);
            lab.Connector.StopNow();

            Assert.Equal(newCaseState, lab.Field("incident", alert, "statecode"));
            Assert.Equal(origin, lab.Field("incident", alert, "caseorigincode"));
            Assert.Equal(activityState, lab.Field("activity", "{e0000000-0000-0000-0000-000000000001}", "statecode"));
        }
    }

    [Theory]
    [InlineData("0", "incident", "0")]
    [InlineData("255", "activity", "1")]
    public void AnAlertThatCrmCouldNotTakeIsForwardedAgainOnceItCan(string alertState, string failingFolder, string caseState)
    {
        string alert = Lab.NewId(), id = Guid.NewGuid().ToString(), ackId = Guid.NewGuid().ToString();
        bool updated = alertState != "0";
        using (Part002Lab lab = new Part002Lab(Lab.AlertXml(alert, "<ComputerName>SRV1</ComputerName><AckId>" + ackId + "</AckId>").Replace("<ResolutionState>0<", "<ResolutionState>" + alertState + "<"),
            connectors: Part002Lab.RegisteredConnector(id, "false", updated ? "<Ack AlertId='" + new Guid(alert) + "'>" + Guid.NewGuid() + "</Ack>" : "")))
        {
            lab.UseRegistration(id);
            if (updated) lab.Record("incident", alert, "<statecode>0</statecode>");
            string folder = Path.Combine(lab.CrmFolder, failingFolder);
            // A file with the entity's name sits where the folder should be, so writing records
            // into it fails until it is deleted.
            File.WriteAllText(folder, "");
            lab.Connector.StartNow();
            // Waits for the first poll to finish.
            Lab.WaitFor(() => lab.Get("LastExecutionDate") != "");
            // No ack with this alert's AckId while CRM fails. After the file is removed, a later
            // poll creates or resolves the case and then acknowledges it.
            XmlNode ackWhileFailing = lab.Data().SelectSingleNode("//Ack[.='" + ackId + "']");
            File.Delete(folder);
            Lab.WaitFor(() => lab.Data().SelectSingleNode("//Ack[.='" + ackId + "']") != null);
            lab.Connector.StopNow();

            Assert.Null(ackWhileFailing);
            Assert.Equal(caseState, lab.Field("incident", alert, "statecode"));
            Assert.NotNull(lab.Data().SelectSingleNode("//Ack[.='" + ackId + "']"));
        }
    }

    [Fact]
    public void PauseStopsPollingContinueResumesItStopUninitializes()
    {
        string id = Guid.NewGuid().ToString();
        using (Part002Lab lab = new Part002Lab(connectors: Part002Lab.RegisteredConnector(id, "false")))
        {
            lab.UseRegistration(id);
            // A short update interval, so polls come often enough to see the time move.
            lab.Set("UpdateInterval", "20");
            lab.Connector.StartNow();
            Lab.WaitFor(() => lab.Get("LastExecutionDate") != "");
            lab.Connector.PauseNow();
            // After pausing, the last execution time must not change for a second.
            Thread.Sleep(500);
            string paused = lab.Get("LastExecutionDate");
            Thread.Sleep(1000);
            Assert.Equal(paused, lab.Get("LastExecutionDate"));

            lab.Connector.ContinueNow();
            Lab.WaitFor(() => lab.Get("LastExecutionDate") != paused);
            Assert.NotEqual(paused, lab.Get("LastExecutionDate"));

            lab.Connector.StopNow();
            // Stopping uninitializes the connector in the data file.
            Assert.Equal("false", lab.Data().SelectSingleNode("//Connector/Initialized").InnerText);
        }
    }

    [Fact]
    public void WithTraceOnTheTraceFileIsWrittenAndErrorsGoToTheEventLog()
    {
        using (Part002Lab lab = new Part002Lab())
        {
            // An id that is not a GUID makes start fail after tracing has begun, so the trace file
            // and the event log both have something to check.
            lab.UseRegistration("not a guid");
            Lab.Trace(true);

            Assert.ThrowsAny<Exception>(() => lab.Connector.StartNow());

            Assert.Contains("Initialize the Connector", lab.Trace());
            Assert.Contains("Cannot start the monitoring", lab.EventLog());
        }
    }
}
