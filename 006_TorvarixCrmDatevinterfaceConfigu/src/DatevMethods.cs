/*
 * Provides the static operations behind the configuration API: building a licence request, seeding
 * a demo export setup, reading the installed solution version and passing old step and plug-in
 * names to the Tools cleanup helpers. CreateDemoRecord writes a chain of records through the
 * system organization service. Each later record points at the id returned by an earlier Create,
 * so the calls must stay in this order. The demo holds one interface record, one invoice query and
 * its field mappings, including a composed booking text built from nested component records.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Xml.XPath;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;

namespace Torvarix.Crm.Datevinterface.Configuration
{
    public static class DatevMethods
    {
        /// <summary>
        /// Changes the passed element in place. A type element set to Enterprise is added only when
        /// none exists, so an existing type is kept, and the whole element is returned as XML text.
        /// </summary>
        public static string CreateLicenceRequest(XElement baseLicenseRequest)
        {
            // add registration type
            if (baseLicenseRequest.Element("type") == null)
            {
                baseLicenseRequest.Add(new XElement("type", "Enterprise"));
            }
            return baseLicenseRequest.ToString();
        }
       
        /// <summary>
        /// Creates the records one at a time because each needs the id of a record created before
        /// it. languageCode only selects the localized texts from StringResources. Calling this
        /// twice creates a second, independent set of demo records.
        /// </summary>
        public static void CreateDemoRecord(PluginContext context, int languageCode)
        {
            // The numbers here are fixed sample values written as they stand.
            var demoRecord = new Entity("donau_datevinterface")
            {
                ["donau_name_str"] = StringResources.GetDemoRecordName(languageCode),
                ["donau_beraternummer_int"] = 1234567,
                ["donau_mandatennummer_int"] = 12345,
                ["donau_beratername_str"] = StringResources.GetBeraterName(languageCode),
                ["donau_sachkontonummernlaenge_int"] = 4,
                ["donau_emailcreate_bit"] = true,
                ["donau_notecreate_bit"] = true,
                ["donau_emailsubject_str"] = StringResources.GetEmailSubject(languageCode),
                ["donau_emailbody_str"] = StringResources.GetEmailBody(languageCode),
                ["donau_exporttype_opt"] = new OptionSetValue((int)ExportType.Booking)
            };
            // This id links the demo query below to the interface record.
            var demoConfigId = context.OrganizationServiceSystem.Create(demoRecord);

            #region demo queries
            #region Invoice
            // The fetch aliases the currency link as Currency and the invoice line link as Detail.
            // Mapped attribute names use these aliases as prefixes, such as Detail.extendedamount,
            // and the correlation attribute points at the line id. Because the line link is an
            // inner join, rows come per invoice line, and only lines with a non-zero amount pass
            // its filter.
            Entity invoices = new Entity("donau_datevquery")
            {
                ["donau_name_str"] = "Rechnungen",
                ["donau_fetchxml_str"] = "<fetch><entity name='invoice' ><attribute name='datedelivered' /><attribute name='invoicenumber' /><attribute name='name' /><filter><condition attribute='statuscode' operator='not-in' ><value>3</value><value>7</value></condition><condition attribute='datedelivered' operator='on-or-after' value='2025-12-01T00:00:00' /><condition attribute='datedelivered' operator='on-or-before' value='2025-12-31T00:00:00' /></filter><order attribute='datedelivered' /><link-entity name='transactioncurrency' from='transactioncurrencyid' to='transactioncurrencyid' alias='Currency' ><attribute name='isocurrencycode' /></link-entity><link-entity name='invoicedetail' from='invoiceid' to='invoiceid' alias='Detail' ><attribute name='extendedamount' /><attribute name='lineitemnumber' /><attribute name='invoicedetailid' /><filter><condition attribute='extendedamount' operator='neq' value='0' /></filter></link-entity></entity></fetch>",
                ["donau_query_type_opt"] = new OptionSetValue((int)ExportQueryType.Invoice),
                ["donau_datevinterfaceid"] = new EntityReference("donau_datevinterface", demoConfigId),
                ["donau_correlation_attribute_str"] = "Detail.invoicedetailid"
            };
            // Every mapping below, except the composed components, refers to this query id.
            var queryId = context.OrganizationServiceSystem.Create(invoices);

            //attributes
            Entity invoiceAttribute1 = new Entity("donau_datevattribute")
            {
                ["donau_datevqueryid"] = new EntityReference("donau_datevquery", queryId),
                ["donau_query_type_opt"] = new OptionSetValue((int)ExportQueryType.Invoice),
                ["donau_datev_attribute_categorie_opt"] = new OptionSetValue((int)DatevAttributeCategorie.Mandatory),
                ["donau_datev_attribute_opt"] = new OptionSetValue((int)DatevAttributeEnum.Booking_ReceiptDate),
                ["donau_datev_attribute_name_str"] = "Buchungssatz - Belegdatum",
                ["donau_crm_attribute_name_str"] = "datedelivered"
            };
            // The receipt date maps straight to the invoice's datedelivered column.
            context.OrganizationServiceSystem.Create(invoiceAttribute1);

            // Carries only a default value and no CRM column.
            Entity invoiceAttribute2 = new Entity("donau_datevattribute")
            {
                ["donau_datevqueryid"] = new EntityReference("donau_datevquery", queryId),
                ["donau_query_type_opt"] = new OptionSetValue((int)ExportQueryType.Invoice),
                ["donau_datev_attribute_categorie_opt"] = new OptionSetValue((int)DatevAttributeCategorie.Mandatory),
                ["donau_datev_attribute_opt"] = new OptionSetValue((int)DatevAttributeEnum.Booking_AccountNumber),
                ["donau_datev_attribute_name_str"] = "Buchungssatz - Konto",
                ["donau_default_value_str"] = "10001"
            };
            context.OrganizationServiceSystem.Create(invoiceAttribute2);

            // The regex ^.{0,9} with group 0 keeps at most the first nine characters. For example,
            // ABCDEFGHIJKL becomes ABCDEFGHI, and shorter numbers pass unchanged.
            Entity invoiceAttribute3 = new Entity("donau_datevattribute")
            {
                ["donau_datevqueryid"] = new EntityReference("donau_datevquery", queryId),
                ["donau_query_type_opt"] = new OptionSetValue((int)ExportQueryType.Invoice),
                ["donau_datev_attribute_categorie_opt"] = new OptionSetValue((int)DatevAttributeCategorie.Mandatory),
                ["donau_datev_attribute_opt"] = new OptionSetValue((int)DatevAttributeEnum.Booking_DocumentField1),
                ["donau_datev_attribute_name_str"] = "Buchungssatz - Belegfeld 1",
                ["donau_crm_attribute_name_str"] = "invoicenumber",
                ["donau_regex_bit"] = true,
                ["donau_regex_str"] = "^.{0,9}",
                ["donau_regex_group_int"] = 0
            };
            context.OrganizationServiceSystem.Create(invoiceAttribute3);

            // The Detail. and Currency. prefixes read columns from the aliased link entities of
            // the query.
            Entity invoiceAttribute4 = new Entity("donau_datevattribute")
            {
                ["donau_datevqueryid"] = new EntityReference("donau_datevquery", queryId),
                ["donau_query_type_opt"] = new OptionSetValue((int)ExportQueryType.Invoice),
                ["donau_datev_attribute_categorie_opt"] = new OptionSetValue((int)DatevAttributeCategorie.Mandatory),
                ["donau_datev_attribute_opt"] = new OptionSetValue((int)DatevAttributeEnum.Booking_Amount),
                ["donau_datev_attribute_name_str"] = "Buchungssatz - Umsatz",
                ["donau_crm_attribute_name_str"] = "Detail.extendedamount"
            };
            context.OrganizationServiceSystem.Create(invoiceAttribute4);

            Entity invoiceAttribute5 = new Entity("donau_datevattribute")
            {
                ["donau_datevqueryid"] = new EntityReference("donau_datevquery", queryId),
                ["donau_query_type_opt"] = new OptionSetValue((int)ExportQueryType.Invoice),
                ["donau_datev_attribute_categorie_opt"] = new OptionSetValue((int)DatevAttributeCategorie.Mandatory),
                ["donau_datev_attribute_opt"] = new OptionSetValue((int)DatevAttributeEnum.Booking_UmsatzWKZ),
                ["donau_datev_attribute_name_str"] = "Buchungssatz - WKZ Umsatz",
                ["donau_crm_attribute_name_str"] = "Currency.isocurrencycode"
            };
            context.OrganizationServiceSystem.Create(invoiceAttribute5);

            // A composed mapping with no CRM column of its own. Its pattern {0} {1}-{2} is a
            // composite format string whose three placeholders line up with the components' index
            // values 0, 1 and 2.
            Entity composedAttribute = new Entity("donau_datevattribute")
            {
                ["donau_datevqueryid"] = new EntityReference("donau_datevquery", queryId),
                ["donau_query_type_opt"] = new OptionSetValue((int)ExportQueryType.Invoice),
                ["donau_datev_attribute_categorie_opt"] = new OptionSetValue((int)DatevAttributeCategorie.Mandatory),
                ["donau_datev_attribute_opt"] = new OptionSetValue((int)DatevAttributeEnum.Booking_BuchungstextOpos),
                ["donau_datev_attribute_name_str"] = "Buchungssatz - Buchungstext",
                ["donau_string_format_bit"] = true,
                ["donau_pattern_str"] = "{0} {1}-{2}"
            };
            // The components point at this id through donau_parent_datevattributeid and carry no
            // query link or query type of their own.
            var parentAttributeId = context.OrganizationServiceSystem.Create(composedAttribute);

            var invoiceSubAttribute1 = new Entity("donau_datevattribute")
            {
                ["donau_parent_datevattributeid"] = new EntityReference("donau_datevattribute", parentAttributeId),
                ["donau_datev_attribute_name_str"] = "Buchungssatz - Buchungstext#Component-0",
                ["donau_index_int"] = 0,
               
                ["donau_crm_attribute_name_str"] = "name"
            };
            context.OrganizationServiceSystem.Create(invoiceSubAttribute1);

            // Component 1 applies the same nine-character cut to the invoice number as the third
            // mapping above.
            var invoiceSubAttribute2 = new Entity("donau_datevattribute")
            {
                ["donau_parent_datevattributeid"] = new EntityReference("donau_datevattribute", parentAttributeId),
                ["donau_datev_attribute_name_str"] = "Buchungssatz - Buchungstext#Component-1",
                ["donau_index_int"] = 1,
                
                ["donau_crm_attribute_name_str"] = "invoicenumber",
                ["donau_regex_bit"] = true,
                ["donau_regex_str"] = "^.{0,9}",
                ["donau_regex_group_int"] = 0
                
            };
            context.OrganizationServiceSystem.Create(invoiceSubAttribute2);

            // Component 2 has no CRM column; its text comes from its own composed child, and
            // .{0,2}$ keeps at most the last two characters.
            var invoiceSubAttribute3 = new Entity("donau_datevattribute")
            {
                ["donau_parent_datevattributeid"] = new EntityReference("donau_datevattribute", parentAttributeId),
                ["donau_datev_attribute_name_str"] = "Buchungssatz - Buchungstext#Component-2",
                ["donau_index_int"] = 2,
                
                ["donau_regex_bit"] = true,
                ["donau_regex_str"] = ".{0,2}$",
                ["donau_regex_group_int"] = 0
            };
            var component3 = context.OrganizationServiceSystem.Create(invoiceSubAttribute3);
            // Nested one level deeper under component 2. With composite formatting, 0{0} puts a
            // literal zero before the line item number, so 3 becomes 03 and 12 becomes 012.
            // Applying .{0,2}$ to those texts gives 03 and 12.
            Entity composedComponent = new Entity("donau_datevattribute")
            {
                ["donau_parent_datevattributeid"] = new EntityReference("donau_datevattribute", component3),
                ["donau_datev_attribute_name_str"] = "Buchungssatz - Buchungstext#Component-2#Component-0",
                ["donau_index_int"] = 0,
                
                ["donau_string_format_bit"] = true,
                ["donau_pattern_str"] = "0{0}"
            };
            var composedComponentId = context.OrganizationServiceSystem.Create(composedComponent);
            
            // The leaf of the nested chain reads the line item number through the Detail alias.
            Entity childComponent = new Entity("donau_datevattribute")
            {
                ["donau_parent_datevattributeid"] = new EntityReference("donau_datevattribute", composedComponentId),
                ["donau_datev_attribute_name_str"] = "Buchungssatz - Buchungstext#Component-2#Component-0#Component-0",
                ["donau_index_int"] = 0,
                
                ["donau_crm_attribute_name_str"] = "Detail.lineitemnumber"
            };
            context.OrganizationServiceSystem.Create(childComponent);
            #endregion
            #endregion
        }

        /// <summary>
        /// Looks up the solution record by unique name and returns its version, or null when no
        /// record with a version column is found. A version text that Version cannot parse makes
        /// the InterfaceVersion constructor throw.
        /// </summary>
        public static InterfaceVersion GetInstalledVersion(PluginContext context)
        {
            // the version is a part of the unpackaged solution. with that query we can retrieve the installed version
            // ReSharper disable once StringLiteralTypo
            var crmSolutions = context.OrganizationServiceSystem.RetrieveMultiple(new FetchExpression("<fetch mapping='logical' version='1.0' ><entity name='solution'><attribute name='version' /><filter ><condition value='crmdatevinterface' attribute='uniquename' operator='eq' /></filter></entity></fetch>"));
            // Version sets a missing build part to -1, which InterfaceVersion turns into 0, so 1.2
            // becomes 1.2.0.
            return crmSolutions.Entities.Where(item => item.Contains("version")).Select(item => new InterfaceVersion((string)item["version"])).FirstOrDefault();
        }

        /// <summary>
        /// Passes fixed names in order: the step first, then three plug-ins. Only the CorePlugin
        /// call passes false as its last argument.
        /// </summary>
        public static void UpdateCleanup(PluginContext context)
        {
            Tools.RemoveOldStep(context, "Torvarix.Crm.DatevInterface.CorePlugin: RetrieveMultiple of donau_datevinterface");
            Tools.RemoveOldPlugIn(context, "Torvarix.Crm.DatevInterface.CorePlugin", false);
            Tools.RemoveOldPlugIn(context, "Torvarix.Crm.DatevInterface.Plugin", true);
            Tools.RemoveOldPlugIn(context, "Torvarix.Crm.DatevInterface.Configurator.PlugIn", true);
        }
    }
}
