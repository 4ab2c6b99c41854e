using System;

using System.ServiceProcess;

using System.Threading;





using System.Data;

using System.Diagnostics;


using System.Resources;

using System.IO;

using Microsoft.EnterpriseManagement.Mom.Connector.V2;

using System.Runtime.InteropServices;

using System.Web.Services;

using System.Web.Services.Protocols;



namespace MOMCRMConnector

{
    public partial class MOMCRMConnector : MomMcfServiceBase
    {
        #region Members declaration
        private ResourceManager builderResources;
        private bool m_bStopInProgress;
        private ManualResetEvent m_event;
        private string m_alertCmdLine;
        private string m_alertWorkingDir;
        private Tracer m_tracer;
        #endregion

        #region Constructor
        public MOMCRMConnector()
        {
            this.builderResources = new ResourceManager("MomFramework.Resources.BaseMomMcfServiceCsharp", this.GetType().Assembly);
            this.m_bStopInProgress = false;
            this.m_event = new ManualResetEvent(false);
            this.m_alertCmdLine = null;
            this.m_alertWorkingDir = null;
            InitializeComponent();
            this.CanHandlePowerEvent = false;
        }
        #endregion

        #region Service start and stop methods (OnStart and OnStop)
        protected override void OnStart(string[] args)
        {
            string str = null;
            try
            {
                if(m_tracer == null)
                {
                    m_tracer = new Tracer();
                }
                m_tracer.isTracingEnabled = AppSettingsLoader.GetInstance().IsTracingEnabled;
                m_tracer.tracingPath = AppSettingsLoader.GetInstance().TraceFilePath;

                if (!File.Exists(typeof(AppSettingsLoader).Assembly.Location + ".config"))
                {
                    str = "The MOM Connector CRM is configured.";
                    base.EventLog.WriteEntry(str, EventLogEntryType.Error);
                    Exception exception2 = new Exception(str);
                    throw exception2;
                }
                AppSettingsLoader mom2005SettingsLoader = AppSettingsLoader.GetInstance();
                mom2005SettingsLoader.LoadMom2005Settings();
                str = mom2005SettingsLoader.ValidateAttributes();
                if (!string.IsNullOrEmpty(str))
                {
                    base.EventLog.WriteEntry("The MOM CRM Connector is not correctly configured." + str, EventLogEntryType.Error);
                    Exception exception3 = new Exception(str);
                    throw exception3;
                }
                base.OnStart(args);
                this.SendParameterValue(base.ScopeID, "IsRunning", "Running");
                Guid empty = Guid.Empty;
                try
                {
                    empty = new Guid(AppSettingsLoader.GetInstance().McfRegistrationID);
                    base.MomConnectorFramework.ReportRunning(empty, DateTime.Now);
                }
                catch (FormatException exception4)
                {
                    Exception exception = new Exception("The Registration ID you have configured ( '" + AppSettingsLoader.GetInstance().McfRegistrationID + "')is not valid", exception4);
                    base.EventLog.WriteEntry(string.Concat(new object[] { "The Registration ID you have configured ( '", AppSettingsLoader.GetInstance().McfRegistrationID, "')is not valid\n Error =", exception4.Message, "/The Registration ID you have configured (", AppSettingsLoader.GetInstance().McfRegistrationID, " )is not valid" }), EventLogEntryType.Error);
                    throw exception;
                }
                catch (ConnectorFrameworkException exception5)
                {
                    base.EventLog.WriteEntry(exception5.Message + " : " + exception5.ErrorSource + "- Error Code: " + exception5.ErrorCode, EventLogEntryType.Error);
                    throw exception5;
                }
                this.m_event.Reset();
                Thread thread = new Thread(new ThreadStart(this.JobCallBack));
                thread.IsBackground = true;
                thread.Start();
            }
            catch (ConnectorFrameworkException exception7)
            {
                ConnectorFrameworkException exception6 = exception7;
                this.SendParameterValue(base.ScopeID, "IsRunning", "Stopped");
                base.EventLog.WriteEntry("MOM 2005 CRM Connector is unable to start.\nError= " + exception6.Message, EventLogEntryType.Error);
            }
            catch (Exception exception8)
            {
                this.SendParameterValue(base.ScopeID, "IsRunning", "Stopped");
                base.EventLog.WriteEntry("MOM 2005 CRM Connector is unable to start.\nError= " + exception8.Message, EventLogEntryType.Error);
            }
        }

        protected override void OnStop()
        {
            if (!this.m_bStopInProgress)
            {
                this.m_bStopInProgress = true;
                try
                {
                    this.m_event.Set();
                }
                finally
                {
                    this.m_bStopInProgress = false;
                }
            }
            base.OnStop();
        }
        #endregion

        #region Service main control method (JobCallBack)
        private void JobCallBack()
        {
            AppSettingsLoader mom2005SettingsLoader = AppSettingsLoader.GetInstance();
            CrmForwarder crmForwarder = new CrmForwarder(base.MomConnectorFramework, AppSettingsLoader.GetInstance(), m_tracer);
            while (!this.m_event.WaitOne((int) mom2005SettingsLoader.PollingPeriod, false))
            {
                try
                {
                    Datasource[] ds = new Datasource[2];
                    Guid g = new Guid(mom2005SettingsLoader.McfRegistrationID);
                    ds[0] = base.MomConnectorFramework.GetNewAlerts(g, (int) mom2005SettingsLoader.MaxBatchSize, base.MonitoringGroupId.ToString("B").ToUpper());
                    ds[1] = base.MomConnectorFramework.GetUpdatedAlerts(g, (int) mom2005SettingsLoader.MaxBatchSize, base.MonitoringGroupId.ToString("B").ToUpper());
                    foreach (Datasource ds2 in ds)
                    {
                        if (ds2.GetType() == typeof(NewAlertDatasource))
                        {
                            NewAlertDatasource asad = ((NewAlertDatasource) ds2);
                            if ((asad != null) && (asad.Count != 0))
                            {
                                Alert[] alertsAsc = asad.GetAlertsAsc();
                                if (alertsAsc.Length != 0)
                                {
                                    crmForwarder.ForwardNewAlerts(alertsAsc);
                                }
                            }
                        }
                        else
                        {
                            UpdatedAlertDatasource asad2 = ((UpdatedAlertDatasource) ds2);
                            if ((asad2 != null) && (asad2.Count != 0))
                            {
                                Alert[] alertsDsc = asad2.GetAlertsDsc();
                                if (alertsDsc.Length != 0)
                                {
                                    crmForwarder.ForwardUpdatedAlerts(alertsDsc);
                                }
                            }
                        }
                    }
                }
                catch (ConnectorFrameworkException exception)
                {
                    base.EventLog.WriteEntry(exception.Message + " : " + exception.ErrorSource + "- Error Code: " + exception.ErrorCode, EventLogEntryType.Error);
                }
                catch (Exception exception2)
                {
                    base.EventLog.WriteEntry(exception2.Message, EventLogEntryType.Error);
                }
            }
        }
        #endregion

        #region Other service methods overridden

        #region OnCustomCommand
        protected override void OnCustomCommand(int nTaskID, int nCommand)
        {
            string message;
            if (nCommand == this.PRIVATE_COMMAND_ID)
            {
                string str2;
                string str3;
                try
                {
                    string str = (string) base.ConfigurationData[base.ParameterPrefix + "MW2005CSFWD:AlertCmdLine"];
                    this.ExecuteCommand(str, out str2, out str3);
                    if ((str2 != null) && (str2.Length > 0))
                    {
                        Exception exception = new Exception(str2);
                        throw exception;
                    }
                    base.EventLog.WriteEntry(str3, EventLogEntryType.Information);
                }
                catch (Exception exception2)
                {
                    message = exception2.Message;
                    base.EventLog.WriteEntry("Error while executing the custom command locally: " + message, EventLogEntryType.Error);
                }
            }
            try
            {
                base.OnCustomCommand(nTaskID, nCommand);
            }
            catch (Exception exception3)
            {
                message = exception3.Message;
                base.EventLog.WriteEntry("OnCustomCommand|" + message, EventLogEntryType.Error);
            }
        }
        #endregion

        #region OnProcessParameter

        protected override void OnProcessParameter(int nScopeID, int nTaskID, ref ParameterDefinition parameter)
        {
            try
            {
                switch (parameter.ID.ToLower())
                {
                    case "alertcmdline":
                        this.m_alertCmdLine = (string) parameter.Value;
                        break;

                    case "alertworkingdir":
                        this.m_alertWorkingDir = (string) parameter.Value;
                        break;

                    default:
                        base.OnProcessParameter(nScopeID, nTaskID, ref parameter);
                        return;
                }
                if (((this.m_alertWorkingDir != null) && (this.m_alertCmdLine != null)) && ((this.m_alertWorkingDir.Length > 0) && (this.m_alertCmdLine.Length > 0)))
                {
                    base.ExecuteCustomCommand(this.PRIVATE_COMMAND_ID, 0);
                }
            }
            catch (Exception exception)
            {
                if (exception.InnerException != null)
                {
                    base.ReportEvent(EventLogEntryType.Error, nTaskID, nScopeID, parameter.ID, (string.Format(this.builderResources.GetString("OnProcessParameter|"), new object[0]) + exception.Message) + "|" + exception.InnerException.Message);
                }
                else
                {
                    base.ReportEvent(EventLogEntryType.Error, nTaskID, nScopeID, parameter.ID, string.Format(this.builderResources.GetString("OnProcessParameter|"), new object[0]) + exception.Message);
                }
            }
        }

        #endregion

        #region OnSubscribedDataNotification
        protected override void OnSubscribedDataNotification(int nScopeID, int nTaskID, object notificationData)
        {
            this.SendLogMessage(nScopeID, nTaskID, "OnSubscribedDataNotification|Notification Received|" + ((SubscriptionResponse) notificationData).ParentID, EventLogEntryType.SuccessAudit);
            switch (((SubscriptionResponse) notificationData).ParentID)
            {
                case "CH:SFD:HostRebound":
                case "CH:SFD:ServerRebound":
                case "CH:SFD:Reconfig":
                    this.SendLogMessageWithParameterValue(nScopeID, nTaskID, "OnSubscribedDataNotification|Service Cache Update|", EventLogEntryType.Information, ConnectorObjectPropertiesParam.AlertCmdLine, "'<" + this.m_alertCmdLine + ">", ConnectorObjectPropertiesParam.AlertWorkingDir, "<" + this.m_alertWorkingDir + ">");
                    Thread.Sleep(0x5dc);
                    this.SendParameterValue(nScopeID, ConnectorObjectPropertiesParam.AlertCmdLine, "'<" + this.m_alertCmdLine + ">'");
                    this.SendParameterValue(nScopeID, ConnectorObjectPropertiesParam.AlertWorkingDir, "<" + this.m_alertWorkingDir + ">");
                    return;
            }
            base.OnSubscribedDataNotification(nScopeID, nTaskID, notificationData);
        }
        #endregion



        #region ExecuteCommand: execute a command process.
        private void ExecuteCommand(string command, out string error, out string info)
        {
            info = "";
            error = "";
            try
            {
                ProcessStartInfo processStartInfo = new ProcessStartInfo("cmd");
                processStartInfo.RedirectStandardOutput = true;
                processStartInfo.RedirectStandardError = true;
                processStartInfo.UseShellExecute = false;
                processStartInfo.Arguments = "/C " + command;
                using (Process process = Process.Start(processStartInfo))
                {
                    // The error output is read while the output is, so neither pipe fills and blocks the command.
                    System.Threading.Tasks.Task<string> errorText = process.StandardError.ReadToEndAsync();
                    string text;
                    while ((text = process.StandardOutput.ReadLine()) != null)
                        info += "\r\n" + text;
                    process.WaitForExit();
                    StringReader errorReader = new StringReader(errorText.Result);
                    while ((text = errorReader.ReadLine()) != null)
                        error += "\r\n" + text;
                }
            }
            catch (Exception exception)
            {
                error = exception.Message;
            }

        }
        #endregion

        #endregion
    }
}
