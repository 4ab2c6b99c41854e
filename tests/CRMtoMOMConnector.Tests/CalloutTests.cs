/*
 * Checks the CRM-to-monitoring callouts end to end. Each test builds a Part001Lab, sometimes
 * seeded with alerts, writes CRM records into it and fires a callout through CRMConnector,
 * ICRMCallout or CRMConnector's facade CRMMOMConnector. It then reads back what reached the
 * monitoring server's data file, the settings file, the trace file or the event log. Parallel runs
 * are turned off because every Part001Lab writes the same settings and trace files under Program
 * Files.
 */
using System;
using System.IO;
using CRMtoMOMConnector.Connector;
using CRMtoMOMConnector.Facades;
using CRMtoMOMConnector.Proxy;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class CalloutTests
{
    [Fact]
    public void CaseCreatedWithTheConnectorsOriginAcknowledgesItsAlert()
    {
        // Two cases that differ only in origin code, 4 and 1: only the case with origin 4 is
        // expected to change its alert.
        string mine = Lab.NewId(), other = Lab.NewId();
        using (Part001Lab lab = new Part001Lab(Lab.AlertXml(mine) + Lab.AlertXml(other)))
        {
            lab.Case(mine, "4");
            lab.Case(other, "1");
            ICRMCallout callout = new CRMConnector();
            callout.PostCreate(112, mine, lab.RecordXml("incident", mine));
            // Polls until the ticket reaches the alert rather than assuming the ICRMCallout call
            // has finished when PostCreate returns.
            Lab.WaitFor(() => lab.Alert(mine, "TicketID") != null);
            new CRMMOMConnector(112, other, lab.RecordXml("incident", other)).PostCreate();

            Assert.Equal("50", lab.Alert(mine, "ResolutionState"));
            Assert.Equal("InProgress", lab.Alert(mine, "CustomField1"));
            // The expected ticket is the ticketnumber that Part001Lab.Case wrote: CAS- followed by
            // characters 1 to 4 of the id.
            Assert.Equal("CAS-" + mine.Substring(1, 4), lab.Alert(mine, "TicketID"));
            Assert.Equal("0", lab.Alert(other, "ResolutionState"));
            Assert.Null(lab.Alert(other, "TicketID"));
        }
    }

    [Fact]
    public void NoteCreatedOrUpdatedAddsAHistoryComment()
    {
        string c = Lab.NewId(), note = Lab.NewId();
        using (Part001Lab lab = new Part001Lab(Lab.AlertXml(c)))
        {
            lab.Case(c, "4");
            lab.Record("annotation", note, "<objectid>" + c + "</objectid><subject>Called</subject><notetext>rebooted</notetext>");
            // The update callout gets an empty record, so the second comment can only come from
            // the note record rewritten just before it.
            new CRMMOMConnector(5, note, lab.RecordXml("annotation", note)).PostCreate();
            lab.Record("annotation", note, "<objectid>" + c + "</objectid><subject>Called</subject><notetext>fixed</notetext>");
            new CRMMOMConnector(5, note, "").PostUpdate();

            // Both comments are expected in order, first the note's create and then its update,
            // separated by |.
            Assert.Matches(@"^NOTES -> Called: \s+rebooted\|NOTES -> Called: \s+fixed$", lab.Alert(c, "AlertHistory/AlertHistoryEntry/Comment"));
        }
    }

    [Fact]
    public void ActivityCreatedOrUpdatedAddsACommentNamingItsTypeButAFaxAddsNone()
    {
        string c = Lab.NewId(), phone = Lab.NewId(), fax = Lab.NewId();
        using (Part001Lab lab = new Part001Lab(Lab.AlertXml(c)))
        {
            lab.Case(c, "4");
            lab.Record("activity", phone, "<objectid>" + c + "</objectid><activitytypecode>137</activitytypecode><subject>Phoned</subject><description>no answer</description>");
            lab.Record("activity", fax, "<objectid>" + c + "</objectid><activitytypecode>136</activitytypecode><subject>Faxed</subject><description>form</description>");
            // The phone activity fires twice, on create and on update, and the fax fires once. The
            // pattern allows exactly two phone comments and nothing from the fax.
            new CRMMOMConnector(134, phone, lab.RecordXml("activity", phone)).PostCreate();
            new CRMMOMConnector(134, fax, lab.RecordXml("activity", fax)).PostCreate();
            new CRMMOMConnector(134, phone, "").PostUpdate();

            Assert.Matches(@"^PHONE ACTIVITY -> Phoned: \s+no answer\|PHONE ACTIVITY -> Phoned: \s+no answer$", lab.Alert(c, "AlertHistory/AlertHistoryEntry/Comment"));
        }
    }

    /// <summary>
    /// Each row maps a case status code to the expected CustomField1 text and ResolutionState. For
    /// example, status 5 gives ProblemSolved and 255, and only that row also puts the owner's name
    /// in CustomField3. CustomField2 holds the owner in every row.
    /// </summary>
    [Theory]
    [InlineData("1", "InProgress", "50", null)]
    [InlineData("5", "ProblemSolved", "255", "Ada Lovelace")]
    [InlineData("6", "Canceled", "200", null)]
    [InlineData("2", "OnHold", "0", null)]
    public void CaseUpdatedWritesItsStatusOwnerAndResolutionState(string status, string name, string state, string solvedBy)
    {
        string c = Lab.NewId();
        using (Part001Lab lab = new Part001Lab(Lab.AlertXml(c)))
        {
            lab.Case(c, "4", "<statuscode>" + status + "</statuscode>");
            new CRMMOMConnector(112, c, "").PostUpdate();

            Assert.Equal(name, lab.Alert(c, "CustomField1"));
            Assert.Equal("Ada Lovelace", lab.Alert(c, "CustomField2"));
            Assert.Equal(state, lab.Alert(c, "ResolutionState"));
            Assert.Equal(solvedBy, lab.Alert(c, "CustomField3"));
        }
    }

    [Fact]
    public void DeletedCaseMarksItsAlertDeleted()
    {
        string c = Lab.NewId();
        using (Part001Lab lab = new Part001Lab(Lab.AlertXml(c)))
        {
            lab.Case(c, "4");
            // A delete needs no record body; the alert is expected to read Deleted with resolution
            // state 210.
            new CRMMOMConnector(112, c, "").PostDelete();

            Assert.Equal("Deleted", lab.Alert(c, "CustomField1"));
            Assert.Equal("210", lab.Alert(c, "ResolutionState"));
        }
    }

    [Fact]
    public void FirstCalloutRegistersAndSavesTheForwardeeIdLaterOnesReuseIt()
    {
        string c = Lab.NewId();
        using (Part001Lab lab = new Part001Lab(Lab.AlertXml(c)))
        {
            lab.Case(c, "4");
            new CRMMOMConnector(112, c, "").PostDelete();
            // Captures the id the first callout registered and saved; the next callouts must reuse
            // it.
            string id = lab.Settings.GetValue("CRMtoMOM", "ForwardeeID");
            new CRMMOMConnector(112, c, "").PostDelete();

            lab.Settings.SetValue("CRMtoMOM", "http://localhost/crm", "CRMServerURL");
            // A changed CRMServerURL must not make the next callout register again. The server's
            // Setup gives an empty Guid for a name that is already registered, so a second
            // registration would leave no usable id.
            new CRMConnector().PostUpdate(112, c, "");
            // Finalizes the connectors so any ForwardeeID they write back lands in the settings
            // file before it is read.
            GC.Collect();
            GC.WaitForPendingFinalizers();

            Assert.Equal(id, lab.Data().SelectSingleNode("//Connector[Name='CRMtoMOMConnector']/Id").InnerText);
            Assert.Equal(1, lab.Data().SelectNodes("//Connector").Count);
            Assert.Equal(id, lab.Settings.GetValue("CRMtoMOM", "ForwardeeID"));
        }
    }

    [Fact]
    public void InsertAlertAndUpdateAlertsReachTheMonitoringServer()
    {
        using (Part001Lab lab = new Part001Lab())
        {
            string forwardee = "";
            // The forwardee id is passed by reference as an empty string.
            MOMConnector mom = new MOMConnector(lab.MomUrl + "/ConnectorServiceV2.asmx", "Tester", ref forwardee);
            AlertInsert insert = new AlertInsert();
            insert.Name = "CPU high";
            insert.Severity = Severity.Warning;
            mom.InsertAlert(insert);
            // The lab started with no alerts, so the first AlertId in the data is the inserted
            // one.
            string id = lab.Data().SelectSingleNode("//*[local-name()='AlertId']").InnerText;
            AlertUpdate update = new AlertUpdate();
            update.AlertId = new Guid(id);
            update.CustomField1 = "Escalated";
            // The server applies only fields whose UseExisting flag is false. Every flag but
            // CustomField1's is set to true here, so CustomField1 is the only field the update
            // changes.
            update.ResolutionStateUseExisting = update.CustomField2UseExisting = update.CustomField3UseExisting = update.TicketIDUseExisting = true;
            mom.UpdateAlerts(new AlertUpdate[] { update });

            Assert.Equal("CPU high", lab.Alert(id, "Name"));
            Assert.Equal("Warning", lab.Alert(id, "Severity"));
            Assert.Equal("Escalated", lab.Alert(id, "CustomField1"));
            // The server's Modified writes the connector's registered name, Tester, into
            // ModifiedBy.
            Assert.Equal("Tester", lab.Alert(id, "ModifiedBy"));
        }
    }

    [Fact]
    public void WithTraceOnStepsGoToTheTraceFileAndErrorsToTheEventLog()
    {
        using (Part001Lab lab = new Part001Lab())
        {
            Lab.Trace(true);
            // A fresh id has no case record behind it, so the update is expected to fail. The
            // error goes to the event log, and the traced steps go to the trace file.
            new CRMMOMConnector(112, Lab.NewId(), "").PostUpdate();

            Assert.Contains("Begin PostUpdate", File.ReadAllText(Part001Lab.TraceFile));
            Assert.Contains("CRMMOMConnector exception at OnPostUpdateIncident", lab.EventLog());
        }
    }
}
