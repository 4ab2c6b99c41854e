using System;
using System.Collections.Generic;
using System.IO;
using CRMtoMOMConnector.Config;
using CRMtoMOMConnector.Connector;
using CRMtoMOMConnector.Logger;
using Xunit;

public class RuleTests
{
    [Fact]
    public void IsMOMIncidentComparesTheOriginAndCountsAMissingOrBadOneAsZero()
    {
        // Three cases: one with no origin element, one with a non-numeric origin, and one with
        // origin 4.
        string none = Lab.NewId(), bad = Lab.NewId(), four = Lab.NewId();
        using (Part001Lab lab = new Part001Lab())
        {
            lab.Record("incident", none, "");
            lab.Record("incident", bad, "<caseorigincode>phone</caseorigincode>");
            lab.Record("incident", four, "<caseorigincode>4</caseorigincode>");
            // The origin the connector looks for is set to "0". A missing or unparsable origin
            // then counts as 0 and matches, while origin 4 does not.
            lab.Settings.SetValue("CRMtoMOM", "0", "CaseOriginMOMConnector");
            CRMMOMConnector connector = new CRMMOMConnector(112, none, "");

            Assert.True(connector.IsMOMIncident(none));
            Assert.True(connector.IsMOMIncident(bad));
            Assert.False(connector.IsMOMIncident(four));
        }
    }

    [Fact]
    public void MissingActivityDescriptionEndsTheCommentOnCreateButAbortsAnUpdate()
    {
        string c = Lab.NewId(), task = Lab.NewId();
        using (Part001Lab lab = new Part001Lab(Lab.AlertXml(c)))
        {
            lab.Case(c, "4");
            lab.Record("activity", task, "<objectid>" + c + "</objectid><activitytypecode>134</activitytypecode><subject>Check disk</subject>");
            // PostCreate is given the activity's XML, which has a subject but no description. The
            // comment therefore stops right after "Check disk: ".
            new CRMMOMConnector(134, task, lab.RecordXml("activity", task)).PostCreate();
            // PostUpdate is given empty XML, so it has nothing to read. It fails, and the failure
            // goes to the event log rather than to the caller.
            new CRMMOMConnector(134, task, "").PostUpdate();

            // The pattern must match the whole comment: the prefix, the subject and a colon, then
            // nothing but whitespace where a description would go.
            Assert.Matches(@"^TASK ACTIVITY -> Check disk: \s*$", lab.Alert(c, "AlertHistory/AlertHistoryEntry/Comment"));
            Assert.Contains("CRMMOMConnector exception at OnPostUpdateActivity", lab.EventLog());
        }
    }

    [Fact]
    public void FailedAlertUpdateIsLogged()
    {
        string c = Lab.NewId();
        using (Part001Lab lab = new Part001Lab())
        {
            // Sets the Trace value under the registry key that Lab.Dispose removes. This turns on
            // writing to Part001Lab.TraceFile.
            Lab.Trace(true);
            lab.Case(c, "4");
            // No alert was put in the data file, so updating the case's alert fails with
            // InvalidAlertId, and the trace records the failure.
            new CRMMOMConnector(112, c, lab.RecordXml("incident", c)).PostCreate();

            Assert.Contains("OnPostCreateIncident UpdateFailed : InvalidAlertId", File.ReadAllText(Part001Lab.TraceFile));
        }
    }

    [Fact]
    public void AppSettingManagerReadsEditsAndWritesTheValueSecondArgument()
    {
        string file = Path.GetTempFileName();
        File.WriteAllText(file, "<CRMtoMOM><ForwardeeID>a</ForwardeeID></CRMtoMOM>");
        AppSettingManager settings = new AppSettingManager(file);
        // GetValue reads the file again on every call, so the rewrite on the next line changes its
        // result from "a" to "b".
        Assert.Equal("a", settings.GetValue("CRMtoMOM", "ForwardeeID"));
        File.WriteAllText(file, "<CRMtoMOM><ForwardeeID>b</ForwardeeID></CRMtoMOM>");
        Assert.Equal("b", settings.GetValue("CRMtoMOM", "ForwardeeID"));

        // The arguments are the section, then the value, then the key.
        settings.SetValue("CRMtoMOM", "c", "ForwardeeID");

        Assert.Contains("<ForwardeeID>c</ForwardeeID>", File.ReadAllText(file));
        // A key that is absent from the file throws a plain Exception rather than returning null.
        Exception missing = Assert.Throws<Exception>(() => settings.GetValue("CRMtoMOM", "MOMServerURL"));
        Assert.StartsWith("AppSettingManager.GetValue Failed", missing.Message);
    }

    /// <summary>
    /// A logger that appends "name:text" to a list, or throws an Exception with message "down" when
    /// it is named "throws".
    /// </summary>
    private class ListLogger : Logger
    {
        /// <summary>
        /// The list is static, so it is shared by every instance.
        /// </summary>
        public static List<string> Lines = new List<string>();
        private string name;
        public ListLogger(string name) { this.name = name; }
        public override void Log(string text)
        {
            if (name == "throws") throw new Exception("down");
            Lines.Add(name + ":" + text);
        }
    }

    [Fact]
    public void MultiLoggerLogsInOrderAndStopsAtAThrowingLogger()
    {
        MultiLogger logger = new MultiLogger();
        logger.AddLogger(new ListLogger("first"));
        logger.AddLogger(new ListLogger("second"));
        logger.AddLogger(new ListLogger("throws"));
        logger.AddLogger(new ListLogger("last"));

        // The third logger throws. The fourth is never called, and MultiLogger throws its own
        // exception instead of the original one.
        Exception e = Assert.Throws<Exception>(() => logger.Log("x"));

        Assert.Equal(new[] { "first:x", "second:x" }, ListLogger.Lines);
        // The message is "MultiLogger.Log Exception :" followed by the inner message "down".
        Assert.Equal("MultiLogger.Log Exception :down", e.Message);
    }
}
