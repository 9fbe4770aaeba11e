/*
 * Provides the DATEV-specific operations the dispatcher calls: completing a licence request XML,
 * seeding a demo interface record, reading the installed solution version and removing outdated
 * plug-in registrations. None of them keeps state between calls.
 */
using System.Linq;
using Microsoft.Xrm.Sdk.Messages;
using System.ServiceModel;
using System;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System.Xml.Linq;

namespace Torvarix.Crm.DatevInterface.Configurator
{
	public static class DatevMethods
	{
		/// <summary>
		/// Changes the caller's element in place. A "type" child with the value Enterprise is added
		/// only when none exists, so an existing type is kept.
		/// </summary>
		public static string CreateLicenceRequest(XElement baseLicenseRequest)
		{
			var typeElement = baseLicenseRequest.Element("type");

			if (typeElement == null)
			{
				baseLicenseRequest.Add(new XElement("type", "Enterprise"));
			}

			return baseLicenseRequest.ToString();
		}
		/// <summary>
		/// Creates one donau_datevinterface record through the system-context service. The name,
		/// advisor name and e-mail texts are localized by languageCode. Calling it twice creates
		/// two records, because no existing record is checked.
		/// </summary>
		public static void CreateDemoRecord(Plugin.LocalPluginContext context, int languageCode)
		{
			var valuesToCommit = new Entity("donau_datevinterface");

			valuesToCommit["donau_name_str"] = StringResources.GetDemoRecordName(languageCode);
			valuesToCommit["donau_beraternummer_int"] = 1234567;
			valuesToCommit["donau_mandatennummer_int"] = 12345;
			valuesToCommit["donau_beratername_str"] = StringResources.GetBeraterName(languageCode); ;
			valuesToCommit["donau_sachkontonummernlaenge_int"] = 4;
			// $$$begin$$$ and $$$end$$$ are stored as literal tokens, not values. The debitor SQL
			// below uses the same two tokens.
			valuesToCommit["donau_select_str"] = @"SELECT Invoice.totalamount,
	'4400' AS Gegenkonto,
	'6000' AS Konto,
	Invoice.datedelivered,
	Invoice.invoicenumber,
	'EUR' AS WaehrungsKZ,
	Invoice.invoiceid
FROM Invoice
WHERE (DateDelivered >= $$$begin$$$) AND (DateDelivered <= $$$end$$$)";
			// Accounts created within the range get marker '1', and accounts only modified within
			// it get '2', so no account is listed twice.
			valuesToCommit["donau_debitorsql_str"] = @"create table #debitor
(
	accountid uniqueidentifier,
	Ersteingabe nvarchar(max),
	Name nvarchar(max),
	Kundennummer nvarchar(max),
	Postleitzahl nvarchar(max),
	Ort nvarchar(max),
	Straße nvarchar(max),
	Telefon nvarchar(max),
	Telefax nvarchar(max),
	EMail nvarchar(max),
	Mobiltelefon nvarchar(max)
)

Insert into #debitor
select accountid,'1',name,AccountNumber,Address1_PostalCode, Address1_City, Address1_Line1, Telephone1,Fax, EMailAddress1,Telephone2
from Account
where CreatedOn >= $$$begin$$$ AND CreatedOn <= $$$end$$$

Insert into #debitor
select accountid,'2',name,AccountNumber,Address1_PostalCode, Address1_City, Address1_Line1, Telephone1,Fax, EMailAddress1,Telephone2
from Account
where ModifiedOn >= $$$begin$$$ AND ModifiedOn <= $$$end$$$ AND (CreatedOn < $$$begin$$$ OR CreatedOn > $$$end$$$)
		
select Ersteingabe as '101', Name as '103',Kundennummer as '104',Postleitzahl as '106', Ort as '107', Straße as '108',Telefon as '710',Telefax as '711', EMail as '712',Mobiltelefon as '802'
from #debitor

drop table #debitor";
			// These fields name result columns of the select above; for example, Gegenkonto and
			// Konto match its aliases. Renaming an alias there means changing the matching field
			// here.
			valuesToCommit["donau_umsatz_str"] = "TotalAmount";
			valuesToCommit["donau_gegenkonto_str"] = "Gegenkonto";
			valuesToCommit["donau_konto_str"] = "Konto";
			valuesToCommit["donau_belegdatum_str"] = "DateDelivered";
			valuesToCommit["donau_waehrungskz_str"] = "WaehrungsKZ";
			valuesToCommit["donau_belegfeld1_str"] = "InvoiceNumber";
			valuesToCommit["donau_buchungstext_str"] = "InvoiceNumber";
			valuesToCommit["donau_protokollname_str"] = "InvoiceNumber";
			valuesToCommit["donau_entitaetsname_str"] = "invoice";
			valuesToCommit["donau_entitaetsid_str"] = "invoiceid";
			valuesToCommit["donau_filesave_bit"] = false;
			valuesToCommit["donau_emailcreate_bit"] = true;
			valuesToCommit["donau_emailsubject_str"] = StringResources.GetEmailSubject(languageCode);
			valuesToCommit["donau_emailbody_str"] = StringResources.GetEmailBody(languageCode);
			context.OrganizationServiceSystem.Create(valuesToCommit);
		}
		public static InterfaceVersion GetInstalledVersion(Plugin.LocalPluginContext context)
		{
			var versionCollection = context.OrganizationService.RetrieveMultiple(new FetchExpression("<fetch mapping='logical' version='1.0' ><entity name='solution'><attribute name='version' /><filter ><condition value='crmdatevinterface' attribute='uniquename' operator='eq' /></filter></entity></fetch>"));
			// Yields null when no solution row has a version. "1.2" becomes 1.2.0, because the
			// InterfaceVersion constructor clamps the missing build of -1 to 0. A malformed string
			// throws.
			var retVal = versionCollection.Entities.Where(item => item.Contains("version")).Select(item => new InterfaceVersion((string)item["version"])).FirstOrDefault();

			return retVal;
		}
		public static void UpdateCleanup(Plugin.LocalPluginContext context)
		{
			Tools.RemoveOldStep(context, "Torvarix.Crm.DatevInterface.CorePlugin: RetrieveMultiple of donau_datevinterface");
			Tools.RemoveOldPlugIn(context, "Torvarix.Crm.DatevInterface.CorePlugin", false);
			Tools.RemoveOldPlugIn(context, "Torvarix.Crm.DatevInterface.Plugin", true);
			Tools.RemoveOldPlugIn(context, "Torvarix.Crm.DatevInterface.Configurator.PlugIn", true);
		}

	}
}
