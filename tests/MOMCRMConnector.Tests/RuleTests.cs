/*
 * Unit tests of the alert-to-case rules: reading alert fields as CDATA, trimming trailing spaces,
 * mapping severity to case priority, validating settings, and refusing registration on another
 * framework version or a resolution state already in use. The forwarder and settings tests read
 * the configuration that a fresh Part002Lab copies in.
 */
using System;
using System.Xml;
using Microsoft.EnterpriseManagement.Mom.Connector.V2;
using MOMCRMConnector;
using Xunit;

public class RuleTests
{
    [Fact]
    public void GetAdvancedFieldReadsNamedFieldsAndRefusesAnUnknownOne()
    {
        Alert alert = new Alert();
        alert.Source = "Disk  ";
        alert.ProblemState = AlertProblemState.NotActive;
        alert.RuleId = new Guid("12345678-1234-1234-1234-123456789012");

        // Trailing spaces are dropped and the value is wrapped in CDATA.
        Assert.Equal("<![CDATA[Disk]]>", Utilities.GetAdvancedField(alert, "Source"));
        // The enum value NotActive is written as "Inactive".
        Assert.Equal("<![CDATA[Inactive]]>", Utilities.GetAdvancedField(alert, "ProblemState"));
        // Guids come out in braced form.
        Assert.Equal("<![CDATA[{12345678-1234-1234-1234-123456789012}]]>", Utilities.GetAdvancedField(alert, "RuleId"));
        // An unset field gives an empty CDATA section, not an exception.
        Assert.Equal("<![CDATA[]]>", Utilities.GetAdvancedField(alert, "Component"));
        // The value contains "]]>", which would close a single CDATA section. Loading the result
        // and reading InnerText shows that the field still parses and returns the exact text.
        alert.ComponentInstance = "if a[b[0]]>1 then fail";
        XmlDocument field = new XmlDocument();
        field.LoadXml("<new_source>" + Utilities.GetAdvancedField(alert, "ComponentInstance") + "</new_source>");
        Assert.Equal("if a[b[0]]>1 then fail", field.DocumentElement.InnerText);
        // Severity is not among the fields this method reads, so asking for it throws.
        Exception unknown = Assert.Throws<Exception>(() => Utilities.GetAdvancedField(alert, "Severity"));
        Assert.Equal("The property Severity doesn't exist in MOM !", unknown.Message);
    }

    [Fact]
    public void RemoveEndSpaceRemovesOnlyTrailingSpaces()
    {
        Assert.Equal(" a b", Utilities.RemoveEndSpace(" a b   "));
        // Only spaces are removed. The tab stays because a space follows it.
        Assert.Equal("a\t", Utilities.RemoveEndSpace("a\t "));
        // A string of only spaces becomes "", and null passes through unchanged.
        Assert.Equal("", Utilities.RemoveEndSpace("   "));
        Assert.Null(Utilities.RemoveEndSpace(null));
    }

    [Theory]
    [InlineData(Severity.Critical, "1")]
    [InlineData(Severity.Warning, "1")]
    [InlineData(Severity.FailureAudit, "2")]
    [InlineData(Severity.SuccessAudit, "3")]
    [InlineData(Severity.Unknown, "3")]
    public void CasePriorityFollowsTheAlertsSeverity(Severity severity, string priority)
    {
        using (Part002Lab lab = new Part002Lab())
        {
            AppSettingsLoader settings = new AppSettingsLoader();
            // The forwarder is built directly from the lab's settings, so CreateNewAlert writes
            // the case without the service running.
            CrmForwarder forwarder = new CrmForwarder(new FrameworkWebServiceProxy(settings.McfWebServiceUri), settings, new Tracer());
            Alert alert = new Alert();
            alert.AlertId = Guid.NewGuid();
            alert.ComputerName = "SRV1";
            alert.Name = "Disk full";
            alert.Severity = severity;
            forwarder.CreateNewAlert(alert);

            Assert.Equal(priority, lab.Field("incident", alert.AlertId.ToString(), "prioritycode"));
        }
    }

    [Fact]
    public void ValidateAttributesNamesEachMissingOrInvalidSetting()
    {
        using (Part002Lab lab = new Part002Lab())
        {
            lab.UseRegistration(Guid.NewGuid().ToString());
            // With a valid registration, the empty string means no setting is wrong.
            Assert.Equal("", new AppSettingsLoader().ValidateAttributes());

            // Five settings are broken at once: two emptied, one not a number, one out of range,
            // and a mapping entry with no "=". Each must be named in the returned text; the
            // mapping is named with its entry.
            lab.Set("McfWebServiceUri", "");
            lab.Set("McfRegistrationID", "");
            lab.Set("PollingPeriod", "often");
            lab.Set("ResolutionState", "300");
            lab.Set("ComputerMapping", "SRV1");
            string errors = new AppSettingsLoader().ValidateAttributes();

            foreach (string setting in new[] { "McfWebServiceUri", "McfRegistrationID", "PollingPeriod", "ResolutionState", "ComputerMapping SRV1" })
                Assert.Contains(setting + " is", errors);
            // MaxBatchSize is left as shipped, so it must not be reported.
            Assert.DoesNotContain("MaxBatchSize is", errors);
        }
    }

    [Theory]
    [InlineData("4.0.2911.0", "", "ErrorMcfVersionNotSupported4.0.2911.0")]
    [InlineData("5.1.2911.0", "", "ErrorMcfVersionNotSupported5.1.2911.0")]
    [InlineData("5.0.2911.0", "<ResolutionState><Id>50</Id><Name>Taken</Name></ResolutionState>", "This registration state is already in use : 50")]
    public void RegistrationIsRefusedForAnotherFrameworkVersionOrAStateInUse(string version, string states, string error)
    {
        using (Part002Lab lab = new Part002Lab(resolutionStates: states, version: version))
        {
            Assert.ThrowsAny<Exception>(() => lab.Connector.StartNow());

            Assert.Contains(error, lab.EventLog());
            // The refused start leaves IsRegistered False and adds no connector to the data file.
            Assert.Equal("False", lab.Get("IsRegistered"));
            Assert.Equal(0, lab.Data().SelectNodes("//Connector").Count);
        }
    }
}
