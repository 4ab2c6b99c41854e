/*
 * Loads the connector's settings from the appSettings section of the XML .config file beside this
 * assembly into public fields, parsing numbers, semicolon lists and the computer and field
 * mappings, and writes four of them back. The constructor loads at once, and GetInstance hands out
 * one shared instance, created on its first call. Parse problems found while loading collect in
 * m_invalid, and ValidateAttributes starts from them and adds its own checks, so it reflects the
 * latest load. SaveSettings reloads the file from disk and changes only its four keys, so other
 * keys keep what the file holds, not what the fields hold.
 */
namespace MOMCRMConnector
{
	using System;
	using System.Collections.Generic;
	using System.Globalization;
	using System.Xml;

	using Microsoft.EnterpriseManagement.Mom.Connector.V2;

	/// <summary>
	/// The connector's settings: the appSettings of the .config file next to this assembly,
	/// whichever program loaded it.
	/// </summary>
	public class AppSettingsLoader
	{
		/// <summary>Fields</summary>

		//The shared instance.
		private static AppSettingsLoader m_instance;

		//The .config file.
		private string m_configPath = typeof(AppSettingsLoader).Assembly.Location + ".config";

		//The settings found invalid by the last load.
		private string m_invalid = "";

		//The connector framework.
		public string McfWebServiceUri;
		public ForwardeeInfo Info;
		public string SupportedMcfMajorVersion;
		public string SupportedMcfMinorVersion;
		public string ResolutionState;
		public int UpdateInterval;
		public int PollingPeriod;
		public int MaxBatchSize;

		//Written back by SaveSettings. IsInitialized is not read back: a new process has not
		//initialized the connector yet.
		public string McfRegistrationID;
		public bool IsRegistered;
		public bool IsInitialized;
		public DateTime LastExecutionDate;

		//CRM.
		public string CRMPath;
		public string RootSubject;
		public int IncidentOriginIndex;
		public int IncidentOriginArchiveIndex;
		public List<string> CancelledResolutionStates;
		public List<string> ResolvedResolutionStates;
		public ComputerMappingTable ComputerMapping;
		public List<AdvancedFieldsMapping> AdvancedFieldsMapping;

		//Tracing.
		public string TraceFilePath;
		public bool IsTracingEnabled;

		/// <summary>Constructor</summary>
		public AppSettingsLoader()
		{
			LoadMom2005Settings();
		}

		/// <summary>
		/// The instance shared by the service's parts.
		/// </summary>
		public static AppSettingsLoader GetInstance()
		{
			// Locking on the type object means two threads making the first call still create only
			// one instance.
			lock (typeof(AppSettingsLoader))
			{
				if (m_instance == null)
				{
					m_instance = new AppSettingsLoader();
				}
				return m_instance;
			}
		}

		/// <summary>
		/// Reads every setting from the .config file.
		/// </summary>
		public void LoadMom2005Settings()
		{
			XmlDocument config = new XmlDocument();
			// XmlDocument.Load throws when the file is missing or is not well-formed XML, and the
			// constructor and GetInstance then throw too.
			config.Load(m_configPath);
			// Cleared so that problems from an earlier load do not carry over into this one.
			m_invalid = "";

			McfWebServiceUri = Value(config, "McfWebServiceUri");
			Info = new ForwardeeInfo();
			Info.ForwardeeName = Value(config, "ConnectorName");
			SupportedMcfMajorVersion = Value(config, "SupportedMcfMajorVersion");
			SupportedMcfMinorVersion = Value(config, "SupportedMcfMinorVersion");
			ResolutionState = Value(config, "ResolutionState");
			byte state;
			// NumberStyles.None accepts only plain digits: "7" passes, but "256", "-1" and " 7"
			// fail. The field itself stays a string either way.
			if (!byte.TryParse(ResolutionState, NumberStyles.None, CultureInfo.InvariantCulture, out state))
			{
				m_invalid += "ResolutionState is not a resolution state from 0 to 255. ";
			}
			// Number gives 0 for a missing or unparsable value and records the key in m_invalid.
			UpdateInterval = Number(config, "UpdateInterval");
			PollingPeriod = Number(config, "PollingPeriod");
			MaxBatchSize = Number(config, "MaxBatchSize");

			McfRegistrationID = Value(config, "McfRegistrationID");
			// A missing key reads as "", so the flag is false. The value is compared without case,
			// so "True", as SaveSettings writes it, gives true.
			IsRegistered = Value(config, "IsRegistered").ToLower() == "true";
			// Reads the "o" round-trip text that SaveSettings writes. When parsing fails, TryParse
			// leaves DateTime.MinValue.
			DateTime.TryParse(Value(config, "LastExecutionDate"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out LastExecutionDate);

			CRMPath = Value(config, "CRMPath");
			RootSubject = Value(config, "RootSubject");
			IncidentOriginIndex = Number(config, "IncidentOriginIndex");
			IncidentOriginArchiveIndex = Number(config, "IncidentOriginArchiveIndex");
			CancelledResolutionStates = new List<string>(List(config, "CancelledResolutionStates"));
			ResolvedResolutionStates = new List<string>(List(config, "ResolvedResolutionStates"));

			ComputerMapping = new ComputerMappingTable();
			foreach (string entry in List(config, "ComputerMapping"))
			{
				string[] computer = entry.Split('=');
				if (computer.Length != 2)
				{
					m_invalid += "ComputerMapping " + entry + " is not COMPUTER=AccountName|AccountZip|ContractNumber|ContractLine. ";
					continue;
				}
				// Appending "|||" guarantees at least four parts. For example, "SRV01=Acme|12345"
				// gives AccountName "Acme", AccountZip "12345", and an empty ContractId and
				// ContractLine. Only the computer name is trimmed, not these values.
				string[] fields = (computer[1] + "|||").Split('|');
				ComputerMapping mapping = new ComputerMapping();
				mapping.AccountName = fields[0];
				mapping.AccountZip = fields[1];
				mapping.ContractId = fields[2];
				mapping.ContractLine = fields[3];
				// The table ignores case, so a later entry for the same computer replaces an
				// earlier one.
				ComputerMapping[computer[0].Trim()] = mapping;
			}

			AdvancedFieldsMapping = new List<AdvancedFieldsMapping>();
			foreach (string entry in List(config, "AdvancedFieldsMapping"))
			{
				// Nothing checks the number of parts: "Title" maps Title to Title, and "A=B=C"
				// maps A to C.
				string[] fields = entry.Split('=');
				AdvancedFieldsMapping mapping = new AdvancedFieldsMapping();
				mapping.MOMField = fields[0].Trim();
				mapping.CRMField = fields[fields.Length - 1].Trim();
				AdvancedFieldsMapping.Add(mapping);
			}

			TraceFilePath = Value(config, "TraceFilePath");
			IsTracingEnabled = Value(config, "IsTracingEnabled").ToLower() == "true";
		}

		/// <summary>
		/// Names each missing or invalid required setting; empty when all are valid.
		/// </summary>
		public string ValidateAttributes()
		{
			string errors = m_invalid;
			Uri uri;
			// Both a missing key ("") and a relative URI fail here.
			if (!Uri.TryCreate(McfWebServiceUri, UriKind.Absolute, out uri))
			{
				errors += "McfWebServiceUri is missing or not an absolute URI. ";
			}
			// Value returns "" for a missing key, so these strings are never null after a load.
			if (McfRegistrationID.Length == 0)
			{
				errors += "McfRegistrationID is missing. ";
			}
			if (CRMPath.Length == 0)
			{
				errors += "CRMPath is missing. ";
			}
			// A failed Number parse also leaves 0, so it is reported here as well. Negative values
			// cannot arise because NumberStyles.None rejects signs.
			if (PollingPeriod == 0 || MaxBatchSize == 0)
			{
				errors += "PollingPeriod and MaxBatchSize must be more than 0. ";
			}
			return errors;
		}

		/// <summary>
		/// Writes the registration, the initialization and the last execution date back to the
		/// .config file.
		/// </summary>
		public void SaveSettings()
		{
			lock (this)
			{
				XmlDocument config = new XmlDocument();
				// Reloading from disk keeps each other key as the file has it, instead of the
				// in-memory fields.
				config.Load(m_configPath);
				SetValue(config, "McfRegistrationID", McfRegistrationID);
				SetValue(config, "IsRegistered", IsRegistered.ToString());
				SetValue(config, "IsInitialized", IsInitialized.ToString());
				SetValue(config, "LastExecutionDate", LastExecutionDate.ToString("o", CultureInfo.InvariantCulture));
				config.Save(m_configPath);
			}
		}

		private static XmlElement Setting(XmlDocument config, string key)
		{
			// Returns the first add element with that key, or null when there is none.
			return (XmlElement)config.SelectSingleNode("/configuration/appSettings/add[@key='" + key + "']");
		}

		private static string Value(XmlDocument config, string key)
		{
			XmlElement setting = Setting(config, key);
			// GetAttribute gives "" when the value attribute is absent, so a missing key and a
			// missing value read the same.
			return (setting == null) ? "" : setting.GetAttribute("value");
		}

		private int Number(XmlDocument config, string key)
		{
			int number;
			if (!int.TryParse(Value(config, key), NumberStyles.None, CultureInfo.InvariantCulture, out number))
			{
				m_invalid += key + " is missing or not a number. ";
			}
			return number;
		}

		private static string[] List(XmlDocument config, string key)
		{
			List<string> items = new List<string>();
			// An empty value splits into one blank item, which is dropped, so the result is an
			// empty array.
			foreach (string item in Value(config, key).Split(';'))
			{
				if (item.Trim().Length > 0)
				{
					items.Add(item.Trim());
				}
			}
			return items.ToArray();
		}

		private static void SetValue(XmlDocument config, string key, string value)
		{
			XmlElement setting = Setting(config, key);
			if (setting == null)
			{
				// This needs /configuration/appSettings to exist; without it, SelectSingleNode
				// gives null and the call throws.
				setting = (XmlElement)config.SelectSingleNode("/configuration/appSettings").AppendChild(config.CreateElement("add"));
				setting.SetAttribute("key", key);
			}
			setting.SetAttribute("value", value);
		}
	}
}
