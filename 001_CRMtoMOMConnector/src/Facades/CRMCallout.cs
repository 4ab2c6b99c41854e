/*
 * Declares a callout interface with a fixed GUID for COM interop, whose three post-operation hooks
 * each receive an integer object type and a string object id, beside two internal code enums.
 */
using System.Xml.Serialization;
using System.Runtime.InteropServices;
using System.Diagnostics;
using D = System.Diagnostics.Debug;

namespace CRMtoMOMConnector.Facades 
{
enum ActivityObjectType
{ 
	TASK = 134,
	FAX = 136,
	PHONE = 137,
	MAIL = 138,
	CHAT = 139,
	RESOLUTION = 140,
	LETTER = 141,
	APPOINTMENT = 142
}
enum StatusCode {Active=0,InProgress=1,OnHold=2,WaitingForDetails=3,Researching=4,ProblemSolved=5,Canceled=6};

[GuidAttribute("F4233E5B-17DC-4661-9ABC-6707A9F99215")]
public interface ICRMCallout
{
	
	void PostCreate(int ObjectType,string ObjectId,string OrigObjectXml);	
	
	void PostUpdate(int ObjectType,string ObjectId,string OrigObjectXml);	
	
	void PostDelete(int ObjectType,string ObjectId);		
} 
}
