/*
 * Turns one named alert property into text for XML. GetAdvancedField looks the name up in a static
 * table to get an index, switches on that index to read the property, and formats dates with "G"
 * and Guids with "B". It then removes trailing spaces through RemoveEndSpace and wraps the result
 * in a CDATA section. The table is built by the first call and shared by all later calls. A null
 * or unknown name throws.
 */
namespace MOMCRMConnector
{
using System;
using Microsoft.EnterpriseManagement.Mom.Connector.V2;
using System.Collections;

public class Utilities
{
    //Maps the advanced field names to their index.
    private static Hashtable _AlertPropertiesTable;

    //This method extracts an advanced field and returns its value.
    public static string GetAdvancedField( Alert alert, string field ) 
    {
        // The static table is filled only when it is still null, so later calls reuse it.
        if (_AlertPropertiesTable == null ) 
        {
            // An initial capacity of 40 with a load factor of 0.5 leaves room for the 19 names
            // added below.
            _AlertPropertiesTable = new Hashtable(40, .5f);

            // Each index here must have a matching case in the switch below. A name added here
            // without a case falls to the default and throws.
            _AlertPropertiesTable.Add("Component",0);
            _AlertPropertiesTable.Add("ComponentInstance",1);
            _AlertPropertiesTable.Add("ComputerDomain",2);
            _AlertPropertiesTable.Add("ComputerName",3);
            _AlertPropertiesTable.Add("LastTimeStateModified",4);
            _AlertPropertiesTable.Add("ModifiedBy",5);
            _AlertPropertiesTable.Add("OwnerName",6);
            _AlertPropertiesTable.Add("ProblemState",7);
            _AlertPropertiesTable.Add("RuleGroupId",8);
            _AlertPropertiesTable.Add("RuleId",9);
            _AlertPropertiesTable.Add("ServerRole",10);
            _AlertPropertiesTable.Add("ServerRoleInstance",11);
            _AlertPropertiesTable.Add("Source",12);
            _AlertPropertiesTable.Add("TimeAdded",13);
            _AlertPropertiesTable.Add("TimeLastModified",14);
            _AlertPropertiesTable.Add("TimeOfFirstEvent",15);
            _AlertPropertiesTable.Add("TimeOfLastEvent",16);
            _AlertPropertiesTable.Add("TimeRaised",17);
            _AlertPropertiesTable.Add("URL",18);
        }
        
        string value = "";

        // Checking for null first keeps a null key out of the Hashtable lookup. A null name then
        // gets the same exception as an unknown one. Lookups are case-sensitive, so "url" is not
        // found.
        object propertyIndex = (field != null) ? _AlertPropertiesTable[field] : null;
        if (propertyIndex == null)
        {
            throw new Exception("The property " + field + " doesn't exist in MOM !");
        }

        // The table stores boxed ints, so this cast unboxes the index.
        switch ((int)propertyIndex) 
        {
            case 0: //"Component"
                value = alert.Component;
                break;

            case 1: //"ComponentInstance"
                value = alert.ComponentInstance;
                break;

            case 2: // "ComputerDomain"
                value = alert.ComputerDomain;
                break;

            case 3: // "ComputerName"
                value = alert.ComputerName;
                break;

            case 4: // "LastTimeStateModified"
                // "G" uses the current culture's short date and long time, so the text depends on
                // the machine's culture settings.
                value = alert.LastTimeStateModified.ToString("G");  
                break;

            case 5: // "ModifiedBy"
                value = alert.ModifiedBy;
                break;

            case 6: // "OwnerName"
                value = alert.OwnerName;
                break;

            case 7: // "ProblemState"
                // Only three states are named. NotActive is written as "Inactive", and any other
                // value throws with its numeric value.
                switch(alert.ProblemState)
                {
                    case AlertProblemState.Investigate:
                        value = "Investigate"; 
                        break;

                    case AlertProblemState.NotActive:
                        value = "Inactive"; 
                        break;

                    case AlertProblemState.Active:
                        value = "Active"; 
                        break;

                    default: //This should not happen
                        throw new Exception("Unknown ProblemState " + (int)alert.ProblemState + " in MOM!");
                }
                break;

            case 8:    //"RuleGroupId"
                // "B" writes the Guid inside braces, as {xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx}.
                value = alert.RuleGroupId.ToString("B");  
                break;

            case 9: // "RuleId"
                value = alert.RuleId.ToString("B");  
                break;

            case 10: // "ServerRole"
                value = alert.ServerRole;  
                break;

            case 11: // "ServerRoleInstance"
                value = alert.ServerRoleInstance;  
                break;

            case 12: // "Source"
                value = alert.Source;  
                break;

            case 13: // "TimeAdded"
                value = alert.TimeAdded.ToString("G");  
                break;

            case 14: // "TimeLastModified"
                value = alert.TimeLastModified.ToString("G");  
                break;

            case 15: // "TimeOfFirstEvent"
                value = alert.TimeOfFirstEvent.ToString("G");  
                break;

            case 16: // "TimeOfLastEvent"
                value = alert.TimeOfLastEvent.ToString("G");
                break;

            case 17: // "TimeRaised"
                value = alert.TimeRaised.ToString("G");  
                break;

            case 18: // "URL"
                value = alert.URL;  
                break;

            default:
                throw new Exception("The property " + field + " doesn't exist in MOM !");
        }//end switch
        
        // Trailing spaces are removed before wrapping, so they never end up inside the CDATA
        // section.
        value = RemoveEndSpace(value);
                      
        // The value is wrapped in CDATA for XML. A null value becomes "<![CDATA[]]>", and each "]]>"
        // in the value is split across two sections, so the section never ends early.
        value = "<![CDATA[" + (value == null ? value : value.Replace("]]>", "]]]]><![CDATA[>")) + "]]>";

        return value;
    
    }//end GetAdvancedField

    public static string RemoveEndSpace(string field) 
    {
        // A null or empty input is returned unchanged, with no search made.
        if (field == null || field == string.Empty ) 
        {
            return field;
        }
        
        int pos = field.LastIndexOf(" ");
        // The loop removes one character each time the last space is the final character. For "ab
        // ": pos 3 gives "ab ", pos 2 gives "ab", then pos -1 stops. For "a b ": pos 3 gives "a
        // b", then pos 1 is not 2, so the loop stops. Only spaces are removed, not tabs.
        while ((pos != -1) && (pos == (field.Length - 1)) )	 //there is an empty space at the end
        {
            //remove last char of string
            field = field.Substring(0,field.Length - 1);
            pos = field.LastIndexOf(" ");
        }//end while

        // A string made only of spaces comes back empty.
        return field;
    }
}
}
