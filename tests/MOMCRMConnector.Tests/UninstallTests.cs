/*
 * Runs installutil /u on the MOMCRMConnector assembly and checks that it exits 0 and removes the
 * registered connector, whether or not the connector was initialized.
 */
using System;
using MOMCRMConnector;
using Xunit;

public class UninstallTests
{
    [Theory]
    [InlineData("false")]
    [InlineData("true")]
    public void UninstallRemovesTheRegistration(string initialized)
    {
        string id = Guid.NewGuid().ToString();
        using (Part002Lab lab = new Part002Lab(connectors: Part002Lab.RegisteredConnector(id, initialized)))
        {
            lab.UseRegistration(id);

            Assert.Equal(0, Lab.Uninstall(typeof(AppSettingsLoader).Assembly.Location));

            Assert.Null(lab.Data().SelectSingleNode("//Connector"));
        }
    }
}
