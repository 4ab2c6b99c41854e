/*
 * Wraps the monitoring server's connector web service as a SOAP client: ConnectorServiceV2 turns
 * each method call into a document-literal request through Invoke, and the data classes and enums
 * below are what XmlSerializer writes into and reads from those messages, all in one XML
 * namespace. Each method sends its arguments in declared order as the wrapped request body. The
 * instance holds the target Url and Credentials, which callers set before the first call, as the
 * installer does before Cleanup.
 */
using System;
using System.ComponentModel;
using System.Xml.Serialization;
using System.Web.Services;
using System.Web.Services.Protocols;

namespace CRMtoMOMConnector.Proxy 
{
/// <summary>
/// DebuggerStepThrough makes the debugger step over these wrappers, and the binding name ties the
/// proxy's methods to the ConnectorServiceV2Soap binding in the given namespace.
/// </summary>
[System.Diagnostics.DebuggerStepThroughAttribute()]
[System.ComponentModel.DesignerCategoryAttribute("code")]
[System.Web.Services.WebServiceBindingAttribute(Name="ConnectorServiceV2Soap", Namespace="http://www.microsoft.com/EnterpriseManagement/Mom/Connector/V2")]
public class ConnectorServiceV2 : System.Web.Services.Protocols.SoapHttpClientProtocol {
    
    public ConnectorServiceV2() {
        // Only a fallback; the installer overwrites Url with the configured, verified server
        // address before calling, so an unchanged instance talks to the local machine.
        this.Url = "http://localhost/ConnectorServiceV2.asmx";
    }
    
    /// <summary>
    /// Invoke sends forwardeeInfo wrapped in a Setup element and returns the response parts as an
    /// object array; the first part is unboxed to a Guid, and a SOAP fault arrives as an exception
    /// from Invoke, not as a return value.
    /// </summary>
    [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.microsoft.com/EnterpriseManagement/Mom/Connector/V2/Setup", RequestNamespace="http://www.microsoft.com/EnterpriseManagement/Mom/Connector/V2", ResponseNamespace="http://www.microsoft.com/EnterpriseManagement/Mom/Connector/V2", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
    public System.Guid Setup(ForwardeeInfo forwardeeInfo) {
        object[] results = this.Invoke("Setup", new object[] {
                    forwardeeInfo});
        return ((System.Guid)(results[0]));
    }
    
    /// <summary>
    /// changeFlags is a bit set, so several kinds can go in one call: NewAlerts | UpdatedAlerts is
    /// 2 + 4 = 6; nothing is returned, so failures show only as exceptions.
    /// </summary>
    [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.microsoft.com/EnterpriseManagement/Mom/Connector/V2/Initialize", RequestNamespace="http://www.microsoft.com/EnterpriseManagement/Mom/Connector/V2", ResponseNamespace="http://www.microsoft.com/EnterpriseManagement/Mom/Connector/V2", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
    public void Initialize(System.Guid forwardeeId, DataChanges changeFlags) {
        this.Invoke("Initialize", new object[] {
                    forwardeeId,
                    changeFlags});
    }
    
    /// <summary>
    /// The installer calls this with NewAlerts when Cleanup fails with a message containing
    /// "Already initialized.", then repeats Cleanup with the same id.
    /// </summary>
    [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.microsoft.com/EnterpriseManagement/Mom/Connector/V2/Uninitialize", RequestNamespace="http://www.microsoft.com/EnterpriseManagement/Mom/Connector/V2", ResponseNamespace="http://www.microsoft.com/EnterpriseManagement/Mom/Connector/V2", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
    public void Uninitialize(System.Guid forwardeeId, DataChanges changeFlags) {
        this.Invoke("Uninitialize", new object[] {
                    forwardeeId,
                    changeFlags});
    }
    
    /// <summary>
    /// Sends the whole batch in one request; the result lists per-alert failures, so a call that
    /// returns normally may still have rejected some updates.
    /// </summary>
    [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.microsoft.com/EnterpriseManagement/Mom/Connector/V2/UpdateAlerts", RequestNamespace="http://www.microsoft.com/EnterpriseManagement/Mom/Connector/V2", ResponseNamespace="http://www.microsoft.com/EnterpriseManagement/Mom/Connector/V2", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
    public UpdateAlertsResults UpdateAlerts(System.Guid forwardeeId, AlertUpdate[] alertUpdates) {
        object[] results = this.Invoke("UpdateAlerts", new object[] {
                    forwardeeId,
                    alertUpdates});
        return ((UpdateAlertsResults)(results[0]));
    }
    
    [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.microsoft.com/EnterpriseManagement/Mom/Connector/V2/InsertAlerts", RequestNamespace="http://www.microsoft.com/EnterpriseManagement/Mom/Connector/V2", ResponseNamespace="http://www.microsoft.com/EnterpriseManagement/Mom/Connector/V2", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
    public void InsertAlerts(System.Guid forwardeeId, AlertInsert[] alertInserts) {
        this.Invoke("InsertAlerts", new object[] {
                    forwardeeId,
                    alertInserts});
    }
    
    /// <summary>
    /// The installer calls this during uninstall with the ForwardeeID read from the settings file.
    /// </summary>
    [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.microsoft.com/EnterpriseManagement/Mom/Connector/V2/Cleanup", RequestNamespace="http://www.microsoft.com/EnterpriseManagement/Mom/Connector/V2", ResponseNamespace="http://www.microsoft.com/EnterpriseManagement/Mom/Connector/V2", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
    public void Cleanup(System.Guid forwardeeId) {
        this.Invoke("Cleanup", new object[] {
                    forwardeeId});
    }
}

[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.microsoft.com/EnterpriseManagement/Mom/Connector/V2")]
public class ForwardeeInfo {
    
    public string ForwardeeName;
}

/// <summary>
/// Each updatable value sits next to a bool named after it with UseExisting appended; the bool is a
/// plain value field with no Specified companion, so it is written on every request whatever its
/// value.
/// </summary>
[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.microsoft.com/EnterpriseManagement/Mom/Connector/V2")]
public class AlertUpdate {
    
    public System.Guid AlertId;
    
    /// <summary>
    /// A byte, so a resolution state must lie between 0 and 255.
    /// </summary>
    public byte ResolutionState;
    
    public bool ResolutionStateUseExisting;
    
    public string CustomField1;
    
    public bool CustomField1UseExisting;
    
    public string CustomField2;
    
    public bool CustomField2UseExisting;
    
    public string CustomField3;
    
    public bool CustomField3UseExisting;
    
    public string TicketID;
    
    public bool TicketIDUseExisting;
    
    /// <summary>
    /// XmlSerializer omits a null array, so leaving AlertHistory unset sends no history entries.
    /// </summary>
    public AlertHistoryInsert[] AlertHistory;
}

[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.microsoft.com/EnterpriseManagement/Mom/Connector/V2")]
public class AlertHistoryInsert {
    
    public System.Guid AlertId;
    
    public string Comment;
    
    public bool CommentUseExisting;
}

[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.microsoft.com/EnterpriseManagement/Mom/Connector/V2")]
public class AlertInsert {
    
    public string Name;
    
    public string ComputerName;
    
    public string Description;
    
    public Severity Severity;
}

[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.microsoft.com/EnterpriseManagement/Mom/Connector/V2")]
public class UpdateAlertsResults {
    
    public FailedUpdatedAlert[] FailedUpdatedAlerts;
}

[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.microsoft.com/EnterpriseManagement/Mom/Connector/V2")]
public class FailedUpdatedAlert {
    
    public System.Guid AlertId;
    
    public AlertUpdateError Error;
}

[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.microsoft.com/EnterpriseManagement/Mom/Connector/V2")]
public class DiscoveryEvent {
}

[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.microsoft.com/EnterpriseManagement/Mom/Connector/V2")]
public class AlertHistoryEntry {
    
    public System.Guid AlertHistoryId;
    
    public string Comment;
    
    public string CustomField1;
    
    public string CustomField2;
    
    public string CustomField3;
    
    public string CustomField4;
    
    public string CustomField5;
    
    public System.DateTime TimeModified;
    
    public string ModifiedBy;
    
    public string OwnerName;
    
    public byte ResolutionState;
    
    public string TicketID;
}

[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.microsoft.com/EnterpriseManagement/Mom/Connector/V2")]
public class Alert {
    
    public System.Guid AckId;
    
    public System.Guid AlertId;
    
    public string Name;
    
    public System.Guid ComputerId;
    
    /// <summary>
    /// XmlIgnore keeps this flag out of the message; by XmlSerializer's Specified convention it
    /// decides whether ComputerId is written, so with it false the element is left out, and after
    /// deserializing it is true only if ComputerId was present.
    /// </summary>
    [System.Xml.Serialization.XmlIgnoreAttribute()]
    public bool ComputerIdSpecified;
    
    public string ComputerName;
    
    public string ComputerDomain;
    
    public string Description;
    
    public string URL;
    
    public Severity Severity;
    
    public string OwnerName;
    
    public string CustomField1;
    
    public string CustomField2;
    
    public string CustomField3;
    
    public string CustomField4;
    
    public string CustomField5;
    
    public System.Guid RuleId;
    
    public System.Guid RuleGroupId;
    
    public string Source;
    
    public int RepeatCount;
    
    /// <summary>
    /// Same convention for RepeatCount: leaving this false omits RepeatCount even when it holds a
    /// nonzero count such as 3.
    /// </summary>
    [System.Xml.Serialization.XmlIgnoreAttribute()]
    public bool RepeatCountSpecified;
    
    /// <summary>
    /// The DateTime fields have no Specified flag, so they are always serialized, sending
    /// DateTime.MinValue when a field is never set.
    /// </summary>
    public System.DateTime TimeRaised;
    
    public System.DateTime TimeAdded;
    
    public byte ResolutionState;
    
    public string ResolvedBy;
    
    public System.DateTime LastTimeStateModified;
    
    public System.DateTime TimeLastModified;
    
    public string ModifiedBy;
    
    public string ServerRole;
    
    public string ServerRoleInstance;
    
    public string Component;
    
    public string ComponentInstance;
    
    public ProblemState ProblemState;
    
    /// <summary>
    /// Same convention again; without it ProblemState would always be sent, and its default
    /// Investigate (0) could not be told apart from an absent value.
    /// </summary>
    [System.Xml.Serialization.XmlIgnoreAttribute()]
    public bool ProblemStateSpecified;
    
    public string TicketID;
    
    public System.DateTime TimeOfFirstEvent;
    
    public System.DateTime TimeOfLastEvent;
    
    public AlertHistoryEntry[] AlertHistory;
}

[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.microsoft.com/EnterpriseManagement/Mom/Connector/V2")]
public class Data {
    
    public Alert[] NewAlerts;
    
    public Alert[] UpdatedAlerts;
    
    public DiscoveryEvent[] NewDiscoveryEvents;
}

/// <summary>
/// No explicit values, so the members are 0, 1 and 2 in order; XmlSerializer writes the member
/// names, so renaming one changes the wire format while reordering changes only the numbers.
/// </summary>
[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.microsoft.com/EnterpriseManagement/Mom/Connector/V2")]
public enum AlertInsertError {
    
    InvalidRuleId,
    
    InvalidServerRole,
    
    InvalidComponent,
}

/// <summary>
/// As a Flags enum, Vendor | Company is 3 and XmlSerializer writes it as the space-separated names
/// of both members.
/// </summary>
[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.microsoft.com/EnterpriseManagement/Mom/Connector/V2")]
[System.FlagsAttribute()]
public enum KnowledgeTypes {
    
    Vendor = 1,
    
    Company = 2,
}

[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.microsoft.com/EnterpriseManagement/Mom/Connector/V2")]
[System.FlagsAttribute()]
public enum DataChanges {
    
    /// <summary>
    /// None is 1 rather than 0, so it is a bit of its own: None | NewAlerts is 3 and tests as
    /// containing both.
    /// </summary>
    None = 1,
    
    NewAlerts = 2,
    
    UpdatedAlerts = 4,
    
    NewDiscoveryEvents = 8,
}


[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.microsoft.com/EnterpriseManagement/Mom/Connector/V2")]
public enum ProblemState {
    
    Investigate = 0,
    
    Inactive = 1,
    
    Active = 2,
}

/// <summary>
/// Codes run from 0 to 7 in rising order; as elsewhere, the names rather than these numbers go into
/// the XML.
/// </summary>
[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.microsoft.com/EnterpriseManagement/Mom/Connector/V2")]
public enum Severity {
    
    Unknown = 0,
    
    Success = 1,
    
    Information = 2,
    
    Warning = 3,
    
    Error = 4,
    
    CriticalError = 5,
    
    SecurityIssue = 6,
    
    ServiceUnavailable = 7,
}

[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.microsoft.com/EnterpriseManagement/Mom/Connector/V2")]
public enum AlertUpdateError {
    
    InvalidAlertId,
    
    OutOfDateSnapshot,
    
    SuppressedAlert,
}
}
