namespace MOMCRMConnector
{
	using System;
	using System.Collections.Generic;

	/// <summary>
	/// The CRM account and contract line that a monitored computer's cases go to.
	/// </summary>
	public class ComputerMapping
	{
		public string AccountName;
		public string AccountZip;
		public string ContractId;
		public string ContractLine;
	}

	/// <summary>
	/// The mappings by computer name, compared without case.
	/// </summary>
	public class ComputerMappingTable : Dictionary<string, ComputerMapping>
	{
		public ComputerMappingTable() : base(StringComparer.OrdinalIgnoreCase)
		{
		}

		public ComputerMapping GetMappingForComputer(string computerName)
		{
			ComputerMapping mapping;
			return (computerName != null && TryGetValue(computerName, out mapping)) ? mapping : null;
		}
	}

	/// <summary>
	/// An alert field copied into a CRM case field.
	/// </summary>
	public class AdvancedFieldsMapping
	{
		public string MOMField;
		public string CRMField;
	}
}
