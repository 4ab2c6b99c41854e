// Example host: does the CRM server's part for part 001 and no more. It calls a new CRMConnector's
// callout as the CRM server calls it after a record is saved.
// Usage: CrmCalloutHost.exe PostCreate|PostUpdate|PostDelete OBJECTTYPE OBJECTID [OBJECTXMLFILE]
using System;
using System.IO;
using CRMtoMOMConnector.Facades;

class CrmCalloutHost
{
    static int Main(string[] args)
    {
        if (args.Length < 3)
        {
            Console.Error.WriteLine("Usage: CrmCalloutHost.exe PostCreate|PostUpdate|PostDelete OBJECTTYPE OBJECTID [OBJECTXMLFILE]");
            return 2;
        }
        int objectType = int.Parse(args[1]);
        string objectXml = args.Length > 3 ? File.ReadAllText(args[3]) : "";
        ICRMCallout callout = new CRMConnector();
        switch (args[0])
        {
            case "PostCreate": callout.PostCreate(objectType, args[2], objectXml); break;
            case "PostUpdate": callout.PostUpdate(objectType, args[2], objectXml); break;
            case "PostDelete": callout.PostDelete(objectType, args[2]); break;
            default: Console.Error.WriteLine("Unknown callout " + args[0]); return 2;
        }
        return 0;
    }
}
