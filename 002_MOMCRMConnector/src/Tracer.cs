namespace MOMCRMConnector
{
	using System;
	using System.IO;
	using Microsoft.Win32;

	/// <summary>
	/// The Tracer writes every message to System.Diagnostics and, when the registry flag is 1,
	/// appends it to a text file.
	/// </summary>
	public class Tracer
	{	
		//stores if the tracing is on, set by the reg key. 
		private bool m_shouldTrace = false;
		
		//stores the name of the file where the tracing is stored.
		private string m_filePath = "";
		
        // the registry path holding the trace flag	
		private const string regPath = @"Software\MOMCRMConnector";

		public bool isTracingEnabled { get { return m_shouldTrace; } set { m_shouldTrace = value; } }
		public string tracingPath { get { return m_filePath; } set { m_filePath = value; } }

		/// <summary>Constructor for a tracer that its owner configures.</summary>
		public Tracer()
		{
		}

		/// <summary>Constructor</summary>
		public Tracer(AppSettingsLoader settings)
		{
			m_filePath = settings.TraceFilePath;

            // CreateSubKey makes the key if it is missing, so this needs write access to HKLM.
            RegistryKey registry = Registry.LocalMachine.CreateSubKey(regPath);

            Object tmpTrace = registry.GetValue("Trace");
            registry.Close();

            // The cast assumes a DWORD value; a string value throws InvalidCastException from the
            // constructor.
            int iTrace = (tmpTrace!=null) ? (int)tmpTrace : 0;

            // Only the value 1 enables file tracing; any other number leaves it off.
            m_shouldTrace = (iTrace == 1);

			Trace("");
			Trace("====================================");
			Trace("");
			Trace("Start of the service : "+(DateTime.Now).ToString("G"));
		}

		/// <summary>
		/// Traces a message
		/// </summary>
		public void Trace(string message)
		{
            // The lock serializes appends, because the timer thread and service control calls can
            // trace at the same time.
            lock(this)
            {
                // Output a trace message to System.Diagnostic
                System.Diagnostics.Trace.WriteLine(message);

                // if trace writing was off, return
                if (!m_shouldTrace)
                {
                    return;
                }

                // Check to see if the trace file exists, 
                StreamWriter streamWriter;
                // The file is opened and closed on each message, so it can be rotated or deleted
                // while the service runs.
                if (!File.Exists(m_filePath))
                {
                    streamWriter = File.CreateText(m_filePath);
                }
                else
                {
                    streamWriter = File.AppendText(m_filePath);
                }

                // now write the message
                streamWriter.WriteLine(message);

                // and close the file
                streamWriter.Close();
            }
		}


	}//end Tracer class
}
