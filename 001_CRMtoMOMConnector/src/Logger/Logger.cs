/*
 * Offers one Log method with three outlets: the Windows event log, an appended text file, and a
 * list of other loggers that each get the same message. Each outlet wraps any failure in a new
 * exception that names its class and carries the original message.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Collections;

namespace CRMtoMOMConnector.Logger
{
	abstract public class Logger
	{
		public Logger()
		{
		}
		public abstract void Log(string _textToLog);
	}
	
	public class EventViewerLog: Logger
	{
		EventLog logger;
		public EventLogEntryType entryType;

		public EventViewerLog():base()
		{
			logger = new EventLog();
			entryType = EventLogEntryType.Warning;
		}

		public override void Log(string _textToLog)
		{
			// Every entry goes under the MOMtoCRM source in the Application log with event id 0,
			// at whatever entryType holds at that moment, which is Warning by default.
			GenerateEvent(_textToLog,0,"MOMtoCRM","Application","MOMtoCRMConnector",entryType);
		}

		void GenerateEvent(string msgToLog,int eventID,string eventName,string eventType,string eventSource,EventLogEntryType entryType)
		{
			try
			{
				if(!EventLog.SourceExists(eventName))
				{
					EventLog.CreateEventSource(eventName,eventType);
				}
				logger.Source = eventName;
				logger.WriteEntry(msgToLog,entryType,eventID);
			}
			catch(Exception e)
			{
				throw new Exception("EventViewerLog.GenerateEvent Exception :" + e.Message);
			}
			
		}


	}

	public class TextLogger: Logger
	{
		private string filePath;
		
		public TextLogger(string _filePath): base()
		{
			this.filePath = _filePath;
		}
		
		public override void Log(string _textToLog)	
		{
			try
			{
				// The file is opened, appended to and closed on every call, and each line starts
				// with the local time.
				FileInfo fileInfo = new FileInfo(filePath);
				using (StreamWriter streamWriter = fileInfo.AppendText())
				{
					streamWriter.Write(DateTime.Now + " : ");	
					streamWriter.WriteLine(_textToLog);
				}
			}catch(Exception exc)
			{
				throw new Exception("TextLogger.Log Exception :" + exc.Message);
			}
		}
	}

	public class MultiLogger: Logger
	{
		private ArrayList loggers;
		
		public MultiLogger(): base()
		{
			this.loggers = new ArrayList();
		}
		
		public override void Log(string _textToLog)
		{
			try
			{
				// Loggers run in the order they were added, and the first one that throws stops
				// the rest.
				foreach(Logger log in this.loggers)
				{
					log.Log(_textToLog);
				}
			}	
			catch(Exception exc)
			{
				throw new Exception("MultiLogger.Log Exception :" + exc.Message);
			}	
		}
		
		public void AddLogger(Logger l)
		{
			try
			{
				loggers.Add(l);
			}
			catch (Exception exc)
			{
				throw new Exception("MultiLogger.AddLogger Exception :" + exc.Message);
			}
		}

		public void RemoveLogger(Logger l)
		{
			try
			{
				// Removes the first entry equal to l, and does nothing if l is not in the list.
				loggers.Remove(l);
			}	
			catch(Exception exc)
			{
				throw new Exception("MultiLogger.RemoveLogger Exception :" + exc.Message);
			}
		}
	}
}	
