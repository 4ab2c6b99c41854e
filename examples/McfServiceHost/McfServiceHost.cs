// Example host: does the connector framework host's part for the MOMCRMConnector service class and
// no more. It hands the service its framework (a FrameworkWebServiceProxy on the URI that
// MOMCRMConnector.exe.config names), its scope and its configuration data, starts it, hands it the
// AlertCmdLine and AlertWorkingDir parameters and a notification, and stops it when a line is read.
// Usage: McfServiceHost.exe ALERTCMDLINE ALERTWORKINGDIR [NOTIFICATION]
using System;
using Microsoft.EnterpriseManagement.Mom.Connector.V2;
using MOMCRMConnector;

public class McfServiceHost
{
    public const int ScopeId = 1;

    public static MOMCRMConnector.MOMCRMConnector Start(string alertCmdLine, string alertWorkingDir, string notification)
    {
        MOMCRMConnector.MOMCRMConnector service = new MOMCRMConnector.MOMCRMConnector();
        service.MomConnectorFramework = new FrameworkWebServiceProxy(new AppSettingsLoader().McfWebServiceUri);
        service.ScopeID = ScopeId;
        service.ConfigurationData[service.ParameterPrefix + "MW2005CSFWD:AlertCmdLine"] = alertCmdLine;
        service.StartService(new string[0]);
        service.ProcessParameter(ScopeId, 0, Parameter(ConnectorObjectPropertiesParam.AlertCmdLine, alertCmdLine));
        service.ProcessParameter(ScopeId, 0, Parameter(ConnectorObjectPropertiesParam.AlertWorkingDir, alertWorkingDir));
        if (notification != null)
        {
            SubscriptionResponse response = new SubscriptionResponse();
            response.ParentID = notification;
            service.Notify(ScopeId, 0, response);
        }
        return service;
    }

    private static ParameterDefinition Parameter(string id, string value)
    {
        ParameterDefinition parameter = new ParameterDefinition();
        parameter.ID = id;
        parameter.Value = value;
        return parameter;
    }

    static int Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.Error.WriteLine("Usage: McfServiceHost.exe ALERTCMDLINE ALERTWORKINGDIR [NOTIFICATION]");
            return 2;
        }
        MOMCRMConnector.MOMCRMConnector service = Start(args[0], args[1], args.Length > 2 ? args[2] : null);
        Console.WriteLine("Started; press Enter to stop.");
        Console.ReadLine();
        service.StopService();
        return 0;
    }
}
