/*
 * Reads and writes single text values in an XML settings file, reloading the file on every call so
 * each read sees the latest saved contents.
 */
using System;
using System.Configuration;

namespace CRMtoMOMConnector.Config
{
	public class AppSettingManager
    {
        string pathFile;
        ConfigXmlDocument configDoc;
        public AppSettingManager(string _ConfigPath)
        {
			try
			{
				pathFile = _ConfigPath;
				configDoc = new ConfigXmlDocument();
			}
			catch(Exception e)
			{
				throw new Exception("AppSettingManager Constructor Failed: " + e.Message);
			}
		}
		/// <summary>
		/// Returns the text of the first element matching .//root/name; for
		/// ("CRMtoMOM","ForwardeeID") that is the first ForwardeeID under any CRMtoMOM element, and
		/// no match throws.
		/// </summary>
		public string GetValue(string _root,string _valueName)
		{
			try
			{
				configDoc.Load(pathFile);
				return configDoc.SelectNodes(@".//" + _root + "/" + _valueName)[0].InnerText;
			}
			catch(Exception e)
			{
				throw new Exception("AppSettingManager.GetValue Failed: " + e.Message);
			}
		}
		/// <summary>
		/// The value comes before the name here; the edited document is saved straight back to the
		/// same path.
		/// </summary>
		public void SetValue(string _root, string _value, string _valueName)
		{
			try
			{
				configDoc.Load(pathFile);
				configDoc.SelectNodes(@".//" + _root + "/" + _valueName)[0].InnerText = _value;
				configDoc.Save(pathFile);
			}
			catch(Exception e)
			{
				throw new Exception("AppSettingManager.GetValue Failed: " + e.Message);
			}
		}
    }
}
