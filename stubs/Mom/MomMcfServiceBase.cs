// Stand-in for the connector framework's service base, not the real one: a ServiceBase whose host
// (examples/McfServiceHost) hands it its framework, scope and configuration data, and starts and
// stops it and hands it parameters, custom commands and notifications through the public methods
// below. What the service reports goes to its event log.
using System;
using System.Collections;
using System.Diagnostics;
using System.ServiceProcess;

namespace Microsoft.EnterpriseManagement.Mom.Connector.V2
{
    /// <summary>
    /// Lets a host drive a connector service directly. StartService and StopService call
    /// ServiceBase's OnStart and OnStop without the service control manager, and the other public
    /// methods call the protected virtual handlers. The default parameter and notification handlers
    /// write a warning to the event log for a subclass to override.
    /// </summary>
    public class ParameterDefinition
    {
        public string ID;
        public object Value;
    }

    public class SubscriptionResponse
    {
        public string ParentID;
    }

    public static class ConnectorObjectPropertiesParam
    {
        public const string AlertCmdLine = "AlertCmdLine";
        public const string AlertWorkingDir = "AlertWorkingDir";
    }

    public class MomMcfServiceBase : ServiceBase
    {
        public int ScopeID;
        public FrameworkBase MomConnectorFramework;
        public Guid MonitoringGroupId;
        public IDictionary ConfigurationData = new Hashtable();
        public string ParameterPrefix = "";

        public void StartService(string[] args) { OnStart(args); }
        public void StopService() { OnStop(); }
        public void ProcessParameter(int scopeId, int taskId, ParameterDefinition parameter) { OnProcessParameter(scopeId, taskId, ref parameter); }
        public void CustomCommand(int taskId, int command) { OnCustomCommand(taskId, command); }
        public void Notify(int scopeId, int taskId, object notificationData) { OnSubscribedDataNotification(scopeId, taskId, notificationData); }

        protected virtual void OnProcessParameter(int scopeId, int taskId, ref ParameterDefinition parameter)
        {
            SendLogMessage(scopeId, taskId, "Parameter not handled: " + parameter.ID + " = " + parameter.Value, EventLogEntryType.Warning);
        }

        protected virtual void OnCustomCommand(int taskId, int command)
        {
        }

        protected virtual void OnSubscribedDataNotification(int scopeId, int taskId, object notificationData)
        {
            SendLogMessage(scopeId, taskId, "Notification not handled: " + ((SubscriptionResponse)notificationData).ParentID, EventLogEntryType.Warning);
        }

        protected void ExecuteCustomCommand(int command, int taskId)
        {
            OnCustomCommand(taskId, command);
        }

        protected void ReportEvent(EventLogEntryType type, int taskId, int scopeId, string source, string message)
        {
            EventLog.WriteEntry(source + ": " + message, type, taskId);
        }

        protected void SendParameterValue(int scopeId, string name, string value)
        {
            EventLog.WriteEntry("Scope " + scopeId + ": " + name + " = " + value, EventLogEntryType.Information);
        }

        protected void SendLogMessage(int scopeId, int taskId, string message, EventLogEntryType type)
        {
            EventLog.WriteEntry(message, type, taskId);
        }

        protected void SendLogMessageWithParameterValue(int scopeId, int taskId, string message, EventLogEntryType type, string name1, string value1, string name2, string value2)
        {
            SendLogMessage(scopeId, taskId, message + name1 + " = " + value1 + ", " + name2 + " = " + value2, type);
        }
    }
}
