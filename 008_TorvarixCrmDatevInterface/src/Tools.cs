/*
 * Provides the shared helpers of a CRM export run: loading a configuration table, checking a
 * signed license key, reading the calling user's locale and time zone, and writing trace,
 * event-log, note and attachment records. A caller builds Tools from a plug-in service provider or
 * an organization service and must call Init before anything that reads Configuration, CrmUser or
 * LogLevel. Init loads the configuration first, takes Version from the running assembly, then runs
 * the license check, which needs both, and finally fills CrmUser from the user's settings. Trace
 * appends to an in-memory buffer; WriteLogEntry stores that buffer with the entry, moving it into
 * an attached note when it is too long.
 */
using Torvarix.Crm.DatevInterface.DatevOnline;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using ConditionOperator = Microsoft.Xrm.Sdk.Query.ConditionOperator;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using static Torvarix.Crm.DatevInterface.Types;

namespace Torvarix.Crm.DatevInterface
{
    public class Tools
    {
        public ServiceContext ServiceContext { get; }
        /// <summary>
        /// Null until Init runs; ParseParameters reads its FullName as the fallback user name.
        /// </summary>
        public CrmUser CrmUser { get; private set; }
        /// <summary>
        /// Configuration values keyed by their donau_name; null until Init, and GetLicenseKey needs
        /// it loaded.
        /// </summary>
        public Dictionary<string, object> Configuration { get; private set; }
        /// <summary>
        /// Set by Init from the license check; Demo whenever the key is absent, its signature fails
        /// or a present check is not met.
        /// </summary>
        public LicenseType License { get; private set; }
        
        /// <summary>
        /// Default only; Init replaces it with the version parsed from the assembly name before the
        /// license check compares major and minor.
        /// </summary>
        public Version Version { get; private set; } = new Version(5, 0, 0);
        
        /// <summary>
        /// Loglevel, der über die Configuration gesteuert wird. 
        /// </summary>
        public int LogLevel { get; private set; }

        /// <summary>
        /// Collects every Trace line of this instance; the shown code only appends to it, so a log
        /// entry carries the whole history up to that point.
        /// </summary>
        readonly StringBuilder _trace=new StringBuilder();

        public Tools(IServiceProvider serviceProvider)
        {
            ServiceContext = new ServiceContext(serviceProvider);
        }
        public Tools(IOrganizationService crmOrganizationService)
        {
            ServiceContext = new ServiceContext(crmOrganizationService);
        }

        /// <summary>
        /// Reads the configuration records of one application and converts each to the .NET type
        /// chosen by its datatype option, keyed by donau_name. Names must be unique and non-null,
        /// because Dictionary.Add throws on a duplicate or null key.
        /// </summary>
        Dictionary<string,object> LoadConfiguration()
        {
            const int ApplicationOptionsetValue = 946410001;
            var configContainer = new Dictionary<string, object>();
            
            var query = new QueryExpression("donau_configuration")
            {
                ColumnSet = new ColumnSet(nameof(donau_configuration.donau_datatype_opt),
                                          nameof(donau_configuration.donau_value_bit), 
                                          nameof(donau_configuration.donau_value_dat),
                                          nameof(donau_configuration.donau_value_dbl), 
                                          nameof(donau_configuration.donau_value_dec), 
                                          nameof(donau_configuration.donau_value_int), 
                                          nameof(donau_configuration.donau_value_str), 
                                          nameof(donau_configuration.donau_value_lookup_id_str),
                                          nameof(donau_configuration.donau_value_lookup_type_str), 
                                          nameof(donau_configuration.donau_name))
            };

            // Only records whose application option equals the constant above are loaded.
            query.Criteria.Conditions.Add(
                new ConditionExpression(
                    nameof(donau_configuration.donau_application_opt), 
                    ConditionOperator.Equal, 
                    ApplicationOptionsetValue));

            foreach (Entity record in ServiceContext.CrmOrganizationService.RetrieveMultiple(query).Entities )
            {
                string configurationName = record.GetAttributeValue<string>(nameof(donau_configuration.donau_name));

                object value = null;

                // Each record must carry a datatype; an unlisted option value aborts the whole
                // load. A missing typed value comes back as the type's default, e.g. 0 for an int
                // record without donau_value_int.
                switch (record.GetAttributeValue<OptionSetValue>(nameof(donau_configuration.donau_datatype_opt)).Value)
                {
                    case 946410000:
                        value = record.GetAttributeValue<string>(nameof(donau_configuration.donau_value_str));
                        break;
                    case 946410001:
                        value = record.GetAttributeValue<int>(nameof(donau_configuration.donau_value_int));
                        break;
                    case 946410002:
                        value = record.GetAttributeValue<double>(nameof(donau_configuration.donau_value_dbl));
                        break;
                    case 946410003:
                        value = record.GetAttributeValue<decimal>(nameof(donau_configuration.donau_value_dec));
                        break;
                    case 946410004:
                        value = record.GetAttributeValue<bool>(nameof(donau_configuration.donau_value_bit));
                        break;
                    case 946410005:
                        value = record.GetAttributeValue<DateTime>(nameof(donau_configuration.donau_value_dat));
                        break;
                    case 946410006:
                        string lookupType = record.GetAttributeValue<string>(nameof(donau_configuration.donau_value_lookup_type_str));
                        string lookupId = record.GetAttributeValue<string>(nameof(donau_configuration.donau_value_lookup_id_str));
                        // An id that is no GUID leaves value null, so the name is still added but
                        // maps to null.
                        if(Guid.TryParse(lookupId,out Guid lookupIdAsGuid))
                        {
                            value = new EntityReference(lookupType, lookupIdAsGuid);
                        }
                        break;
                    default:
                        throw new InvalidOperationException("Unknown DataType in Configuration.");
                }
                configContainer.Add(configurationName, value);
            }
            return configContainer;
        }

        public void Init()
        {
            Trace($"{nameof(Tools)}.{nameof(Init)}: Start");

            Configuration = LoadConfiguration();

            // A missing or non-int LogLevel yields 1; e.g. the text "3" stored in a string-typed
            // record still gives 1.
            LogLevel = Configuration.ContainsKey("LogLevel") && Configuration["LogLevel"] is int ? 
                (int)Configuration["LogLevel"] : 1;
            
            Regex regex = new Regex(@"Version=(\d+.\d+.\d+)", RegexOptions.IgnoreCase);
            var assemblyFullName = Assembly.GetExecutingAssembly().FullName;

            Version = new Version( regex.Match(assemblyFullName).Groups[1].Value);

            // Must stay after the two steps above: the license key comes from Configuration and
            // the version check uses Version.
            License = CheckLicense();

            #region CRM-User

            CrmUser = new CrmUser();
            Trace($"{nameof(Tools)}.{nameof(Init)}: CRM User identifizieren");
            // In a plug-in the initiating user's id is used; without a plug-in context the WhoAmI
            // message returns the id of the user the service is connected as.
            CrmUser.UserId = ServiceContext.PlugInContext != null ?
                ServiceContext.PlugInContext.InitiatingUserId :
                (Guid)ServiceContext.CrmOrganizationService.Execute(new OrganizationRequest("WhoAmI")).Results["UserId"];
           
            Trace($"{nameof(Tools)}.{nameof(Init)}-{nameof(CrmUser.UserId)}: "+ CrmUser.UserId.ToString());

            Trace($"{nameof(Tools)}.{nameof(Init)}: CultureInfos auslesen");
            // Stays invariant when the user has no matching settings row or no uilanguageid.
            CrmUser.CultureInfo = CultureInfo.InvariantCulture;

            QueryExpression query = new QueryExpression("usersettings");
            query.ColumnSet=new ColumnSet("amdesignator", "currencydecimalprecision", "currencysymbol", "dateformatstring", "dateseparator", "decimalsymbol", "numbergroupformat", "numberseparator", "pmdesignator", "pricingdecimalprecision", "timeformatstring", "timeseparator", "uilanguageid");
            query.Criteria.Conditions.Add(new ConditionExpression("systemuserid", ConditionOperator.Equal, CrmUser.UserId));

            // Both links are inner joins, so a settings row without a matching user or time zone
            // definition returns no record and the defaults above remain.
            query.LinkEntities.Add(new LinkEntity("usersettings", "systemuser", "systemuserid", "systemuserid", JoinOperator.Inner) { EntityAlias = "SystemUser", Columns = new ColumnSet("fullname") });
            query.LinkEntities.Add(new LinkEntity("usersettings", "timezonedefinition", "timezonecode", "timezonecode", JoinOperator.Inner) { EntityAlias = "ZeitZone", Columns = new ColumnSet("standardname") });

            foreach (Entity record in ServiceContext.CrmOrganizationService.RetrieveMultiple(query).Entities)
            {
                if (record.Contains("SystemUser.fullname")) CrmUser.FullName = record.GetAttributeValue<AliasedValue>("SystemUser.fullname").Value as String;
                // Creates a fresh culture from the language id, which the format overrides below
                // then customise; it has to come first, since a later replacement would discard
                // them.
                if (record.Contains("uilanguageid")) CrmUser.CultureInfo = new System.Globalization.CultureInfo(record.GetAttributeValue<Int32>("uilanguageid"));
                if (record.Contains("amdesignator")) CrmUser.CultureInfo.DateTimeFormat.AMDesignator = record.GetAttributeValue<String>("amdesignator");
                if (record.Contains("currencydecimalprecision")) CrmUser.CultureInfo.NumberFormat.CurrencyDecimalDigits = record.GetAttributeValue<Int32>("currencydecimalprecision");
                if (record.Contains("currencysymbol")) CrmUser.CultureInfo.NumberFormat.CurrencySymbol = record.GetAttributeValue<String>("currencysymbol");
                if (record.Contains("dateformatstring")) CrmUser.CultureInfo.DateTimeFormat.ShortDatePattern = record.GetAttributeValue<String>("dateformatstring");
                if (record.Contains("dateseparator")) CrmUser.CultureInfo.DateTimeFormat.DateSeparator = record.GetAttributeValue<String>("dateseparator");
                if (record.Contains("decimalsymbol"))
                {
                    string decimalSymbol = record.GetAttributeValue<String>("decimalsymbol");
                    CrmUser.CultureInfo.NumberFormat.CurrencyDecimalSeparator = decimalSymbol;
                    CrmUser.CultureInfo.NumberFormat.NumberDecimalSeparator = decimalSymbol;
                    CrmUser.CultureInfo.NumberFormat.PercentDecimalSeparator = decimalSymbol;
                }
                // Only one group size is taken; e.g. "3" gives {3}, so 1234567 is grouped as
                // 1,234,567 with the separator set below. Non-numeric text makes int.Parse throw.
                if (record.Contains("numbergroupformat")) CrmUser.CultureInfo.NumberFormat.NumberGroupSizes = CrmUser.CultureInfo.NumberFormat.CurrencyGroupSizes = CrmUser.CultureInfo.NumberFormat.PercentGroupSizes = new[] { int.Parse(record.GetAttributeValue<String>("numbergroupformat")) };
                if (record.Contains("numberseparator"))
                {
                    string numberSeparator = record.GetAttributeValue<String>("numberseparator");
                    CrmUser.CultureInfo.NumberFormat.CurrencyGroupSeparator = numberSeparator;
                    CrmUser.CultureInfo.NumberFormat.NumberGroupSeparator = numberSeparator;
                    CrmUser.CultureInfo.NumberFormat.PercentGroupSeparator = numberSeparator;
                }
                if (record.Contains("pmdesignator")) CrmUser.CultureInfo.DateTimeFormat.PMDesignator = record.GetAttributeValue<String>("pmdesignator");
                if (record.Contains("timeformatstring")) CrmUser.CultureInfo.DateTimeFormat.ShortTimePattern = record.GetAttributeValue<String>("timeformatstring");
                if (record.Contains("timeseparator")) CrmUser.CultureInfo.DateTimeFormat.TimeSeparator = record.GetAttributeValue<String>("timeseparator");
                if (record.Contains("ZeitZone.standardname"))
                {
                    string timeZoneStandardName = record.GetAttributeValue<AliasedValue>("ZeitZone.standardname").Value as String;
                    if (!String.IsNullOrWhiteSpace(timeZoneStandardName))
                    {
                        // The standard name is used as a system time zone id;
                        // FindSystemTimeZoneById throws TimeZoneNotFoundException when the host
                        // knows no zone with that id.
                        CrmUser.TimeZone = TimeZoneInfo.FindSystemTimeZoneById(timeZoneStandardName);
                    }
                }
            }

            #endregion CRM-User
        }

        /// <summary>
        /// Gathers the local facts a license may constrain (organization name and id, running major
        /// and minor version, current time) and passes them with the configured key to the overload
        /// below.
        /// </summary>
        LicenseType CheckLicense()
        {
            Trace($"{nameof(Tools)}.{nameof(CheckLicense)} - Start");

            string licenceKey = GetLicenseKey();
            // Only whether a key exists is traced, not its text.
            Trace($"{nameof(Tools)}.{nameof(CheckLicense)} - LicenseKey: " + Environment.NewLine + (String.IsNullOrEmpty(licenceKey) ? "nicht vorhanden" : "vorhanden"));
            
            string orgName = GetOrgName();
            Trace($"{nameof(Tools)}.{nameof(CheckLicense)} - OrgName: " + orgName);
            
            Guid organizationId = GetOrganizationId();
            Trace($"{nameof(Tools)}.{nameof(CheckLicense)} - organizationId: " + organizationId.ToString());

            // Each check names the license XML element to compare and the local value: text and
            // GUID must be equal, version parts and expiry date must be at least the local value.
            var licensechecks = new List<LicenseCheck>
            {
                new LicenseCheck()
                {
                    AttributeName="orgname",
                    LicenseCheckType=LicenseCheckType.Text,
                    Value=orgName,
                    IsOptional = true
                },
                new LicenseCheck()
                {
                    AttributeName="organizationid",
                    LicenseCheckType=LicenseCheckType.Guid,
                    Value= organizationId,
                    IsOptional = false
                },
                new LicenseCheck
                {
                    AttributeName="version",
                    LicenseCheckType=LicenseCheckType.Version,
                    Value=new int[]{Version.Major, Version.Minor},
                    IsOptional = false
                },
                new LicenseCheck()
                {
                    AttributeName = "expirationdate",
                    LicenseCheckType = LicenseCheckType.DateTime,
                    Value = DateTime.Now,
                    IsOptional = true
                }
            };

            Trace($"{nameof(Tools)}.{nameof(CheckLicense)}: Ende");
            return CheckLicense(licenceKey, licensechecks);
           
        }
        /// <summary>
        /// Takes the name of the first organization row; throws when no row is returned or its name
        /// is null.
        /// </summary>
        string GetOrgName()
        {
            Trace($"{nameof(Tools)}.{nameof(GetOrgName)}: Start");
            QueryExpression query = new QueryExpression("organization");
            query.ColumnSet = new ColumnSet("name");

            return ServiceContext.CrmOrganizationService.RetrieveMultiple(query).Entities.Select(record => record.GetAttributeValue<string>("name")).FirstOrDefault()
                ?? throw new InvalidOperationException("Organisationsname nicht gefunden.");
        }

        /// <summary>
        /// Reads the id as Guid? so an absent row or attribute shows up as no value and raises
        /// InvalidOperationException.
        /// </summary>
        Guid GetOrganizationId()
        {            
            Trace($"{nameof(Tools)}.{nameof(GetOrganizationId)}: Start");
            QueryExpression query = new QueryExpression("organization");
            query.ColumnSet = new ColumnSet("organizationid");

            var result =ServiceContext.CrmOrganizationService.RetrieveMultiple(query).Entities.Select(record => record.GetAttributeValue<Guid?>("organizationid")).FirstOrDefault();

            if (!result.HasValue) throw new InvalidOperationException("Organisationsname nicht gefunden.");

            return result.GetValueOrDefault();
        }

        /// <summary>
        /// Returns the configured LicenceKey as text, or null when the entry is missing or holds a
        /// non-string value; Configuration must already be loaded.
        /// </summary>
        string GetLicenseKey()
        {
            Trace($"{nameof(Tools)}.{nameof(GetLicenseKey)}: Start");

            if(Configuration.TryGetValue("LicenceKey", out var value))
            {
                return value as string;
            }
            else
            {
                Trace($"{nameof(Tools)}.{nameof(GetLicenseKey)}: keine Lizenz eingetragen.");
                Trace($"{nameof(Tools)}.{nameof(GetLicenseKey)}: Ende");
                return null;
            }
        }

        /// <summary>
        /// Failures yield Demo rather than an exception, except an unknown check type or a
        /// non-numeric version part. Without a key or with a failed signature nothing is compared;
        /// otherwise each check runs against the first license element of its name, and only after
        /// all have passed or been skipped is the license's own type element used.
        /// </summary>
        LicenseType CheckLicense(string licenseKey, IEnumerable<LicenseCheck> licenseChecks)
        {
            Trace($"{nameof(Tools)}.{nameof(CheckLicense)}: Start");
            if (string.IsNullOrEmpty(licenseKey))
            {
                Trace($"{nameof(Tools)}.{nameof(CheckLicense)}: Ende - kein Key vorhanden");
                return LicenseType.Demo;
            }

            using (Licensing licensing = new Licensing())
            {
                if (licensing.CheckLicenceSignatureOnly(licenseKey, out XmlDocument licenseXmlFile) == false)
                {
                    Trace($"{nameof(Tools)}.{nameof(CheckLicense)}: Ende - ungültig");
                    return LicenseType.Demo;
                }

                foreach (LicenseCheck licenseCheck in licenseChecks)
                {
                    // A check whose element is missing or empty in the license is skipped, so a
                    // license only constrains the attributes it contains.
                    if (licenseXmlFile.SelectSingleNode($"//{licenseCheck.AttributeName}") is XmlNode xD365Wert)
                    {
                        string attributeValueAsString = xD365Wert.InnerText;

                        if (String.IsNullOrEmpty(attributeValueAsString))
                        {
                            Trace($"{nameof(Tools)}.{nameof(CheckLicense)}: Check übersprungen - {licenseCheck.AttributeName}");
                            continue;
                        }

                        switch (licenseCheck.LicenseCheckType)
                        {
                            case LicenseCheckType.Text:
                                // Exact, case-sensitive string comparison.
                                if (attributeValueAsString == (string)licenseCheck.Value)
                                {
                                    Trace($"{nameof(Tools)}.{nameof(CheckLicense)}: Check(Text) bestanden - {licenseCheck.AttributeName}");
                                    continue;
                                }
                                break;

                            case LicenseCheckType.DateTime:
                                // The license date must be on or after the check's value, which
                                // CheckLicense sets to DateTime.Now; DateTime.TryParse follows the
                                // current culture, and unparsable text fails the check.
                                if (DateTime.TryParse(attributeValueAsString, out DateTime valueAsDateTime))
                                {
                                    if (valueAsDateTime >= (DateTime)licenseCheck.Value)
                                    {
                                        Trace($"{nameof(Tools)}.{nameof(CheckLicense)}: Check(DateTime) bestanden - {licenseCheck.AttributeName}");
                                        continue;
                                    }
                                }
                                break;

                            case LicenseCheckType.Version:
                                // Major and minor are compared one by one and each must be at
                                // least the running value; e.g. license 5.2 against running 5.1
                                // passes, 4.9 fails on the major part. Fewer than two parts fails
                                // the check.
                                var versionParts = attributeValueAsString.Split('.');
                                if (versionParts.Length >= 2)
                                {
                                    var requiredVersionParts = (int[])licenseCheck.Value;
                                    for (int i = 0; i < 2; i++)
                                    {
                                        // int.Parse throws on a non-numeric part instead of
                                        // failing the check.
                                        if(int.Parse(versionParts[i], CultureInfo.InvariantCulture) < requiredVersionParts[i])
                                        {
                                            Trace($"{nameof(Tools)}.{nameof(CheckLicense)}: Check({licenseCheck.LicenseCheckType}) NICHT bestanden - {licenseCheck.AttributeName}");
                                            return LicenseType.Demo;
                                        }
                                    }
                                    Trace($"{nameof(Tools)}.{nameof(CheckLicense)}: Check(Version) bestanden - {licenseCheck.AttributeName}");
                                    continue;
                                }
                                break;

                            case LicenseCheckType.Number:
                                // Parsed with invariant culture, so "." is the decimal separator;
                                // the license number must be at least the check's float value.
                                if (float.TryParse(attributeValueAsString, NumberStyles.Float, NumberFormatInfo.InvariantInfo, out float valueFloat))
                                {
                                    if (valueFloat >= (float)licenseCheck.Value)
                                    {
                                        Trace($"{nameof(Tools)}.{nameof(CheckLicense)}: Check(Number) bestanden - {licenseCheck.AttributeName}");
                                        continue;
                                    }
                                }
                                break;
                            case LicenseCheckType.Guid:
                                // GUIDs compare by value, so letter case and surrounding braces in
                                // the license text do not change the result.
                                if(Guid.TryParse(xD365Wert.InnerText, out Guid xlkValue))
                                {
                                    if(xlkValue == (Guid)licenseCheck.Value)
                                    {
                                        Trace($"{nameof(Tools)}.{nameof(CheckLicense)}: Check(Guid) bestanden - {licenseCheck.AttributeName}");
                                        continue;
                                    }
                                }

                                break;

                            default:
                                throw new InvalidOperationException("unknown LicenceCheck Type");
                        }
                        // Reached only through a break, i.e. when a present check was not met; one
                        // failing check turns the whole result into Demo.
                        Trace($"{nameof(Tools)}.{nameof(CheckLicense)}: Check({licenseCheck.LicenseCheckType}) NICHT bestanden - {licenseCheck.AttributeName}");
                        return LicenseType.Demo;
                    }
                    else
                    {
                        Trace($"{nameof(Tools)}.{nameof(CheckLicense)}: Check übersprungen - {licenseCheck.AttributeName}");
                    }
                }

                Trace($"{nameof(Tools)}.{nameof(CheckLicense)}: Ende");

                // The type text is matched case-insensitively against LicenseType names; a missing
                // element or an unknown name gives Demo.
                return licenseXmlFile.SelectSingleNode("//type") is XmlNode licenseTypeNode && 
                    Enum.TryParse(licenseTypeNode.InnerText, true, out LicenseType licenseType ) ? 
                        licenseType : 
                        LicenseType.Demo;
            }

        }


        /// <summary>
        /// erstellt einen Eventlogeintrag
        /// </summary>
        /// <param name="errorCode"></param>
        /// <param name="msg"></param>
        /// <param name="stackTrace"></param>
        /// <param name="type"></param>
        public void WriteLogEntry(int errorCode, String msg, String stackTrace, EventLogEntryType type)
        {
            // Traces longer than this are not put into the text field but into a note attached to
            // the entry.
            const int TraceTextFieldLength = 500000;
            const int EventLogNameLength = 200;
            const int ApplicationOptionsetValue = 946410001;

            // The entry type's option value becomes a rank starting at 1: 946410000 gives 1 and
            // 946410002 gives 3. An entry is stored only when its rank is at most LogLevel, so the
            // default LogLevel 1 keeps rank 1 alone.
            if ((int)type - 946410000 + 1 > LogLevel) return;

            Entity rcTraceLog = new Entity("donau_eventlog")
            {
                ["donau_source_opt"] = new OptionSetValue(ApplicationOptionsetValue),
                ["donau_errorcode_int"] = errorCode,
                ["donau_message_str"] = msg,
                ["donau_stacktrace_str"] = stackTrace,
                ["donau_trace_str"] = _trace.Length <= TraceTextFieldLength ? _trace.ToString() : "siehe Notizen"
            };
            // E.g. error 42 with message "Timeout" gives "42 - Timeout"; Information entries use
            // the message alone.
            var name = errorCode.ToString(CultureInfo.InvariantCulture) + " - " + msg;
            if (type == EventLogEntryType.Information)
            {
                name = msg;
            }

            // Names over 200 characters are cut to 197 plus "...", exactly 200 in total.
            rcTraceLog["donau_name"] = name.Length > EventLogNameLength ? name.Substring(0, 197) + "..." : name;
            rcTraceLog["donau_entrytype"] = new OptionSetValue((int)type);

            Guid traceLogId = ServiceContext.CrmOrganizationService.Create(rcTraceLog);

            // The note needs the id of the created entry, so it can only be made after Create.
            if (_trace.Length > TraceTextFieldLength) CreateTraceLogAttachment(new EntityReference("donau_eventlog", traceLogId));
        }

        /// <summary>
        /// Stores the whole trace buffer as a text file note on the given record.
        /// </summary>
        public void CreateTraceLogAttachment(EntityReference regardingReference)
        {
            using (System.IO.MemoryStream memstream = new System.IO.MemoryStream())
            {
                using (System.IO.StreamWriter writer = new System.IO.StreamWriter(memstream))
                {
                    writer.Write(_trace.ToString());
                }
                // ToArray runs after the writer's using block so the writer has flushed everything
                // into the stream; MemoryStream.ToArray still works after the writer has closed
                // it.
                CreateFileAttachment(memstream.ToArray(), "TraceFile.txt", regardingReference);
            }
        }

        public void Trace(String msg)
        {
            // Each line gets the local time in round-trip "o" format and " == " as prefix.
            _trace.AppendLine(DateTime.Now.ToString(@"o") + " == " + msg);
        }

        /// <summary>
        /// erstellt eine Notiz mit Dateianhang
        /// </summary>
        /// <param name="file"></param>
        /// <param name="fileName"></param>
        /// <param name="regarding"></param>
        /// <returns></returns>
        public Guid CreateFileAttachment(byte[] file, String fileName, EntityReference regarding)
        {
            // The file bytes are stored Base64 encoded in documentbody.
            Entity attachment = new Entity("annotation")
            {
                ["documentbody"] = Convert.ToBase64String(file),
                ["filename"] = fileName,
                ["isdocument"] = true
            };
            // Without a regarding record the note is created unattached.
            if (regarding != null)
            {
                attachment["objectid"] = regarding;
                attachment["objecttypecode"] = regarding.LogicalName;
            }

            // The subject is the current local time in invariant format followed by the file name.
            attachment["subject"] = DateTime.Now.ToString(CultureInfo.InvariantCulture) + " - " + fileName;

            return ServiceContext.CrmOrganizationService.Create(attachment);
        }

        /// <summary>
        /// erstellt einen Attachment für eine EMail
        /// </summary>
        /// <param name="file"></param>
        /// <param name="fileName"></param>
        /// <param name="emailId"></param>
        /// <returns></returns>
        public Guid CreateEmailAttachment(byte[] file, String fileName, Guid emailId)
        {
            // Same Base64 storage as CreateFileAttachment, but as an attachment tied to the email
            // with emailId instead of a note.
            Entity attachment = new Entity("activitymimeattachment")
            {
                ["body"] = Convert.ToBase64String(file),
                ["filename"] = fileName,
                ["objectid"] = new EntityReference("email", emailId),
                ["objecttypecode"] = "email",
                ["subject"] = DateTime.Now.ToString(CultureInfo.InvariantCulture) + " - " + fileName
            };
            return ServiceContext.CrmOrganizationService.Create(attachment);
        }


        /// <summary>
        /// Places each attribute's text at the index given by its key, so position n holds the
        /// value for key n; e.g. keys 0 and 2 give an array of 3 with null at 1. An empty
        /// dictionary makes Max throw InvalidOperationException, and a negative key fails with
        /// IndexOutOfRangeException.
        /// </summary>
        public static object[] GenerateStringFormatParamsArray(Dictionary<int, DatevAttribute> components, Entity record)
        {
            var objectArray = new object[components.Keys.Max() + 1];

            foreach (KeyValuePair<int, DatevAttribute> kvp in components )
            {
                objectArray[kvp.Key] = kvp.Value.GetTextValue( record);
            }
            return objectArray;
        }

        /// <summary>
        /// Reads the parameters of an export request (the value of the donau_automation condition),
        /// an element such as &lt;execute&gt; with the children startdate, enddate, password,
        /// nickname, accountingnumber, datevid, protocol and username; without username the calling
        /// user's name is taken.
        /// </summary>
        public Parameters ParseParameters(string parameterString, IPluginExecutionContext context)
        {
            // Text that is not well-formed XML throws XmlException.
            var request = XElement.Parse(parameterString);

            // startdate, enddate and datevid are required: a missing element casts to null and the
            // Parse calls throw. Dates are read with invariant culture, protocol accepts XML
            // booleans such as true or 1 and defaults to false, and the username fallback needs
            // Init to have filled CrmUser.
            return new Parameters
            {
                StartDate = DateTime.Parse((string)request.Element("startdate"), CultureInfo.InvariantCulture),
                EndDate = DateTime.Parse((string)request.Element("enddate"), CultureInfo.InvariantCulture),
                Password = (string)request.Element("password"),
                NickName = (string)request.Element("nickname"),
                AccountingNumber = (string)request.Element("accountingnumber"),
                DatevId = Guid.Parse((string)request.Element("datevid")),
                Protocol = (bool?)request.Element("protocol") ?? false,
                UserName = (string)request.Element("username") ?? CrmUser.FullName
            };
        }

        /// <summary>
        /// Returns the text through the CRM pipeline: it is written into donau_automation of the
        /// first returned row, adding an empty row of the primary entity when there is none.
        /// </summary>
        public void ReturnText(string text, IPluginExecutionContext context)
        {
            EntityCollection records = (EntityCollection)context.OutputParameters["BusinessEntityCollection"];

            if (records.Entities.Count == 0)
            {
                // An empty result gets one placeholder entity of the primary entity so the text
                // has a row to travel in.
                records.Entities.Add(new Entity(context.PrimaryEntityName));
            }

            // Attributes.Add throws if the first entity already carries donau_automation.
            records.Entities.First().Attributes.Add("donau_automation", text);
            context.OutputParameters["BusinessEntityCollection"] = records;
        }

        /// <summary>
        /// Computes an arithmetic formula text such as "10*2.5" or "(100-3)/2" with the expression
        /// engine of System.Data; numbers are written with "." as decimal separator.
        /// </summary>
        public static decimal EvaluateFormula(string formula)
        {
            // DataTable.Compute returns a boxed number whose type depends on the expression, which
            // is converted to decimal; e.g. "10*2.5" gives 25. Invalid syntax throws from Compute.
            return Convert.ToDecimal(new System.Data.DataTable().Compute(formula, null), CultureInfo.InvariantCulture);
        }

    }
}
