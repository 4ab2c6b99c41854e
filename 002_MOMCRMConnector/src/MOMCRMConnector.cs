/*
 * Hosts the connector as a Windows service. OnStart checks and loads the configuration, reports
 * the connector as running to the connector framework and starts a background polling thread.
 * JobCallBack then fetches new and updated alerts every polling period and hands them to
 * CrmForwarder until OnStop signals the shared event. The other overrides handle a private custom
 * command that runs a configured command line through cmd, store the alert command line and
 * working directory from incoming parameters, and send those values back on certain subscription
 * notifications.
 */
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
        /// <summary>
        /// Only used to look up the message prefix that OnProcessParameter reports with its errors.
        /// </summary>
        private ResourceManager builderResources;
        /// <summary>
        /// True only while OnStop is signalling the event, so a nested OnStop call during that time
        /// skips the signal.
        /// </summary>
        private bool m_bStopInProgress;
        /// <summary>
        /// Created unsignalled; OnStop sets it, which makes the WaitOne in JobCallBack return true
        /// and ends the polling loop.
        /// </summary>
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
            string message = null;
            try
            {
                // The tracer is kept across restarts of the same service object and only created
                // the first time.
                if(m_tracer == null)
                {
                    m_tracer = new Tracer();
                }
                m_tracer.isTracingEnabled = AppSettingsLoader.GetInstance().IsTracingEnabled;
                m_tracer.tracingPath = AppSettingsLoader.GetInstance().TraceFilePath;

                // The configuration file is expected beside the assembly under its file name plus
                // ".config". When it is missing, the entry is written and the throw is caught by
                // the outer handler below.
                if (!File.Exists(typeof(AppSettingsLoader).Assembly.Location + ".config"))
                {
                    message = "The MOM Connector CRM is configured.";
                    base.EventLog.WriteEntry(message, EventLogEntryType.Error);
                    throw new Exception(message);
                }
                AppSettingsLoader mom2005SettingsLoader = AppSettingsLoader.GetInstance();
                mom2005SettingsLoader.LoadMom2005Settings();
                // ValidateAttributes signals an invalid configuration by returning a non-empty
                // message.
                message = mom2005SettingsLoader.ValidateAttributes();
                if (!string.IsNullOrEmpty(message))
                {
                    base.EventLog.WriteEntry("The MOM CRM Connector is not correctly configured." + message, EventLogEntryType.Error);
                    throw new Exception(message);
                }
                base.OnStart(args);
                this.SendParameterValue(base.ScopeID, "IsRunning", "Running");
                Guid registrationId = Guid.Empty;
                try
                {
                    registrationId = new Guid(AppSettingsLoader.GetInstance().McfRegistrationID);
                    base.MomConnectorFramework.ReportRunning(registrationId, DateTime.Now);
                }
                catch (FormatException formatException)
                {
                    Exception exception = new Exception("The Registration ID you have configured ( '" + AppSettingsLoader.GetInstance().McfRegistrationID + "')is not valid", formatException);
                    base.EventLog.WriteEntry("The Registration ID you have configured ( '" + AppSettingsLoader.GetInstance().McfRegistrationID + "')is not valid\n Error =" + formatException.Message + "/The Registration ID you have configured (" + AppSettingsLoader.GetInstance().McfRegistrationID + " )is not valid", EventLogEntryType.Error);
                    // The rethrown exceptions from these inner handlers land in the outer catch
                    // blocks, which set IsRunning to Stopped.
                    throw exception;
                }
                catch (ConnectorFrameworkException frameworkException)
                {
                    base.EventLog.WriteEntry(frameworkException.Message + " : " + frameworkException.ErrorSource + "- Error Code: " + frameworkException.ErrorCode, EventLogEntryType.Error);
                    throw frameworkException;
                }
                // Reset so that a restart after an earlier stop does not find the event already
                // set and exit the loop at once.
                this.m_event.Reset();
                Thread thread = new Thread(new ThreadStart(this.JobCallBack));
                // A background thread does not keep the process alive when the service stops.
                thread.IsBackground = true;
                thread.Start();
            }
            catch (ConnectorFrameworkException frameworkException)
            {
                // Startup errors are not rethrown, so OnStart returns normally and the service
                // control manager sees the service as started; only the IsRunning parameter and
                // the event log show the failure.
                this.SendParameterValue(base.ScopeID, "IsRunning", "Stopped");
                base.EventLog.WriteEntry("MOM 2005 CRM Connector is unable to start.\nError= " + frameworkException.Message, EventLogEntryType.Error);
            }
            catch (Exception exception)
            {
                this.SendParameterValue(base.ScopeID, "IsRunning", "Stopped");
                base.EventLog.WriteEntry("MOM 2005 CRM Connector is unable to start.\nError= " + exception.Message, EventLogEntryType.Error);
            }
        }

        protected override void OnStop()
        {
            if (!this.m_bStopInProgress)
            {
                this.m_bStopInProgress = true;
                try
                {
                    // Signalling the event is the only shutdown step for the polling thread; the
                    // thread is not joined, so a batch in progress can still be running when
                    // base.OnStop runs.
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
        /// <summary>
        /// One forwarder, and so one CRM identity, is kept for the thread's whole life.
        /// </summary>
        private void JobCallBack()
        {
            AppSettingsLoader mom2005SettingsLoader = AppSettingsLoader.GetInstance();
            CrmForwarder crmForwarder = new CrmForwarder(base.MomConnectorFramework, AppSettingsLoader.GetInstance(), m_tracer);
            // WaitOne returns false when the polling period elapses without a stop, which runs one
            // more poll. It returns true once OnStop sets the event, which ends the loop.
            while (!this.m_event.WaitOne(mom2005SettingsLoader.PollingPeriod, false))
            {
                try
                {
                    Datasource[] datasources = new Datasource[2];
                    Guid registrationId = new Guid(mom2005SettingsLoader.McfRegistrationID);
                    // Both batches are requested before either is forwarded, for the same
                    // registration and the braced, upper-case monitoring group id.
                    datasources[0] = base.MomConnectorFramework.GetNewAlerts(registrationId, mom2005SettingsLoader.MaxBatchSize, base.MonitoringGroupId.ToString("B").ToUpper());
                    datasources[1] = base.MomConnectorFramework.GetUpdatedAlerts(registrationId, mom2005SettingsLoader.MaxBatchSize, base.MonitoringGroupId.ToString("B").ToUpper());
                    foreach (Datasource datasource in datasources)
                    {
                        // Only an exact NewAlertDatasource type counts as new; any other data
                        // source is cast to UpdatedAlertDatasource.
                        if (datasource.GetType() == typeof(NewAlertDatasource))
                        {
                            NewAlertDatasource newAlerts = ((NewAlertDatasource) datasource);
                            if ((newAlerts != null) && (newAlerts.Count != 0))
                            {
                                Alert[] alertsAsc = newAlerts.GetAlertsAsc();
                                if (alertsAsc.Length != 0)
                                {
                                    crmForwarder.ForwardNewAlerts(alertsAsc);
                                }
                            }
                        }
                        else
                        {
                            UpdatedAlertDatasource updatedAlerts = ((UpdatedAlertDatasource) datasource);
                            if ((updatedAlerts != null) && (updatedAlerts.Count != 0))
                            {
                                Alert[] alertsDsc = updatedAlerts.GetAlertsDsc();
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
                    // Errors are logged and the loop goes on to the next period, so one failing
                    // poll does not stop the service.
                    base.EventLog.WriteEntry(exception.Message + " : " + exception.ErrorSource + "- Error Code: " + exception.ErrorCode, EventLogEntryType.Error);
                }
                catch (Exception exception)
                {
                    base.EventLog.WriteEntry(exception.Message, EventLogEntryType.Error);
                }
            }
        }
        #endregion

        #region Other service methods overridden

        #region OnCustomCommand
        /// <summary>
        /// Only the private command id runs the configured command line. base.OnCustomCommand is
        /// always called afterwards, with its own error logging.
        /// </summary>
        protected override void OnCustomCommand(int nTaskID, int nCommand)
        {
            string message;
            if (nCommand == this.PRIVATE_COMMAND_ID)
            {
                string error;
                string info;
                try
                {
                    string commandLine = (string) base.ConfigurationData[base.ParameterPrefix + "MW2005CSFWD:AlertCmdLine"];
                    this.ExecuteCommand(commandLine, out error, out info);
                    if ((error != null) && (error.Length > 0))
                    {
                        // Any text on the command's error output is treated as failure, even if
                        // the command also wrote normal output.
                        throw new Exception(error);
                    }
                    base.EventLog.WriteEntry(info, EventLogEntryType.Information);
                }
                catch (Exception exception)
                {
                    message = exception.Message;
                    base.EventLog.WriteEntry("Error while executing the custom command locally: " + message, EventLogEntryType.Error);
                }
            }
            try
            {
                base.OnCustomCommand(nTaskID, nCommand);
            }
            catch (Exception exception)
            {
                message = exception.Message;
                base.EventLog.WriteEntry("OnCustomCommand|" + message, EventLogEntryType.Error);
            }
        }
        #endregion

        #region OnProcessParameter

        protected override void OnProcessParameter(int nScopeID, int nTaskID, ref ParameterDefinition parameter)
        {
            try
            {
                // Parameter ids are compared in lower case.
                switch (parameter.ID.ToLower())
                {
                    case "alertcmdline":
                        this.m_alertCmdLine = (string) parameter.Value;
                        break;

                    case "alertworkingdir":
                        this.m_alertWorkingDir = (string) parameter.Value;
                        break;

                    default:
                        // Returns at once, so an unrelated parameter never triggers the custom
                        // command.
                        base.OnProcessParameter(nScopeID, nTaskID, ref parameter);
                        return;
                }
                // Once both stored values are non-empty, every later alertcmdline or
                // alertworkingdir parameter queues the private command again.
                if (((this.m_alertWorkingDir != null) && (this.m_alertCmdLine != null)) && ((this.m_alertWorkingDir.Length > 0) && (this.m_alertCmdLine.Length > 0)))
                {
                    base.ExecuteCustomCommand(this.PRIVATE_COMMAND_ID, 0);
                }
            }
            catch (Exception exception)
            {
                // The inner exception's message is appended after a "|" separator when there is
                // one.
                if (exception.InnerException != null)
                {
                    base.ReportEvent(EventLogEntryType.Error, nTaskID, nScopeID, parameter.ID, (string.Format(this.builderResources.GetString("OnProcessParameter|")) + exception.Message) + "|" + exception.InnerException.Message);
                }
                else
                {
                    base.ReportEvent(EventLogEntryType.Error, nTaskID, nScopeID, parameter.ID, string.Format(this.builderResources.GetString("OnProcessParameter|")) + exception.Message);
                }
            }
        }

        #endregion

        #region OnSubscribedDataNotification
        protected override void OnSubscribedDataNotification(int nScopeID, int nTaskID, object notificationData)
        {
            this.SendLogMessage(nScopeID, nTaskID, "OnSubscribedDataNotification|Notification Received|" + ((SubscriptionResponse) notificationData).ParentID, EventLogEntryType.SuccessAudit);
            // The cast throws if notificationData is not a SubscriptionResponse.
            switch (((SubscriptionResponse) notificationData).ParentID)
            {
                // For these three notifications the stored values are logged, and after a 1.5
                // second pause they are sent back as parameter values; the base handler is
                // skipped. Other notifications go to the base handler.
                case "CH:SFD:HostRebound":
                case "CH:SFD:ServerRebound":
                case "CH:SFD:Reconfig":
                    this.SendLogMessageWithParameterValue(nScopeID, nTaskID, "OnSubscribedDataNotification|Service Cache Update|", EventLogEntryType.Information, ConnectorObjectPropertiesParam.AlertCmdLine, "'<" + this.m_alertCmdLine + ">", ConnectorObjectPropertiesParam.AlertWorkingDir, "<" + this.m_alertWorkingDir + ">");
                    Thread.Sleep(1500);
                    this.SendParameterValue(nScopeID, ConnectorObjectPropertiesParam.AlertCmdLine, "'<" + this.m_alertCmdLine + ">'");
                    this.SendParameterValue(nScopeID, ConnectorObjectPropertiesParam.AlertWorkingDir, "<" + this.m_alertWorkingDir + ">");
                    return;
            }
            base.OnSubscribedDataNotification(nScopeID, nTaskID, notificationData);
        }
        #endregion



        #region ExecuteCommand: execute a command process.
        /// <summary>
        /// Runs the command through cmd /C and collects each output line prefixed with a CRLF, so
        /// the lines a and b give "\r\na\r\nb". Any exception replaces error with its message, and
        /// info keeps whatever was read before it.
        /// </summary>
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
                    // Read after WaitForExit; Result waits for the asynchronous read of the error
                    // output to finish before its lines are split.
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
