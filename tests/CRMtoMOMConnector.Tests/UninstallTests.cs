/*
 * Runs installutil /u on the CRMtoMOMConnector assembly against a lab whose data file holds a
 * connector already registered under the ForwardeeID setting. The tests check that the
 * registration is removed whether or not it was initialized. They also check that an unreachable
 * server is logged while uninstall still exits 0, and that without a settings file the
 * registration is left in place.
 */
using System;
using System.IO;
using CRMtoMOMConnector.Facades;
using Xunit;

public class UninstallTests
{
    /// <summary>
    /// The assembly that is passed to installutil.
    /// </summary>
    private static readonly string Assembly = typeof(CRMConnector).Assembly.Location;

    private static Part001Lab Registered(string id, string initialized)
    {
        // The connector's Id and the ForwardeeID setting share one id, which ties this
        // registration to the settings.
        Part001Lab lab = new Part001Lab(connectors: "<Connector><Id>" + id + "</Id><Name>CRMtoMOMConnector</Name><Initialized>" + initialized + "</Initialized></Connector>");
        lab.Settings.SetValue("CRMtoMOM", id, "ForwardeeID");
        return lab;
    }

    [Theory]
    [InlineData("false")]
    [InlineData("true")]
    public void UninstallRemovesTheRegistration(string initialized)
    {
        using (Part001Lab lab = Registered(Guid.NewGuid().ToString(), initialized))
        {
            Assert.Equal(0, Lab.Uninstall(Assembly));

            Assert.Null(lab.Data().SelectSingleNode("//Connector"));
        }
    }

    [Fact]
    public void UninstallLogsAnUnreachableServerAndGoesOnAndWithoutSettingsCallsNothing()
    {
        using (Part001Lab lab = Registered(Guid.NewGuid().ToString(), "false"))
        {
            // Nothing listens on port 1, so the unregister call fails. It is logged, and the exit
            // code stays 0.
            lab.Settings.SetValue("CRMtoMOM", "http://localhost:1", "MOMServerURL");
            Assert.Equal(0, Lab.Uninstall(Assembly));
            Assert.Contains("CRMMOMConnector Exception at Unregistering the connector", lab.EventLog());

            // With the settings file gone, uninstall still exits 0 and the connector element is
            // still there.
            File.Delete(Part001Lab.SettingsFile);
            Assert.Equal(0, Lab.Uninstall(Assembly));
            Assert.NotNull(lab.Data().SelectSingleNode("//Connector"));
        }
    }
}
