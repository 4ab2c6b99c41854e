// Stand-in for the connector framework's client library, not the real one: FrameworkWebServiceProxy
// is a SOAP client of the connector framework web service (stubs/MomServer answers it), with the
// data types, data sources and exception that part 002 uses. Only the members it calls are here.
using System;
using System.Net;
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

namespace Microsoft.EnterpriseManagement.Mom.Connector.V2
{
    [XmlType(Namespace = FrameworkBase.Ns)]
    [Flags]
    public enum DataChanges
    {
        None = 1,
        NewAlerts = 2,
        UpdatedAlerts = 4,
        NewDiscoveryEvents = 8
    }

    /// <summary>Named as part 002 calls them; XmlEnum gives the wire name where it differs.</summary>
    [XmlType(Namespace = FrameworkBase.Ns)]
    public enum Severity
    {
        Unknown,
        Success,
        Information,
        Warning,
        Error,
        [XmlEnum("CriticalError")] Critical,
        SecurityIssue,
        ServiceUnavailable,
        SuccessAudit,
        FailureAudit
    }

    [XmlType("ProblemState", Namespace = FrameworkBase.Ns)]
    public enum AlertProblemState
    {
        Investigate,
        [XmlEnum("Inactive")] NotActive,
        Active
    }

    [XmlType(Namespace = FrameworkBase.Ns)]
    public class ForwardeeInfo
    {
        public string ForwardeeName;
    }

    [XmlType(Namespace = FrameworkBase.Ns)]
    public class Alert
    {
        public Guid AckId;
        public Guid AlertId;
        public string Name;
        public string ComputerName;
        public string ComputerDomain;
        public string Description;
        public string URL;
        public Severity Severity;
        public string OwnerName;
        public Guid RuleId;
        public Guid RuleGroupId;
        public string Source;
        public DateTime TimeRaised;
        public DateTime TimeAdded;
        public byte ResolutionState;
        public DateTime LastTimeStateModified;
        public DateTime TimeLastModified;
        public string ModifiedBy;
        public string ServerRole;
        public string ServerRoleInstance;
        public string Component;
        public string ComponentInstance;
        public AlertProblemState ProblemState;
        public DateTime TimeOfFirstEvent;
        public DateTime TimeOfLastEvent;
    }

    [XmlType(Namespace = FrameworkBase.Ns)]
    public class Data
    {
        public Alert[] NewAlerts;
        public Alert[] UpdatedAlerts;
    }

    [XmlType(Namespace = FrameworkBase.Ns)]
    public class ResolutionState
    {
        public byte Id;
        public string Name;
    }

    [XmlType(Namespace = FrameworkBase.Ns)]
    public class GlobalConfig
    {
        public string Version;
        public ResolutionState[] ResolutionStates;
    }

    public class ConnectorFrameworkException : Exception
    {
        public readonly string ErrorSource;
        public readonly string ErrorCode;

        public ConnectorFrameworkException(string message, string errorSource, string errorCode) : base(message)
        {
            ErrorSource = errorSource;
            ErrorCode = errorCode;
        }
    }

    public abstract class Datasource
    {
        protected readonly Alert[] m_alerts;

        protected Datasource(Alert[] alerts)
        {
            m_alerts = alerts == null ? new Alert[0] : alerts;
        }

        public int Count { get { return m_alerts.Length; } }
    }

    public class NewAlertDatasource : Datasource
    {
        public NewAlertDatasource(Alert[] alerts) : base(alerts) { }

        /// <summary>The alerts, oldest raised first.</summary>
        public Alert[] GetAlertsAsc()
        {
            Alert[] sorted = (Alert[])m_alerts.Clone();
            Array.Sort(sorted, delegate (Alert a, Alert b) { return a.TimeRaised.CompareTo(b.TimeRaised); });
            return sorted;
        }
    }

    public class UpdatedAlertDatasource : Datasource
    {
        public UpdatedAlertDatasource(Alert[] alerts) : base(alerts) { }

        /// <summary>The alerts, last modified first.</summary>
        public Alert[] GetAlertsDsc()
        {
            Alert[] sorted = (Alert[])m_alerts.Clone();
            Array.Sort(sorted, delegate (Alert a, Alert b) { return b.TimeLastModified.CompareTo(a.TimeLastModified); });
            return sorted;
        }
    }

    /// <summary>The connector framework's operations.</summary>
    public abstract class FrameworkBase
    {
        public const string Ns = "http://www.microsoft.com/EnterpriseManagement/Mom/Connector/V2";

        public abstract Guid Setup(ForwardeeInfo forwardeeInfo, byte resolutionState);
        public abstract void Cleanup(Guid forwardeeId);
        public abstract void Initialize(Guid forwardeeId, DataChanges changeFlags);
        public abstract void Uninitialize(Guid forwardeeId, DataChanges changeFlags);
        public abstract void SetBookmark(Guid forwardeeId, DataChanges changeFlags, DateTime bookmark);
        public abstract Data GetData(Guid forwardeeId, DataChanges changeFlags, int maxCount);
        public abstract void AckData(Guid forwardeeId, Guid[] ackIds);
        public abstract GlobalConfig GetGlobalConfig();
        public abstract void ReportRunning(Guid forwardeeId, DateTime time);

        /// <summary>The new alerts, at most maxCount; the stand-in server has no monitoring groups to filter by.</summary>
        public NewAlertDatasource GetNewAlerts(Guid forwardeeId, int maxCount, string monitoringGroupId)
        {
            try
            {
                return new NewAlertDatasource(GetData(forwardeeId, DataChanges.NewAlerts, maxCount).NewAlerts);
            }
            catch (SoapException e)
            {
                throw new ConnectorFrameworkException(e.Message, "GetNewAlerts", e.Code.Name);
            }
        }

        /// <summary>
        /// This method also ignores monitoringGroupId, as GetNewAlerts above does, so it returns
        /// every updated alert the framework sends, up to maxCount.
        /// </summary>
        public UpdatedAlertDatasource GetUpdatedAlerts(Guid forwardeeId, int maxCount, string monitoringGroupId)
        {
            try
            {
                return new UpdatedAlertDatasource(GetData(forwardeeId, DataChanges.UpdatedAlerts, maxCount).UpdatedAlerts);
            }
            catch (SoapException e)
            {
                throw new ConnectorFrameworkException(e.Message, "GetUpdatedAlerts", e.Code.Name);
            }
        }
    }

    /// <summary>The framework's operations through its web service at the given URI.</summary>
    public class FrameworkWebServiceProxy : FrameworkBase
    {
        private readonly Service m_service = new Service();

        public FrameworkWebServiceProxy(string uri)
        {
            m_service.Url = uri;
            m_service.Credentials = CredentialCache.DefaultCredentials;
        }

        public override Guid Setup(ForwardeeInfo forwardeeInfo, byte resolutionState) { return m_service.Setup(forwardeeInfo, resolutionState); }
        public override void Cleanup(Guid forwardeeId) { m_service.Cleanup(forwardeeId); }
        public override void Initialize(Guid forwardeeId, DataChanges changeFlags) { m_service.Initialize(forwardeeId, changeFlags); }
        public override void Uninitialize(Guid forwardeeId, DataChanges changeFlags) { m_service.Uninitialize(forwardeeId, changeFlags); }
        public override void SetBookmark(Guid forwardeeId, DataChanges changeFlags, DateTime bookmark) { m_service.SetBookmark(forwardeeId, changeFlags, bookmark); }
        public override Data GetData(Guid forwardeeId, DataChanges changeFlags, int maxCount) { return m_service.GetData(forwardeeId, changeFlags, maxCount); }
        public override void AckData(Guid forwardeeId, Guid[] ackIds) { m_service.AckData(forwardeeId, ackIds); }
        public override GlobalConfig GetGlobalConfig() { return m_service.GetGlobalConfig(); }
        public override void ReportRunning(Guid forwardeeId, DateTime time) { m_service.ReportRunning(forwardeeId, time); }

        [WebServiceBinding(Name = "ConnectorServiceV2Soap", Namespace = Ns)]
        public class Service : SoapHttpClientProtocol
        {
            [SoapDocumentMethod(Ns + "/Setup", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
            public Guid Setup(ForwardeeInfo forwardeeInfo, byte resolutionState) { return (Guid)Invoke("Setup", new object[] { forwardeeInfo, resolutionState })[0]; }

            [SoapDocumentMethod(Ns + "/Cleanup", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
            public void Cleanup(Guid forwardeeId) { Invoke("Cleanup", new object[] { forwardeeId }); }

            [SoapDocumentMethod(Ns + "/Initialize", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
            public void Initialize(Guid forwardeeId, DataChanges changeFlags) { Invoke("Initialize", new object[] { forwardeeId, changeFlags }); }

            [SoapDocumentMethod(Ns + "/Uninitialize", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
            public void Uninitialize(Guid forwardeeId, DataChanges changeFlags) { Invoke("Uninitialize", new object[] { forwardeeId, changeFlags }); }

            [SoapDocumentMethod(Ns + "/SetBookmark", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
            public void SetBookmark(Guid forwardeeId, DataChanges changeFlags, DateTime bookmark) { Invoke("SetBookmark", new object[] { forwardeeId, changeFlags, bookmark }); }

            [SoapDocumentMethod(Ns + "/GetData", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
            public Data GetData(Guid forwardeeId, DataChanges changeFlags, int maxCount) { return (Data)Invoke("GetData", new object[] { forwardeeId, changeFlags, maxCount })[0]; }

            [SoapDocumentMethod(Ns + "/AckData", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
            public void AckData(Guid forwardeeId, Guid[] ackIds) { Invoke("AckData", new object[] { forwardeeId, ackIds }); }

            [SoapDocumentMethod(Ns + "/GetGlobalConfig", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
            public GlobalConfig GetGlobalConfig() { return (GlobalConfig)Invoke("GetGlobalConfig", new object[0])[0]; }

            [SoapDocumentMethod(Ns + "/ReportRunning", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
            public void ReportRunning(Guid forwardeeId, DateTime time) { Invoke("ReportRunning", new object[] { forwardeeId, time }); }
        }
    }
}
