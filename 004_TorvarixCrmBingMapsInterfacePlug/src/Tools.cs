/*
 * Provides the shared runtime services of a CRM plug-in. A Tools instance is built from either a
 * plug-in service provider or an organization service. It loads a parent/child configuration tree
 * and takes the log level, tracing and query time limit from it, then identifies the calling user
 * and builds a CultureInfo and time zone from that user's settings. The FetchXML reads in setup,
 * configuration and licence code go through CrmFetch, which checks the elapsed-time limit and
 * splits queries with more than ten link entities into two queries whose rows are joined on entity
 * keys. CreateException stores error codes in Exception.Data; ParseError and WriteLogEntry turn
 * exceptions into localized messages and event log records, and attach oversized trace text as a
 * note. The License property runs the licence check on first read and caches the outcome until
 * CrmVersion is set again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using Torvarix.Crm.BingMapsInterface.PlugIn.Types;
using Torvarix.Crm.FetchXml;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;
using Entity = Torvarix.Crm.FetchXml.Entity;
using LinkEntity = Torvarix.Crm.FetchXml.LinkEntity;

namespace Torvarix.Crm.BingMapsInterface.PlugIn
{
    public class Tools
    {
        #region Fields

        private const string InterfaceSolutionName = "crmbingmapsinterface";
        private const int ApplicationOptionsetValue = 946410004;
        /// <summary>
        /// Upper bound, in characters, for trace text stored directly in the event log record;
        /// longer trace text is saved as a note attachment instead, see WriteLogEntry.
        /// </summary>
        private const int TraceTextFieldLength = 500000;
        /// <summary>
        /// Maximum length of the event log record name; longer names are cut to 197 characters plus
        /// "..." so the result is exactly this long.
        /// </summary>
        private const int EventLogNameLength = 200;

        /// <summary>
        /// Set at construction and compared against _timeOut by CheckTimeOut, so the limit covers
        /// the whole lifetime of this instance, including its own setup queries.
        /// </summary>
        private DateTime _startTime;
        /// <summary>
        /// Guards the lazy licence check in License; cleared by the CrmVersion setter so that a new
        /// CRM version forces a fresh check.
        /// </summary>
        private bool _isLicenseChecked;
        public static readonly string[] SpecialQueries = { "NEWDATE", "NEWGUID" };
        private readonly ServiceContext _serviceContext;
        private readonly MetadataCache _metadataCache;

        readonly Dictionary<Guid, string> _currencyCache = new Dictionary<Guid, string>();
        
        #endregion

        #region properties

        /// <summary>
        /// Starts with a fixed LCID so messages can be produced during construction; Init replaces
        /// it with resources for the user's LCID once the user settings are read.
        /// </summary>
        private StringResources _resources = new StringResources(1031);

        /// <summary>
        /// TimeOut-Wert für die Plug-In-Ausführung beim Abfragen von Daten aus dem CRM
        /// </summary>
        private TimeSpan _timeOut = new TimeSpan(0, 5, 0);
        /// <summary>
        /// Threshold used by WriteLogEntry; overwritten by the LogLevel configuration entry when
        /// that entry holds an int.
        /// </summary>
        private int _logLevel = 3;

        /// <summary>
        /// true - Tags entfernen
        /// </summary>
        private bool _removeTags = true;

        /// <summary>
        /// Only a placeholder until CheckLicense runs on the first License read.
        /// </summary>
        private LicenseType _license = LicenseType.Demo;

        private Version _crmVersion;

        public bool RemoveTags => _removeTags;


        /// <summary>
        /// die zum Ausführungszeitpunkt gültige CRM-Lizenz
        /// </summary>
        public LicenseType License
        {
            get
            {
                // The first read runs the full licence check, which queries CRM and may write
                // warning log records; later reads return the cached result until CrmVersion is
                // assigned again.
                if (!_isLicenseChecked)
                {
                    _license = CheckLicense();
                    _isLicenseChecked = true;
                }
                return _license;
            }
        }

        /// <summary>
        /// IServiceProvider-Proxy
        /// </summary>
        public ServiceContext ServiceContext => _serviceContext;


        /// <summary>
        /// der aktuell angemeldete CRM-Benutzer
        /// </summary>
        public CrmUser CrmUser { get; private set; }

        /// <summary>
        /// eine KeyValue-Auflistung der PlugIn-Konfiguration
        /// </summary>
        public Dictionary<string, ConfigurationEntry> Configuration { get; private set; }

        /// <summary>
        /// ein Metadaten-Cache
        /// </summary>
        public MetadataCache MetadataCache => _metadataCache;


        /// <summary>
        /// die Version dieser Entity-Extensions
        /// </summary>
        public Version Version { get; private set; }


        /// <summary>
        /// die Version des CRM-Systems, mit dem diese Entity-Extensions ausgeführt werden
        /// </summary>
        public Version CrmVersion
        {
            get { return _crmVersion; }
            set
            {
                // Assigning a version, even the same one, clears the licence flag, so the next
                // License read repeats CheckLicense against the new major version.
                _crmVersion = value;
                _isLicenseChecked = false;
            }
        }


        public StringResources Resources => _resources;

        #endregion

        /// <summary>
        /// Order matters: _startTime is set first so CheckTimeOut has a reference point for the
        /// configuration query itself, and the configuration is loaded before Init because it sets
        /// the log level, tracing and query time limit used by the queries in Init. Unlike the
        /// other constructor, failures here propagate unchanged.
        /// </summary>
        public Tools(IServiceProvider serviceProvider)
        {
            Version = new Version(5, 0, 0);
            _startTime = DateTime.Now;

            _serviceContext = new ServiceContext(serviceProvider);
            InitConfiguration();

            _metadataCache = new MetadataCache(_serviceContext.CrmOrganizationServiceSystem);

            Init();
        }

        /// <summary>
        /// Errors are turned into plug-in exceptions when the user service exists. Otherwise they
        /// are thrown as they are.
        /// </summary>
        public Tools(IOrganizationService crmOrganizationService)
        {
            Version = new Version(5, 0, 0);

            // ParseError writes an event log record through the user service and uses whatever log
            // level and string resources setup reached; if setup failed early these are still the
            // field defaults.
            try
            {
                _startTime = DateTime.Now;

                _serviceContext = new ServiceContext(crmOrganizationService);
                InitConfiguration();

                _metadataCache = new MetadataCache(_serviceContext.CrmOrganizationServiceSystem);

                Init();
            }
            catch (Exception ex)
            {
                // throw CRM specific exceptions
                if (_serviceContext != null && _serviceContext.CrmOrganizationServiceUser != null)
                {
                    throw ParseError(ex);
                }
                throw;
            }
        }

        #region methods

        /// <summary>
        /// Each setting is taken only when its top-level entry exists and holds the expected boxed
        /// type; an entry of another type, for example a string "5" for LogLevel, leaves the
        /// default untouched. Nested entries are not consulted here.
        /// </summary>
        private void InitConfiguration()
        {
            Configuration = LoadConfiguration();

            if (Configuration.ContainsKey("LogLevel") && Configuration["LogLevel"].Value is int)
            {
                _logLevel = (int)Configuration["LogLevel"].Value;
            }

            var intTracingLevel = 0;
            if (Configuration.ContainsKey("TracingLevel") && Configuration["TracingLevel"].Value is int)
            {
                intTracingLevel = (int)Configuration["TracingLevel"].Value;
            }

            var tracingCategory = TracingCategories.None;
            if (Configuration.ContainsKey("TracingCategories") && Configuration["TracingCategories"].Value is int)
            {
                // The stored int is cast straight to the flags enum, so any combination of bits is
                // accepted as it is.
                tracingCategory = (TracingCategories)(int)Configuration["TracingCategories"].Value;
            }

            if (Configuration.ContainsKey("RemoveTags") && Configuration["RemoveTags"].Value is bool)
            {
                _removeTags = (bool)Configuration["RemoveTags"].Value;
            }

            if (Configuration.ContainsKey("TimeOut") && Configuration["TimeOut"].Value is int)
            {
                // TimeOut is read as seconds: a value of 120 gives a two-minute limit measured
                // from _startTime.
                _timeOut = new TimeSpan(0, 0, (int)Configuration["TimeOut"].Value);
            }

            // Tracing is configured only after the configuration query, so the traces written
            // during LoadConfiguration happen before TraceLog.Init is called.
            TraceLog.Init(intTracingLevel, tracingCategory);
        }

        /// <summary>
        /// Must run after InitConfiguration, because it queries CRM through CrmFetch, which applies
        /// the configured time limit. It reads the installed solution version, identifies the user,
        /// builds the user's CultureInfo and time zone, and then switches the string resources to
        /// that culture.
        /// </summary>
        private void Init()
        {
            TraceLog.Trace("Tools.Init: Start", 1, TracingCategories.Timing);

            // GetInterfaceVersion yields null when no solution row with a version is found.
            Version = GetInterfaceVersion();
            TraceLog.Trace("Tools.Init-version", Version, 3, TracingCategories.Values);
            // Written to the field rather than through the property, so the licence flag is not
            // touched here.
            _crmVersion = new Version(5, 0);

            // Metadata cache messages are routed into the trace log at level 4 through
            // MetadataCacheTracing.
            _metadataCache.Tracing += MetadataCacheTracing;

            CrmUser = new CrmUser();

            TraceLog.Trace("Tools.Init: CRM User identifizieren", 1, TracingCategories.Controllflow);
            // Inside a plug-in, the initiating user comes from the execution context; without one,
            // a WhoAmI request is sent through the user service, so the id is that of the account
            // the service runs as.
            if (_serviceContext.PlugInContext != null)
            {
                CrmUser.UserId = _serviceContext.PlugInContext.InitiatingUserId;
            }
            else
            {
                var response = (WhoAmIResponse)_serviceContext.CrmOrganizationServiceUser.Execute(new WhoAmIRequest());
                CrmUser.UserId = response.UserId;
            }

            TraceLog.Trace("Tools.Init: CultureInfos auslesen", 3, TracingCategories.Controllflow);
            // Fallback if the user settings row is missing or has no language id.
            CrmUser.CultureInfo = CultureInfo.InvariantCulture;
            const string fetchStr = @"<fetch mapping='logical' version='1.0' ><entity name='usersettings'><filter ><condition value='@CrmUser.UserId' attribute='systemuserid' operator='eq' /></filter><link-entity alias='Benutzer' to='systemuserid' name='systemuser'><attribute name='fullname' /></link-entity><attribute name='amdesignator' /><attribute name='currencydecimalprecision' /><attribute name='currencysymbol' /><attribute name='dateformatstring' /><attribute name='dateseparator' /><attribute name='decimalsymbol' /><attribute name='numbergroupformat' /><attribute name='numberseparator' /><attribute name='pmdesignator' /><attribute name='pricingdecimalprecision' /><attribute name='timeformatstring' /><attribute name='timeseparator' /><attribute name='uilanguageid' /><attribute name='currencyformatcode' /><attribute name='negativecurrencyformatcode' /><attribute name='negativeformatcode' /><link-entity alias='ZeitZone' from='timezonecode' to='timezonecode' name='timezonedefinition'><attribute name='standardname' /></link-entity></entity></fetch>";
            // The user id is pasted into the FetchXML as text, the query runs under the user
            // account, and only the first page is read. Linked columns come back under their
            // alias, for example "Benutzer.fullname" and "ZeitZone.standardname".
            var result = CrmFetch(fetchStr.Replace("@CrmUser.UserId", CrmUser.UserId.ToString()));

            foreach (var row in result)
            {
                if (row.Contains("Benutzer.fullname"))
                {
                    CrmUser.FullName = (string)row["Benutzer.fullname"].Value;
                }
                if (row.Contains("uilanguageid"))
                {
                    // This must come before the format overrides below: it replaces the
                    // CultureInfo object, so any earlier assignments would be lost, and a
                    // CultureInfo created from an LCID can be modified by the assignments that
                    // follow.
                    CrmUser.CultureInfo = new CultureInfo((int)row["uilanguageid"].Value);
                }
                if (row.Contains("amdesignator"))
                {
                    CrmUser.CultureInfo.DateTimeFormat.AMDesignator = (string)row["amdesignator"].Value;
                }
                if (row.Contains("currencydecimalprecision"))
                {
                    CrmUser.CultureInfo.NumberFormat.CurrencyDecimalDigits = (int)row["currencydecimalprecision"].Value;
                }
                if (row.Contains("currencysymbol"))
                {
                    CrmUser.CultureInfo.NumberFormat.CurrencySymbol = (string)row["currencysymbol"].Value;
                }
                if (row.Contains("dateformatstring"))
                {
                    CrmUser.CultureInfo.DateTimeFormat.ShortDatePattern = (string)row["dateformatstring"].Value;
                }
                if (row.Contains("dateseparator"))
                {
                    CrmUser.CultureInfo.DateTimeFormat.DateSeparator = (string)row["dateseparator"].Value;
                }
                if (row.Contains("decimalsymbol"))
                {
                    // One decimal separator is applied to currency, number and percent formats
                    // alike.
                    var decimalSeparator = (string)row["decimalsymbol"].Value;
                    CrmUser.CultureInfo.NumberFormat.CurrencyDecimalSeparator = decimalSeparator;
                    CrmUser.CultureInfo.NumberFormat.NumberDecimalSeparator = decimalSeparator;
                    CrmUser.CultureInfo.NumberFormat.PercentDecimalSeparator = decimalSeparator;
                }
                if (row.Contains("numbergroupformat"))
                {
                    // The group format is a comma list of group sizes: "3,2" gives [3, 2]. Parts
                    // that are not integers are dropped, and if none parse, the culture's own
                    // group sizes stay. The same array is shared by the number, currency and
                    // percent formats.
                    var sizes = ((string)row["numbergroupformat"].Value).Split(',');
                    var groupSize = new List<int>();
                    foreach (var strSize in sizes)
                    {
                        int size;
                        if (int.TryParse(strSize, out size))
                        {
                            groupSize.Add(size);
                        }
                    }
                    if (groupSize.Count > 0)
                    {
                        var sizesList = groupSize.ToArray();
                        CrmUser.CultureInfo.NumberFormat.NumberGroupSizes = sizesList;
                        CrmUser.CultureInfo.NumberFormat.CurrencyGroupSizes = sizesList;
                        CrmUser.CultureInfo.NumberFormat.PercentGroupSizes = sizesList;
                    }
                }
                if (row.Contains("numberseparator"))
                {
                    var groupSeparator = (string)row["numberseparator"].Value;
                    CrmUser.CultureInfo.NumberFormat.CurrencyGroupSeparator = groupSeparator;
                    CrmUser.CultureInfo.NumberFormat.NumberGroupSeparator = groupSeparator;
                    CrmUser.CultureInfo.NumberFormat.PercentGroupSeparator = groupSeparator;
                }
                if (row.Contains("currencyformatcode"))
                {
                    // The CRM format codes are assigned unchanged as .NET pattern numbers, so they
                    // must lie in the ranges NumberFormatInfo accepts, or the setter throws.
                    CrmUser.CultureInfo.NumberFormat.CurrencyPositivePattern = (int)row["currencyformatcode"].Value;
                }
                if (row.Contains("negativecurrencyformatcode"))
                {
                    CrmUser.CultureInfo.NumberFormat.CurrencyNegativePattern = (int)row["negativecurrencyformatcode"].Value;
                }
                if (row.Contains("negativeformatcode"))
                {
                    CrmUser.CultureInfo.NumberFormat.NumberNegativePattern = (int)row["negativeformatcode"].Value;
                }
                if (row.Contains("pmdesignator"))
                {
                    CrmUser.CultureInfo.DateTimeFormat.PMDesignator = (string)row["pmdesignator"].Value;
                }
                if (row.Contains("timeformatstring"))
                {
                    CrmUser.CultureInfo.DateTimeFormat.ShortTimePattern = (string)row["timeformatstring"].Value;
                }
                if (row.Contains("timeseparator"))
                {
                    CrmUser.CultureInfo.DateTimeFormat.TimeSeparator = (string)row["timeseparator"].Value;
                }

                // The time zone is reset to the server's local zone for every row and replaced
                // only when a system zone's standard name matches the CRM name, ignoring case; if
                // several match, the last one in GetSystemTimeZones order wins.
                CrmUser.TimeZone = TimeZoneInfo.Local;
                if (row.Contains("ZeitZone.standardname"))
                {
                    var timeZoneName = ((string)row["ZeitZone.standardname"].Value).ToUpperInvariant();
                    foreach (var timeZone in TimeZoneInfo.GetSystemTimeZones().Where(timeZone => timeZone.StandardName.ToUpperInvariant() == timeZoneName))
                    {
                        CrmUser.TimeZone = timeZone;
                    }
                }
            }

            // From here on, error texts and detail names are produced in the user's language.
            _resources = new StringResources(CrmUser.CultureInfo.LCID);

            TraceLog.Trace("Tools.Init-CrmUser", CrmUser, 1, TracingCategories.Results);
            TraceLog.Trace("Tools.Init: Ende", 1, TracingCategories.Timing);
        }


        #region Helpers

        private Version GetInterfaceVersion()
        {
            // Runs under the system account rather than the user account. Rows without a version
            // are skipped and an empty result yields null; the Version constructor expects
            // major.minor with optional build and revision parts and throws on other text.
            return ServiceContext.CrmOrganizationServiceSystem.RetrieveMultiple(new FetchExpression(@"<fetch mapping='logical' version='1.0' ><entity name='solution'><attribute name='version' /><filter ><condition value='crmbingmapsinterface' attribute='uniquename' operator='eq' /></filter></entity></fetch>"))
                                                            .Entities.Where(item => item.Contains("version"))
                                                            .Select(item => new Version((string)item["version"]))
                                                            .FirstOrDefault();
        }

        private static void MetadataCacheTracing(object sender, TracingEventArgs e)
        {
            TraceLog.Trace(e.Message, 4, e.Categorie);
        }

        /// <summary>
        /// Builds the configuration tree from all configuration rows of this application. Entries
        /// without a parent become top-level dictionary entries keyed by name, and the others are
        /// appended to their parent entry. Because a child row may arrive before its parent, the
        /// rows are scanned repeatedly until every row is placed or a full pass places none.
        /// </summary>
        private Dictionary<string, ConfigurationEntry> LoadConfiguration()
        {
            TraceLog.Trace("Tools.LoadConfiguration: Start", 3, TracingCategories.Timing);

            var configuration = new Dictionary<string, ConfigurationEntry>();
            // Lookup of every placed entry by record id, used both to skip rows that are already
            // placed and to find parents.
            var configurationById = new Dictionary<Guid, ConfigurationEntry>();

            var reRun = true;
            const string fetchStr = @"<fetch mapping='logical' version='1.0' ><entity name='donau_configuration'><filter ><condition value='@ApplicationOptionsetValue' attribute='donau_application_opt' operator='eq' /></filter><attribute name='donau_datatype_opt' /><attribute name='donau_value_bit' /><attribute name='donau_value_dat' /><attribute name='donau_value_dbl' /><attribute name='donau_value_dec' /><attribute name='donau_value_int' /><attribute name='donau_value_str' /><attribute name='donau_value_lookup_id_str' /><attribute name='donau_value_lookup_type_str' /><attribute name='donau_name' /><attribute name="+"'donau_parentid'"+" /></entity></fetch>";
            var fetch = new Fetch(fetchStr.Replace("@ApplicationOptionsetValue", ApplicationOptionsetValue.ToString()));
            // Read once under the system account; later passes reuse this result instead of
            // querying again.
            var result = CrmFetch(true, fetch);
            while (reRun)
            {
                reRun = false;
                var isProgress = false;
                // Example: rows [C with parent P, P]. Pass one skips C and asks for a rerun, then
                // places P at top level; pass two skips P, appends C to P, and ends with no rerun
                // requested.
                foreach (var row in result)
                {
                    // bereits übernommene Konfigurationseinträge überspringen
                    if (configurationById.ContainsKey((Guid)row["donau_configurationid"].Value))
                    {
                        continue;
                    }

                    // Variablen initialisieren
                    ConfigurationEntry parentEntry = null;

                    // Konfigurationseintrag identifizieren, dem der aktuellen Konfiguration angehängt werden soll
                    if (row.Contains("donau_parentid"))
                    {
                        // The parent column is read as an EntityReference, and its id is matched
                        // against the entries already placed.
                        var parentId = ((EntityReference)row["donau_parentid"].Value).Id;
                        if (configurationById.ContainsKey(parentId))
                        {
                            parentEntry = configurationById[parentId];
                        }
                        else
                        {
                            // The parent is not placed yet, so the row is tried again on the next
                            // pass. If the parent never appears among the rows, or parents form a
                            // cycle, the row is left out once a pass makes no progress.
                            reRun = true;
                            continue;
                        }
                    }

                    // Konfigurationseintrag erstellen
                    var value = new ConfigurationEntry
                    {
                        Id = (Guid)row["donau_configurationid"].Value,
                        Name = (string)row["donau_name"].Value,
                    };

                    // Konfigurationseintag anfügen
                    if (parentEntry != null)
                    {
                        // anfügen
                        parentEntry.Append(value);
                    }
                    else
                    {
                        // hinzufügen
                        configuration.Add(value.Name, value);
                    }

                    // Konfigurationseintrag zur ById-Suchliste hinzufügen
                    configurationById.Add(value.Id, value);
                    // Marks that this pass placed a row, which allows another pass. A second
                    // top-level entry with a name already in use makes the dictionary Add above
                    // throw.
                    isProgress = true;

                    // Konfigurationswert festlegen
                    switch (((OptionSetValue)row["donau_datatype_opt"].Value).Value)
                    {
                        // The value is assigned after the entry is already in both dictionaries;
                        // the same object is shared, so the assignment still takes effect. If the
                        // column for the declared type is empty, Value is left as it was.
                        case 946410000: // String
                            if (row.Contains("donau_value_str")) value.Value = row["donau_value_str"].Value;
                            break;
                        case 946410001: // int
                            if (row.Contains("donau_value_int")) value.Value = row["donau_value_int"].Value;
                            break;
                        case 946410002: // float
                            if (row.Contains("donau_value_dbl")) value.Value = row["donau_value_dbl"].Value;
                            break;
                        case 946410003: // decimal
                            if (row.Contains("donau_value_dec")) value.Value = row["donau_value_dec"].Value;
                            break;
                        case 946410004: // bool
                            if (row.Contains("donau_value_bit")) value.Value = row["donau_value_bit"].Value;
                            break;
                        case 946410005: // DateTime
                            if (row.Contains("donau_value_dat")) value.Value = row["donau_value_dat"].Value;
                            break;
                        case 946410006: // EntityReference
                            // Both the target entity name and the id text are needed; the id must
                            // be valid GUID text, or the Guid constructor throws and loading
                            // stops.
                            if (row.Contains("donau_value_lookup_type_str") && row.Contains("donau_value_lookup_id_str")) value.Value = new EntityReference((string)row["donau_value_lookup_type_str"].Value, new Guid((string)row["donau_value_lookup_id_str"].Value));
                            break;
                        default:
                            // An unknown data type still leaves the entry in the tree without a
                            // value and writes a warning with code 2001.
                            WriteLogEntry(2001, EventLogEntryType.Warning);
                            break;
                    }
                }

                // Einträge ohne auffindbaren übergeordneten Eintrag
                if (!isProgress)
                {
                    // A pass that placed nothing means the remaining rows can never be placed, so
                    // the loop stops instead of repeating forever.
                    break;
                }
            }

            TraceLog.Trace("Tools.LoadConfiguration: Ende", 3, TracingCategories.Timing);

            return configuration;
        }

        /// <summary>
        /// Called at the start of each CrmFetch, including each half of a split query. Throws
        /// TimeoutException once the time since construction exceeds the limit, which is five
        /// minutes unless configured. Long work between queries is not interrupted; only the next
        /// query fails.
        /// </summary>
        public void CheckTimeOut()
        {
            if (DateTime.Now - _startTime > _timeOut)
            {
                throw new TimeoutException();
            }
        }

        /// <summary>
        /// Creates a note record that holds the file as base64 text, under the user account. With a
        /// regarding reference, the note is linked to that record and its type code is set from the
        /// reference's logical name. Returns the new note's id.
        /// </summary>
        public Guid CreateFileAttachment(byte[] file, string fileName, string subject, string body, EntityReference regarding)
        {
            var e = new Microsoft.Xrm.Sdk.Entity("annotation");
            e["documentbody"] = Convert.ToBase64String(file);
            e["filename"] = fileName;
            e["isdocument"] = true;
            if (regarding != null)
            {
                e["objectid"] = regarding;
                e["objecttypecode"] = regarding.LogicalName;
            }
            e["subject"] = subject;
            e["notetext"] = body;

            return _serviceContext.CrmOrganizationServiceUser.Create(e);
        }

        public Guid CreateFileAttachment(byte[] file, string fileName, string subject, EntityReference regarding)
        {
            return CreateFileAttachment(file, fileName, subject, string.Empty, regarding);
        }

        public Guid CreateFileAttachment(byte[] file, string fileName, EntityReference regarding)
        {
            // Without a subject, the current time in the server's current culture, followed by " -
            // " and the file name, is used.
            return CreateFileAttachment(file, fileName, DateTime.Now + " - " + fileName, regarding);
        }

        public Guid CreateFileAttachment(byte[] file, string fileName)
        {
            // Without a regarding record, the note is created unlinked.
            return CreateFileAttachment(file, fileName, null);
        }

        #endregion

        #region Logging
        /// <summary>
        /// The LogObject overloads turn SDK query objects into readable text for tracing. Each
        /// returns "[null]" for a null object, and the sequence overloads also for an empty
        /// sequence. This one prints the logical name, id and display name on separate lines.
        /// </summary>
        public static string LogObject(EntityReference value)
        {
            if (value == null)
            {
                return "[null]";
            }

            var result = new StringBuilder();

            result.AppendLine("EntityName: " + value.LogicalName);
            result.AppendLine("EntityId: " + value.Id);
            result.AppendLine("Name: " + value.Name);

            return result.ToString();
        }

        /// <summary>
        /// For string sequences the compiler prefers this overload over the generic one, so a
        /// List&lt;string&gt; is joined on one line. Example: ["a", "b"] gives "a; b".
        /// </summary>
        public static string LogObject(IEnumerable<string> value)
        {
            var array = value as string[] ?? value.ToArray();
            if (value == null || !array.Any())
            {
                return "[null]";
            }

            var result = new StringBuilder();

            foreach (var item in array)
            {
                result.Append(item + "; ");
            }

            // TrimEnd removes every trailing ';' and space, so a last item ending in those
            // characters also loses them.
            return result.ToString().TrimEnd(';', ' ');
        }

        /// <summary>
        /// Items are printed one per line through ToString, and null items give an empty line.
        /// </summary>
        public static string LogObject<T>(IEnumerable<T> value)
        {
            // ReSharper disable ConstantConditionalAccessQualifier
            // ReSharper disable CompareNonConstrainedGenericWithNull
            var array = value as T[] ?? value.ToArray();
            if (value == null || !array.Any())
            {
                return "[null]";
            }

            var result = new StringBuilder();

            foreach (var item in array)
            {
                result.Append(item?.ToString() + Environment.NewLine);
            }

            return result.ToString();
            // ReSharper restore CompareNonConstrainedGenericWithNull
            // ReSharper restore ConstantConditionalAccessQualifier
        }

        /// <summary>
        /// Values are printed in their default string form and joined by "; ".
        /// </summary>
        public static string LogObject(ConditionExpression value)
        {
            if (value == null)
            {
                return "[null]";
            }

            var result = new StringBuilder();

            result.AppendLine("Attribute: " + value.AttributeName);
            result.AppendLine("Operator: " + value.Operator);

            result.Append("Values: ");
            foreach (var item in value.Values)
            {
                result.Append(item + "; ");
            }

            return result.ToString().TrimEnd(';', ' ');
        }

        public static string LogObject(IEnumerable<ConditionExpression> value)
        {
            var array = value as ConditionExpression[] ?? value.ToArray();
            if (value == null || !array.Any())
            {
                return "[null]";
            }

            var result = new StringBuilder();

            foreach (var item in array)
            {
                result.Append(LogObject(item));
                result.AppendLine();
            }

            return result.ToString();
        }

        /// <summary>
        /// Only the top-level conditions of Criteria are printed; nested filter groups are not part
        /// of the output.
        /// </summary>
        public static string LogObject(QueryExpression value)
        {
            if (value == null)
            {
                return "[null]";
            }

            var result = new StringBuilder();

            result.AppendLine("EntityName: " + value.EntityName);
            result.AppendLine("ColumnSet: " + LogObject(value.ColumnSet));
            result.AppendLine("Conditions: " + Environment.NewLine + LogObject(value.Criteria.Conditions));
            result.AppendLine("LinkEntities: " + Environment.NewLine + LogObject(value.LinkEntities));
            result.AppendLine("Orders: " + Environment.NewLine + LogObject(value.Orders));
            result.AppendLine("Distinct: " + value.Distinct);

            return result.ToString();
        }

        /// <summary>
        /// Prints "All" when all columns are selected; otherwise the column names are joined by ";
        /// ".
        /// </summary>
        public static string LogObject(ColumnSet value)
        {
            if (value == null)
            {
                return "[null]";
            }

            if (value.AllColumns)
            {
                return "All";
            }

            var result = new StringBuilder();

            foreach (var item in value.Columns)
            {
                result.Append(item + "; ");
            }

            return result.ToString().TrimEnd(';', ' ');
        }

        /// <summary>
        /// Recurses through nested link entities by way of the sequence overload, so the whole join
        /// tree below this link is printed.
        /// </summary>
        public static string LogObject(Microsoft.Xrm.Sdk.Query.LinkEntity value)
        {
            if (value == null)
            {
                return "[null]";
            }

            var result = new StringBuilder();

            result.AppendLine("LinkFromEntityName: " + value.LinkFromEntityName);
            result.AppendLine("LinkFromAttributeName: " + value.LinkFromAttributeName);
            result.AppendLine("LinkToEntityName: " + value.LinkToEntityName);
            result.AppendLine("LinkToAttributeName: " + value.LinkToAttributeName);
            result.AppendLine("EntityAlias: " + value.EntityAlias);
            result.AppendLine("JoinOperator: " + value.JoinOperator);
            result.AppendLine("Columns: " + LogObject(value.Columns));
            result.AppendLine("Conditions: " + LogObject(value.LinkCriteria.Conditions));
            result.AppendLine("LinkEntities: " + LogObject(value.LinkEntities));

            return result.ToString();
        }

        public static string LogObject(IEnumerable<Microsoft.Xrm.Sdk.Query.LinkEntity> value)
        {

            var array = value as Microsoft.Xrm.Sdk.Query.LinkEntity[] ?? value.ToArray();
            if (value == null || !array.Any())
            {
                return "[null]";
            }

            var result = new StringBuilder();

            foreach (var item in array)
            {
                result.AppendLine(LogObject(item));
            }

            return result.ToString();
        }

        public static string LogObject(OrderExpression value)
        {
            if (value == null)
            {
                return "[null]";
            }

            var result = new StringBuilder();

            result.AppendLine("AttributeName: " + value.AttributeName);
            result.AppendLine("OrderType: " + value.OrderType);

            return result.ToString();
        }

        public static string LogObject(IEnumerable<OrderExpression> value)
        {
            var array = value as OrderExpression[] ?? value.ToArray();
            if (value == null || !array.Any())
            {
                return "[null]";
            }

            var result = new StringBuilder();

            foreach (var item in array)
            {
                result.AppendLine(LogObject(item));
            }

            return result.ToString();
        }

        public static string LogObject(FilterExpression value)
        {
            if (value == null)
            {
                return "[null]";
            }

            var result = new StringBuilder();

            result.AppendLine("FilterOperator: " + value.FilterOperator);
            result.AppendLine("Conditions: " + Environment.NewLine + LogObject(value.Conditions));
            result.AppendLine("Filters: " + Environment.NewLine + LogObject(value.Filters));

            return result.ToString();
        }

        public static string LogObject(IEnumerable<FilterExpression> value)
        {
            var array = value as FilterExpression[] ?? value.ToArray();
            if (value == null || !array.Any())
            {
                return "[null]";
            }

            var result = new StringBuilder();

            foreach (var item in array)
            {
                result.Append(LogObject(item));
                result.AppendLine();
            }

            return result.ToString();
        }

        /// <summary>
        /// Condition here is the FetchXml object model type; null items inside the sequence print
        /// as "[null]".
        /// </summary>
        public static string LogObject(IEnumerable<Condition> value)
        {
            // ReSharper disable RedundantCast
            var array = value as Condition[] ?? value.ToArray();
            // ReSharper restore RedundantCast
            if (value == null || !array.Any())
            {
                return "[null]";
            }

            var result = new StringBuilder();

            foreach (var item in array)
            {
                result.Append(item != null ? item.ToString() : "[null]");
                result.AppendLine();
            }

            return result.ToString();
        }

        public static Exception CreateException(int errorCode, string errorMessage)
        {
            return CreateException(errorCode, errorMessage, new Dictionary<string, object>(), null);
        }

        public static Exception CreateException(int errorCode, string errorMessage, Exception innerException)
        {
            return CreateException(errorCode, errorMessage, new Dictionary<string, object>(), innerException);
        }

        public static Exception CreateException(int errorCode, string errorMessage, Dictionary<string, object> details)
        {
            return CreateException(errorCode, errorMessage, details, null);
        }

        /// <summary>
        /// Builds an InvalidOperationException whose Data holds the error code under "ErrorCode"
        /// plus each detail pair; GetErrorCode and ParseExceptionUserMessage read these entries
        /// back. A detail with the key "ErrorCode" makes Data.Add throw, since that key is already
        /// present. A null details dictionary is treated as empty.
        /// </summary>
        public static Exception CreateException(int errorCode, string errorMessage, Dictionary<string, object> details, Exception innerException)
        {
            if (details == null)
            {
                details = new Dictionary<string, object>();
            }

            var exception = new InvalidOperationException(errorMessage, innerException);

            exception.Data.Add("ErrorCode", errorCode);

            foreach (var detail in details)
            {
                exception.Data.Add(detail.Key, detail.Value);
            }

            return exception;
        }

        private static int GetErrorCode(Exception ex)
        {
            // An exception without an ErrorCode entry gets the generic code 9000; a stored value
            // that is not a boxed int makes the cast throw.
            return ex.Data.Contains("ErrorCode") ? (int)ex.Data["ErrorCode"] : 9000;
        }

        /// <summary>
        /// Erstellt aus einer Exception eine CRM-typische Exception
        /// </summary>
        /// <param name="ex">die bestehende Exception</param>
        public Exception ParseError(Exception ex)
        {
            // Writes the technical message and stack trace of the whole inner-exception chain to
            // the event log as an error. It then returns an InvalidPluginExecutionException with
            // the localized user text and keeps the original as the inner exception; the caller
            // throws it. Null input returns null without logging.
            if (ex == null)
            {
                return null;
            }

            var errorCode = GetErrorCode(ex);

            WriteLogEntry(errorCode, ParseExceptionMessage(ex), ParseExceptionStackTrace(ex));

            return new InvalidPluginExecutionException(ParseExceptionUserMessage(ex, errorCode), ex);
        }

        /// <summary>
        /// erstellt den Meldungstext der Exception einschließlich Details und Inner Exceptions
        /// </summary>
        /// <param name="ex">die Exception</param>
        private static string ParseExceptionMessage(Exception ex)
        {
            // Type name and message come first, then all Data entries, then the same for each
            // inner exception through recursion.
            var result = ex.GetType() + Environment.NewLine + ex.Message;

            if (ex.Data.Count > 0)
            {
                result += Environment.NewLine + Environment.NewLine + "Details: " + Environment.NewLine;

                // Entries are appended as "key: value" with no separator between them.
                result = ex.Data.Cast<DictionaryEntry>().Aggregate(result, (current, entry) => current + (entry.Key + ": " + entry.Value));
            }

            if (ex.InnerException != null)
            {
                result += Environment.NewLine + Environment.NewLine + "Inner Exception: " + Environment.NewLine;
                result += ParseExceptionMessage(ex.InnerException);
            }

            return result;
        }

        /// <summary>
        /// erstellt den StackTrace der Exception einschließlich Inner Exceptions
        /// </summary>
        /// <param name="ex">die Exception</param>
        private static string ParseExceptionStackTrace(Exception ex)
        {
            var result = ex.GetType() + Environment.NewLine + ex.StackTrace;

            if (ex.InnerException != null)
            {
                result += Environment.NewLine + Environment.NewLine + "Inner Exception: " + Environment.NewLine;
                result += ParseExceptionStackTrace(ex.InnerException);
            }

            return result;
        }

        private string ParseExceptionUserMessage(Exception ex, int errorcode)
        {
            // Starts with the localized text for the code; for the generic code 9000, the
            // exception type is appended so that the type is visible to the user.
            var result = _resources.GetErrorTextByCode(errorcode);

            if (errorcode == 9000)
            {
                result += " - " + ex.GetType();
            }

            if (ex.Data.Count > 0)
            {
                result += Environment.NewLine + Environment.NewLine;

                // Each Data key, including the ErrorCode entry itself, is translated through the
                // resources and printed with its value on its own line; the keys must be strings
                // for the cast.
                result = ex.Data.Cast<DictionaryEntry>().Aggregate(result, (current, entry) => current + (_resources.GetErrorDetailName((string)entry.Key) + ": " + entry.Value + Environment.NewLine));
            }

            if (ex.InnerException != null)
            {
                result += Environment.NewLine + Environment.NewLine + "Inner Exception:" + Environment.NewLine;
                // Inner exceptions are rendered with their own error code, so a wrapped exception
                // without a code shows its type.
                result += ParseExceptionUserMessage(ex.InnerException, GetErrorCode(ex.InnerException));
            }

            return result;
        }

        public void WriteLogEntry(int errorCode, string msg, string stackTrace, EventLogEntryType type)
        {
            // Subtracts 946410000 from the entry type's numeric value and skips the entry when the
            // log level is at most that difference. With level 3, types giving 3 or more are
            // dropped and types giving 0 to 2 are written.
            if (_logLevel <= (int)type - 946410000)
            {
                return;
            }

            var logEntry = new Microsoft.Xrm.Sdk.Entity("donau_eventlog");
            logEntry["donau_source_opt"] = new OptionSetValue(ApplicationOptionsetValue);
            logEntry["donau_errorcode_int"] = errorCode;
            logEntry["donau_message_str"] = msg;
            logEntry["donau_stacktrace_str"] = stackTrace;
            var trace = TraceLog.GetTraceLog();
            // Trace text over the field limit is replaced by a fixed hint and saved as a note
            // attachment once the record exists.
            logEntry["donau_trace_str"] = (trace.Length <= TraceTextFieldLength) ? trace : "siehe Notizen";
            var eventlogName = errorCode + " - " + msg;
            if (type == EventLogEntryType.Information)
            {
                eventlogName = msg;
            }
            // Information entries use the message alone as the name; others prefix the error code.
            // Example: code 2101 and a 250-character message give a 257-character name, which is
            // cut to 197 characters plus "...".
            logEntry["donau_name"] = (eventlogName.Length <= EventLogNameLength) ? eventlogName : eventlogName.Substring(0, EventLogNameLength - 3) + "...";
            logEntry["donau_entrytype"] = new OptionSetValue((int)type);

            // The record id is needed as the regarding reference of the trace attachment, so the
            // attachment can only be created after this call.
            var logEntryId = _serviceContext.CrmOrganizationServiceUser.Create(logEntry);

            if (trace.Length <= TraceTextFieldLength)
            {
                return;
            }

            using (var memStream = new MemoryStream())
            {
                // The writer is disposed before ToArray so its buffer is flushed into the stream;
                // ToArray still works on the closed MemoryStream. The default StreamWriter
                // encoding is UTF-8 without a byte order mark.
                using (var sw = new StreamWriter(memStream))
                {
                    sw.Write(trace);
                }

                var file = memStream.ToArray();

                CreateFileAttachment(file, "TraceFile.txt", new EntityReference("donau_eventlog", logEntryId));
            }
        }

        public void WriteLogEntry(int errorCode, string msg, string stackTrace)
        {
            WriteLogEntry(errorCode, msg, stackTrace, EventLogEntryType.Error);
        }

        public void WriteLogEntry(int errorCode, EventLogEntryType type)
        {
            WriteLogEntry(errorCode, _resources.GetErrorTextByCode(errorCode), string.Empty, type);
        }

        public void WriteLogEntry(int errorCode)
        {
            WriteLogEntry(errorCode, EventLogEntryType.Error);
        }

        public void WriteTraceLog()
        {
            // Saves the collected trace as an Information entry with code 0 whenever tracing is
            // on; the log-level filter in WriteLogEntry still applies.
            if (TraceLog.TracingLevel > 0)
            {
                WriteLogEntry(0, "TraceLog", string.Empty, EventLogEntryType.Information);
            }
        }

        #endregion

        #region Lizenzmanagement

        /// <summary>
        /// Computes the licence type. An interface whose major version is below the CRM major
        /// version is Demo at once. Otherwise the key from the configuration is checked against the
        /// organization name and id, the interface version, the current date and the users who hold
        /// the interface role. A Demo outcome writes warning 2106, and each step may write its own
        /// warnings, subject to the log level.
        /// </summary>
        private LicenseType CheckLicense()
        {
            TraceLog.Trace("Tools.CheckLicense: Start", 3, TracingCategories.Timing | TracingCategories.Licence);

            // Wenn die Major-Version der Lizenz niedriger als die des CRMs ist, dann ist die Lizenz ungültig.
            if (Version.Major < CrmVersion.Major)
            {
                WriteLogEntry(2108, EventLogEntryType.Warning);
                TraceLog.Trace("Tools.CheckLicense: Ende", 3, TracingCategories.Timing | TracingCategories.Licence);
                return LicenseType.Demo;
            }

            var licenseKey = GetLicenseKey();
            TraceLog.Trace("Tools.CheckLicense - LicenseKey vorhanden: " + !string.IsNullOrEmpty(licenseKey), 3, TracingCategories.Values | TracingCategories.Licence);
            var organizationName = GetOrgName();
            TraceLog.Trace("Tools.CheckLicense - OrgName: " + organizationName, 3, TracingCategories.Values | TracingCategories.Licence);
            var organizationId = GetOrganizationId();
            TraceLog.Trace("Tools.CheckLicense - OrganizationId: " + organizationId, 3, TracingCategories.Values | TracingCategories.Licence);
            // These are the enabled users with the named security role; the list feeds the
            // user-count check.
            var users = GetUsers();

            var checks = new List<LicenseCheck>
            {
                // Name der Organisation
                new LicenseCheck
                {
                    // orgname and expirationdate are optional: a licence without those elements
                    // skips them, while a missing organizationid, version or user element makes it
                    // Demo.
                    AttributeName = "orgname",
                    LicenseCheckType = LicenseCheckType.Text,
                    Value = organizationName,
                    IsOptional = true
                },
                // GUID der Organisation
                new LicenseCheck
                {
                    AttributeName = "organizationid",
                    LicenseCheckType = LicenseCheckType.Guid,
                    Value = organizationId,
                    IsOptional = false
                },
                // Version dieser Entity-Extensions
                new LicenseCheck
                {
                    AttributeName = "version",
                    LicenseCheckType = LicenseCheckType.Version,
                    Value = new [] { Version.Major, Version.Minor},
                    IsOptional = false
                },
                // Lizenz Ablaufdatum
                new LicenseCheck
                {
                    AttributeName = "expirationdate",
                    LicenseCheckType = LicenseCheckType.DateTime,
                    Value = DateTime.Now,
                    IsOptional = true
                },
                // ID der angemeldeten Benutzer
                new LicenseCheck
                {
                    AttributeName = "user",
                    LicenseCheckType = LicenseCheckType.IdCollection,
                    Value = users,
                    IsOptional = false
                }
            };
            // A missing key returns None, which differs from Demo and does not write 2106; any
            // failed check or bad signature returns Demo.
            var licenseType = CheckLicense(licenseKey, checks);
            TraceLog.Trace("Tools.CheckLicense: Ende", 3, TracingCategories.Timing | TracingCategories.Licence);
            if (licenseType == LicenseType.Demo)
            {
                WriteLogEntry(2106, EventLogEntryType.Warning);
            }
            return licenseType;
        }

        private string GetOrgName()
        {
            TraceLog.Trace("Tools.GetOrgName: Start", 3, TracingCategories.Timing);

            // Runs under the system account and reads only the first organization row. A missing
            // name yields an empty string, which then fails the orgname check if the licence
            // carries that element.
            var orgResult = CrmFetch(true, "<fetch mapping='logical'><entity name='organization'><attribute name='name'/></entity></fetch>");

            if (orgResult.Count > 0 && orgResult[0].Contains("name"))
            {
                var orgName = (string)orgResult[0]["name"].Value;

                TraceLog.Trace("Tools.GetOrgName-OrgName: " + orgName, 3, TracingCategories.Results);
                TraceLog.Trace("Tools.GetOrgName: Ende", 3, TracingCategories.Timing);
                return orgName;
            }

            TraceLog.Trace("Tools.GetOrgName: Ende - Organisationsname nicht gefunden.", 3, TracingCategories.Timing);
            WriteLogEntry(2101, EventLogEntryType.Warning);
            TraceLog.Trace("Tools.GetOrgName: Ende", 3, TracingCategories.Timing);
            return string.Empty;
        }

        private Guid GetOrganizationId()
        {
            TraceLog.Trace("Tools.GetOrganizationId: Start", 3, TracingCategories.Timing);

            // Same lookup for the organization id; Guid.Empty is returned after warning 2107 when
            // the id is absent.
            var orgResult = CrmFetch(true, "<fetch mapping='logical'><entity name='organization'><attribute name='organizationid'/></entity></fetch>");

            if (orgResult.Count > 0 && orgResult[0].Contains("organizationid"))
            {
                var orgId = (Guid)orgResult[0]["organizationid"].Value;

                TraceLog.Trace("Tools.GetOrganizationId-OrganizationId: " + orgId, 3, TracingCategories.Results);
                TraceLog.Trace("Tools.GetOrganizationId: Ende", 3, TracingCategories.Timing);
                return orgId;
            }

            TraceLog.Trace("Tools.GetOrganizationId: Ende - OrganizationId nicht gefunden.", 3, TracingCategories.Timing);
            WriteLogEntry(2107, EventLogEntryType.Warning);
            TraceLog.Trace("Tools.GetOrganizationId: Ende", 3, TracingCategories.Timing);
            return Guid.Empty;
        }

        private Guid[] GetUsers()
        {
            TraceLog.Trace("Tools.GetUsers: Start", 3, TracingCategories.Timing);

            // Selects enabled users linked through systemuserroles to a role with the given name.
            var query = @"<fetch mapping='logical' version='1.0' >
	                                                                    <entity name='systemuser'>
                                                                            <attribute name='systemuserid' />
		                                                                    <attribute name='fullname' />
		                                                                    <filter >
			                                                                    <condition value='0' attribute='isdisabled' operator='eq' />
		                                                                    </filter>
		                                                                    <link-entity from='systemuserid' to='systemuserid' name='systemuserroles'>
			                                                                    <link-entity from='roleid' to='roleid' name='role'>
				                                                                    <filter >
					                                                                    <condition value='CRM Bing Maps Interface User' attribute='name' operator='eq' />
				                                                                    </filter>
			                                                                    </link-entity>
		                                                                    </link-entity>
	                                                                    </entity>
                                                                    </fetch>";
            // Only the first page of results is read, since CrmFetch does not page.
            var result = CrmFetch(true, query);

            if (result.Count > 0)
            {
                // The array has one slot per row, and a row without systemuserid leaves its slot
                // at the default Guid, so the traced IdAnzahl always equals the row count.
                var users = new Guid[result.Count];

                TraceLog.Trace("Tools.GetUsers-Benutzeranzahl: " + result.Count, 3, TracingCategories.Results);

                for (var i = 0; i < result.Count; i++)
                {
                    if (result[i].Contains("systemuserid"))
                    {
                        users[i] = (Guid)result[i]["systemuserid"].Value;
                    }
                }
                TraceLog.Trace("Tools.GetUsers-IdAnzahl: " + users.Count(), 3, TracingCategories.Results);
                TraceLog.Trace("Tools.GetUsers: Ende", 3, TracingCategories.Timing);
                return users;
            }
            TraceLog.Trace("Tools.GetUsers: Ende - Keine Benutzer gefunden.", 3, TracingCategories.Timing);
            WriteLogEntry(2109, EventLogEntryType.Warning);
            TraceLog.Trace("Tools.GetUsers: Ende", 3, TracingCategories.Timing);
            // With no users, the result is an empty array, which can pass the user check only
            // through the "unlimited" value.
            return new Guid[0];
        }

        private string GetLicenseKey()
        {
            TraceLog.Trace("Tools.GetLicenseKey: Start", 3, TracingCategories.Timing);

            // The key is read from the top-level configuration entry named "LicenceKey"; its value
            // must be a string or null, otherwise the cast throws.
            if (Configuration.ContainsKey("LicenceKey"))
            {
                var result = (string)Configuration["LicenceKey"].Value;
                TraceLog.Trace("Tools.GetLicenseKey: Ende", 3, TracingCategories.Timing);
                return result;
            }

            TraceLog.Trace("Tools.GetLicenseKey: keine Lizenz eingetragen.", 3, TracingCategories.Results);
            WriteLogEntry(2102, EventLogEntryType.Warning);
            TraceLog.Trace("Tools.GetLicenseKey: Ende", 3, TracingCategories.Timing);
            return null;
        }

        /// <summary>
        /// Validates the key in stages: no key gives None, a failed signature check gives Demo,
        /// then each check is applied in order and the first failure gives Demo. If all pass, the
        /// licence's type element decides the result.
        /// </summary>
        private LicenseType CheckLicense(string licenseKey, IEnumerable<LicenseCheck> licenseChecks)
        {
            TraceLog.Trace("Tools.CheckLicense: Start", 3, TracingCategories.Timing | TracingCategories.Licence);

            if (string.IsNullOrEmpty(licenseKey))
            {
                TraceLog.Trace("Tools.CheckLicense: Ende - kein Key vorhanden", 3, TracingCategories.Timing | TracingCategories.Licence);
                WriteLogEntry(2103, EventLogEntryType.Warning);
                return LicenseType.None;
            }

            // The Licensing instance is disposed when the method returns on any path.
            using (var licensing = new Licensing())
            {
                XmlDocument licenceContent;
                // licenceContent is used only after the signature check succeeds; it holds the
                // licence XML that the checks read.
                if (!licensing.CheckLicenceSignatureOnly(licenseKey, out licenceContent))
                {
                    TraceLog.Trace("Tools.CheckLicense: Ende - ungültig", 3, TracingCategories.Timing | TracingCategories.Licence);
                    WriteLogEntry(2104, EventLogEntryType.Warning);
                    return LicenseType.Demo;
                }

                foreach (var licenseCheck in licenseChecks)
                {
                    // "//" finds the first element of that name anywhere in the licence document,
                    // at any depth.
                    var xmlElement = licenceContent.SelectSingleNode("//" + licenseCheck.AttributeName);
                    if (xmlElement == null || string.IsNullOrEmpty(xmlElement.InnerText))
                    {
                        if (licenseCheck.IsOptional)
                        {
                            TraceLog.Trace("Tools.CheckLicense: Check übersprungen - " + licenseCheck.AttributeName, 3, TracingCategories.Controllflow | TracingCategories.Licence);
                            continue;
                        }
                        TraceLog.Trace("Tools.CheckLicense: Lizenz unvollständig - Attribut: " + licenseCheck.AttributeName, 3, TracingCategories.Results | TracingCategories.Licence);
                        TraceLog.Trace("Tools.CheckLicense: Ende", 3, TracingCategories.Timing | TracingCategories.Licence);
                        return LicenseType.Demo;
                    }

                    // Inside the switch, continue moves on to the next check, while break leaves
                    // the switch for the failure trace below, which returns Demo.
                    switch (licenseCheck.LicenseCheckType)
                    {
                        case LicenseCheckType.Text:
                            if (xmlElement.InnerText == (string)licenseCheck.Value)
                            {
                                TraceLog.Trace("Tools.CheckLicense: Check(Text) bestanden - " + licenseCheck.AttributeName, 3, TracingCategories.Controllflow | TracingCategories.Licence);
                                continue;
                            }
                            break;
                        case LicenseCheckType.DateTime:
                            DateTime date ;
                            // The licence date is parsed with the server's current culture and
                            // must be at or after the current time.
                            if (DateTime.TryParse(xmlElement.InnerText, out date) && date >= (DateTime)licenseCheck.Value)
                            {
                                TraceLog.Trace("Tools.CheckLicense: Check(DateTime) bestanden - " + licenseCheck.AttributeName, 3, TracingCategories.Controllflow | TracingCategories.Licence);
                                continue;
                            }
                            break;
                        case LicenseCheckType.Version:
                            // The licence version needs at least two dot-separated parts, which
                            // are compared one by one against the interface's major and minor.
                            // Example: licence "5.2" against interface 5.1 passes (5 ≥ 5, 2 ≥ 1);
                            // licence "6.0" against 5.1 fails on the minor part because 0 < 1. A
                            // non-numeric part makes int.Parse throw.
                            var content = xmlElement.InnerText.Split('.');
                            if (content.Count() >= 2)
                            {
                                var version = (int[])licenseCheck.Value;

                                for (var i = 0; i < 2; i++)
                                {
                                    if (int.Parse(content[i], CultureInfo.InvariantCulture) >= version[i])
                                    {
                                        continue;
                                    }
                                    TraceLog.Trace("Tools.CheckLicense: Check(Version) NICHT bestanden - " + licenseCheck.AttributeName, 3, TracingCategories.Results | TracingCategories.Licence);
                                    TraceLog.Trace("Tools.CheckLicense: Ende", 3, TracingCategories.Timing | TracingCategories.Licence);
                                    return LicenseType.Demo;
                                }
                                TraceLog.Trace("Tools.CheckLicense: Check(Version) bestanden - " + licenseCheck.AttributeName, 3, TracingCategories.Controllflow | TracingCategories.Licence);
                                continue;
                            }
                            break;
                        case LicenseCheckType.Number:
                            float number;
                            // Parsed with the invariant culture; the check's Value must be a boxed
                            // float for the cast. CheckLicense() builds no Number check.
                            if (float.TryParse(xmlElement.InnerText, NumberStyles.Float, NumberFormatInfo.InvariantInfo, out number) && number >= (float)licenseCheck.Value)
                            {
                                TraceLog.Trace("Tools.CheckLicense: Check(Number) bestanden - " + licenseCheck.AttributeName, 3, TracingCategories.Controllflow | TracingCategories.Licence);
                                continue;
                            }
                            break;
                        case LicenseCheckType.Guid:
                            Guid guid;
                            if (Guid.TryParse(xmlElement.InnerText, out guid) && guid == (Guid)licenseCheck.Value)
                            {
                                TraceLog.Trace("Tools.CheckLicense: Check(Guid) bestanden - " + licenseCheck.AttributeName, 3, TracingCategories.Controllflow | TracingCategories.Licence);
                                continue;
                            }
                            break;
                        case LicenseCheckType.IdCollection:
                            int parsedValue;
                            // && binds tighter than ||, so the check passes when the text is
                            // "unlimited", or when the current user is in the role list and the
                            // text is an integer at least as large as the number of role users.
                            // Example: text "10" with 8 role users including the current user
                            // passes; with 11 users it fails.
                            if (xmlElement.InnerText == "unlimited" || ((Guid[])licenseCheck.Value).Contains(CrmUser.UserId) && int.TryParse(xmlElement.InnerText, out parsedValue) && parsedValue >= ((Guid[])licenseCheck.Value).Count())
                            {
                                TraceLog.Trace("Tools.CheckLicense: Check(IdCollection) bestanden - " + licenseCheck.AttributeName, 3, TracingCategories.Controllflow | TracingCategories.Licence);
                                continue;
                            }
                            break;
                        default:
                            // A LicenseCheckType without a case here makes the licence check throw
                            // instead of returning a type.
                            throw new InvalidOperationException("unknown LicenceCheck Type");
                    }
                    TraceLog.Trace("Tools.CheckLicense: Check(" + licenseCheck.LicenseCheckType + ") NICHT bestanden - " + licenseCheck.AttributeName, 3, TracingCategories.Results | TracingCategories.Licence);
                    TraceLog.Trace("Tools.CheckLicense: Ende", 3, TracingCategories.Timing | TracingCategories.Licence);
                    return LicenseType.Demo;
                }

                TraceLog.Trace("Tools.CheckLicense: Ende", 3, TracingCategories.Timing | TracingCategories.Licence);

                var type = licenceContent.SelectSingleNode("//type");
                // The type element is matched by enum name, ignoring case. A missing element gives
                // Demo, and a name that is not a LicenseType member makes Enum.Parse throw.
                return type != null ? (LicenseType)Enum.Parse(typeof(LicenseType), type.InnerText, true) : LicenseType.Demo;
            }
        }
        #endregion

        #region Fetch
        public FetchResultCollection CrmFetch(bool useSystemAccount, string fetchStr)
        {
            // The string overloads wrap the text in a Fetch; without the flag, the query runs
            // under the calling user's account.
            return CrmFetch(useSystemAccount, new Fetch(fetchStr));
        }

        public FetchResultCollection CrmFetch(string fetchStr)
        {
            return CrmFetch(false, new Fetch(fetchStr));
        }

        public FetchResultCollection CrmFetch(bool useSystemAccount, Fetch query)
        {
            // Runs a FetchXML query under the system or the user account and returns the first
            // page. A query with more than ten link entities is split into two copies with
            // separate link branches. Each copy is fetched by a recursive call, which may split
            // again, and the rows are joined on the primary keys of the entities the copies share.
            if (query == null)
            {
                throw new ArgumentNullException("query");
            }

            // Each call, including the recursive calls for split halves, checks the time limit
            // before it queries.
            CheckTimeOut();

            TraceLog.Trace("Tools.CrmFetch(FetchObjectModel): Start", 3, TracingCategories.Timing);
            TraceLog.Trace("Tools.CrmFetch(FetchObjectModel)-Query", query, 4, TracingCategories.Parameters);
            TraceLog.Trace("Tools.CrmFetch(FetchObjectModel)-useSystemAccount: " + useSystemAccount, 3, TracingCategories.Parameters);

            var organizationService = useSystemAccount ? ServiceContext.CrmOrganizationServiceSystem : ServiceContext.CrmOrganizationServiceUser;
            var totalLinkCount = CountLinks(query.Entity);

            // Example: 12 links give an excess of 2; SplitFetch must find a node whose child
            // branches can be divided so each copy holds at most ten links.
            if (totalLinkCount > 10)
            {
                TraceLog.Trace("Tools.CrmFetch(FetchObjectModel): LinkCount=" + totalLinkCount, 3, TracingCategories.Controllflow);
                var excessLinkCount = totalLinkCount - 10;
                // Both copies are parsed from the original XML, so removing links from one changes
                // neither the other copy nor the caller's query.
                var splitFetch1 = new Fetch(query.ToXml());
                var splitFetch2 = new Fetch(query.ToXml());

                // Returns the alias of the node whose children were divided, or an empty string
                // when the root was split.
                var splitEntityAlias = SplitFetch(splitFetch1, splitFetch2, query.Entity, excessLinkCount, 0);
                var mergeAttributes = new List<string>();

                // Adds key columns to both copies where needed and lists the "alias.key" names
                // that identify a row of the shared part. It walks the original query and finds
                // nodes in the copies by alias, so link aliases must be unique.
                GatherMergeAttributes(query.Entity, splitEntityAlias, mergeAttributes, splitFetch1, splitFetch2);

                TraceLog.Trace("Tools.CrmFetch(FetchObjectModel)-Split Fetch1", splitFetch1, 4, TracingCategories.Values);
                TraceLog.Trace("Tools.CrmFetch(FetchObjectModel)-Split Fetch2", splitFetch2, 4, TracingCategories.Values);
                TraceLog.Trace("Tools.CrmFetch(FetchObjectModel)-Split Alias", splitEntityAlias, 3, TracingCategories.Values);
                TraceLog.Trace("Tools.CrmFetch(FetchObjectModel)-Merge Attributes", mergeAttributes, attributes => LogObject((List<string>)attributes), 3, TracingCategories.Values);

                // Executed only after the copies are final, because GatherMergeAttributes may
                // still add columns to them.
                var splitResult1 = CrmFetch(useSystemAccount, splitFetch1);
                var splitResult2 = CrmFetch(useSystemAccount, splitFetch2);

                TraceLog.Trace("Tools.CrmFetch(FO)-Split Fetch1 Result", splitResult1, 4, TracingCategories.Values);
                TraceLog.Trace("Tools.CrmFetch(FO)-Split Fetch2 Result", splitResult2, 4, TracingCategories.Values);

                var index1 = new Dictionary<string, List<FetchResult>>();
                foreach (var fetchResult in splitResult1)
                {
                    // The join key is the uppercase 32-digit hex form of each merge attribute's
                    // GUID, concatenated in list order. Attributes missing from a row are left
                    // out, so a row with none gets the empty key. Example: two keys give a
                    // 64-character string.
                    var index = mergeAttributes.Where(mergeAttribute => fetchResult.Contains(mergeAttribute)).Aggregate(string.Empty, (current, mergeAttribute) => current + ((Guid)fetchResult[mergeAttribute].Value).ToString("N").ToUpperInvariant());
                    if (!index1.ContainsKey(index))
                    {
                        index1.Add(index, new List<FetchResult> { fetchResult });
                    }
                    else
                    {
                        index1[index].Add(fetchResult);
                    }
                }

                var index2 = new Dictionary<string, List<FetchResult>>();
                foreach (var fetchResult in splitResult2)
                {
                    // Same indexing for the second result, written as a loop.
                    var index = string.Empty;
                    foreach (var mergeAttribute in mergeAttributes)
                    {
                        if (fetchResult.Contains(mergeAttribute))
                        {
                            index += ((Guid)fetchResult[mergeAttribute].Value).ToString("N").ToUpperInvariant();
                        }
                    }
                    if (!index2.ContainsKey(index))
                    {
                        index2.Add(index, new List<FetchResult> { fetchResult });
                    }
                    else
                    {
                        index2[index].Add(fetchResult);
                    }
                }

                var mergedResult = new FetchResultCollection();

                // Rows that share a key are combined as a cross product through Merge: 2 rows on
                // one side and 3 on the other give 6 merged rows. Keys found only in the first
                // result keep their rows unmerged.
                foreach (var key in index1.Keys)
                {
                    if (index2.ContainsKey(key))
                    {
                        foreach (var fetchResult1 in index1[key])
                        {
                            foreach (var fetchResult2 in index2[key])
                            {
                                mergedResult.Add(fetchResult1.Merge(fetchResult2));
                            }
                        }
                    }
                    else
                    {
                        mergedResult.AddRange(index1[key]);
                    }
                }
                // Rows whose key appears only in the second result are appended last, so the
                // output holds first-only and merged rows in first-result key order, then
                // second-only rows.
                mergedResult.AddRange(index2.Where(item => !index1.ContainsKey(item.Key)).SelectMany(item => item.Value));

                TraceLog.Trace("Tools.CrmFetch(FO)-Result", mergedResult, 4, TracingCategories.Results);
                TraceLog.Trace("Tools.CrmFetch(FO): Ende", 3, TracingCategories.Timing);
                return mergedResult;
            }

            // Forces the first page: a single RetrieveMultiple is made and MoreRecords is only
            // traced, so later pages are not returned.
            query.Page = 1;
            var result = organizationService.RetrieveMultiple(query.ToFetchExpression());
            var collection = new FetchResultCollection(result);

            TraceLog.Trace("Tools.CrmFetch(FO): MoreRecords", result.MoreRecords, 3, TracingCategories.Timing);
            TraceLog.Trace("Tools.CrmFetch(FO)-Result", collection, 4, TracingCategories.Results);
            TraceLog.Trace("Tools.CrmFetch(FO): Ende", 3, TracingCategories.Timing);
            return collection;
        }

        public FetchResultCollection CrmFetch(Fetch query)
        {
            return CrmFetch(false, query);
        }

        private static int CountLinks(Entity entity)
        {
            // zusaetzliche Pruefung Typ
            // ReSharper disable RedundantCast
            return entity.LinkEntities.Sum(linkEntity => CountLinks(linkEntity)) + ((entity is LinkEntity) ? 1 : 0);
            // ReSharper restore RedundantCast
        }

        /// <summary>
        /// Walks down from currentEntity to find a node whose child branches can be divided between
        /// the two copies. prevLinkCount is the number of links that stay in both copies whatever
        /// the split. At that node, fetch1 keeps one group of child branches and fetch2 keeps the
        /// other, and the node's alias is returned.
        /// </summary>
        private string SplitFetch(Fetch splitFetch1, Fetch splitFetch2, Entity currentEntity, int excessLinkCount, int prevLinkCount)
        {
            TraceLog.Trace("Tools.SplitFetch: Start", 4, TracingCategories.Timing);
            TraceLog.Trace("Tools.SplitFetch: splitFetch1:\n" + splitFetch1, 5, TracingCategories.Parameters);
            TraceLog.Trace("Tools.SplitFetch: splitFetch2:\n" + splitFetch2, 5, TracingCategories.Parameters);
            TraceLog.Trace("Tools.SplitFetch: currentEntity.LinkAlias:\n" + ((currentEntity as LinkEntity) != null ? ((LinkEntity)currentEntity).LinkAlias : string.Empty), 4, TracingCategories.Parameters);
            TraceLog.Trace("Tools.SplitFetch: excessLinkCount:\n" + excessLinkCount, 4, TracingCategories.Parameters);
            TraceLog.Trace("Tools.SplitFetch: prevLinkCount:\n" + prevLinkCount, 4, TracingCategories.Parameters);
            var result = string.Empty;

            if (currentEntity.LinkEntities.Count > 1)
            {
                // Child branches are sorted by link count, largest first, through ascending order
                // followed by Reverse.
                var linkCounts = (from item in currentEntity.LinkEntities
                                  select new
                                  {
                                      Entity = item,
                                      Count = CountLinks(item)
                                  } into item
                                  orderby item.Count
                                  select item).Reverse().ToDictionary(item => item.Entity, item => item.Count);

                var firstEntity = linkCounts.First();

                // If the largest branch alone does not fit beside the fixed links, the split must
                // happen inside it. The recursion carries the previous fixed links, all sibling
                // branches and the branch's own link: with prev 0 and branches of 11 and 1, the
                // next level starts with 0 + 12 − 11 + 1 = 2.
                if (firstEntity.Value > (10 - prevLinkCount))
                {
                    var newPrevLinkCount = prevLinkCount + linkCounts.Sum(item => item.Value) - firstEntity.Value + 1;
                    var splitResult = SplitFetch(splitFetch1, splitFetch2, firstEntity.Key, excessLinkCount, newPrevLinkCount);
                    TraceLog.Trace("Tools.SplitFetch: Ende", 4, TracingCategories.Timing);
                    return splitResult;
                }

                var splitLinkCount1 = 0;
                var splitLinkCount2 = 0;

                var split1Aliases = new List<string>();
                var split2Aliases = new List<string>();

                // Greedy assignment in descending order: a branch goes to the first copy only
                // while that copy holds fewer links than the second, and ties go to the second.
                // Example: branches 5, 4, 3 give the second copy 5 and the first 4 + 3 = 7.
                foreach (var item in linkCounts)
                {
                    if (splitLinkCount1 < splitLinkCount2)
                    {
                        splitLinkCount1 += item.Value;
                        split1Aliases.Add(item.Key.LinkAlias);
                    }
                    else
                    {
                        splitLinkCount2 += item.Value;
                        split2Aliases.Add(item.Key.LinkAlias);
                    }
                }
                TraceLog.Trace("Tools.SplitFetch: splitLinkCount1:\n" + splitLinkCount1, 4, TracingCategories.Values);
                TraceLog.Trace("Tools.SplitFetch: splitLinkCount2:\n" + splitLinkCount2, 4, TracingCategories.Values);

                // Each copy must hold at least the excess count and at most the room left beside
                // the fixed links; otherwise the query cannot be split and error 6100 is thrown.
                // Example: 12 links, excess 2, root branches 7 and 5 give 5 and 7, both within 2
                // to 10.
                if (splitLinkCount1 < excessLinkCount || splitLinkCount1 > (10 - prevLinkCount) || splitLinkCount2 < excessLinkCount || splitLinkCount2 > (10 - prevLinkCount))
                {
                    TraceLog.Trace("Tools.SplitFetch-Result: ", 4, TracingCategories.Results);
                    TraceLog.Trace("Tools.SplitFetch: Ende - Split Impossible", 4, TracingCategories.Timing);
                    throw CreateException(6100, "Split query not possible");
                }

                // The matching node in each copy is found by alias, or the root for an empty
                // alias, and only its assigned child branches are kept; everything above and
                // beside it stays in both copies.
                var fetch1Current = FindLink(splitFetch1.Entity, (currentEntity as LinkEntity) != null ? ((LinkEntity)currentEntity).LinkAlias : string.Empty);

                var removeEntities = fetch1Current.LinkEntities.Where(linkEntity => !split1Aliases.Contains(linkEntity.LinkAlias)).ToList();
                foreach (var removeEntity in removeEntities)
                {
                    fetch1Current.LinkEntities.Remove(removeEntity);
                }

                var fetch2Current = FindLink(splitFetch2.Entity, (currentEntity as LinkEntity) != null ? ((LinkEntity)currentEntity).LinkAlias : string.Empty);

                removeEntities = fetch2Current.LinkEntities.Where(linkEntity => !split2Aliases.Contains(linkEntity.LinkAlias)).ToList();
                foreach (var removeEntity in removeEntities)
                {
                    fetch2Current.LinkEntities.Remove(removeEntity);
                }

                result = ((currentEntity as LinkEntity) != null ? ((LinkEntity)currentEntity).LinkAlias : string.Empty);
                TraceLog.Trace("Tools.SplitFetch-Result: " + result, 4, TracingCategories.Results);
                TraceLog.Trace("Tools.SplitFetch: Ende", 4, TracingCategories.Timing);
                return result;
            }

            // A node with exactly one child passes its link on as fixed and descends into it; a
            // leaf yields the empty alias.
            if (currentEntity.LinkEntities.Count > 0)
            {
                result = SplitFetch(splitFetch1, splitFetch2, currentEntity.LinkEntities.First(), excessLinkCount, prevLinkCount + 1);
            }

            TraceLog.Trace("Tools.SplitFetch-Result: " + result, 4, TracingCategories.Results);
            TraceLog.Trace("Tools.SplitFetch: Ende", 4, TracingCategories.Timing);
            return result;
        }

        private void GatherMergeAttributes(Entity entity, string splitEntityAlias, List<string> mergeAttributes, Fetch splitFetch1, Fetch splitFetch2)
        {
            // Walks down from the given entity, stopping at the split node, and records each
            // visited entity's primary key as "alias.key", or just the key for the root, matching
            // the column names in FetchResult rows. Where an entity selects neither all columns
            // nor its key, the key column is added to the same node in both copies so the rows can
            // be joined.
            var linkEntity = entity as LinkEntity;
            var keyName = MetadataCache.GetKeyAttributeName(entity.EntityName);
            // An entity that already selects all columns or its key needs no added column, but its
            // key is a merge attribute all the same.
            if (!entity.ColumnSet.IsAllAttributes && !entity.ColumnSet.Contains(keyName))
            {
                if (linkEntity != null)
                {
                    FindLink(splitFetch1.Entity, linkEntity.LinkAlias).ColumnSet.Add(keyName);
                    FindLink(splitFetch2.Entity, linkEntity.LinkAlias).ColumnSet.Add(keyName);
                }
                else
                {
                    splitFetch1.Entity.ColumnSet.Add(keyName);
                    splitFetch2.Entity.ColumnSet.Add(keyName);
                }
            }
            // Example: a root key "accountid" gives "accountid", and a link aliased "c" with key
            // "contactid" gives "c.contactid".
            mergeAttributes.Add(((linkEntity != null ? linkEntity.LinkAlias : string.Empty) + @"." + keyName).TrimStart('.'));

            // An empty split alias means the root was split, so only the root key is used. The
            // copies differ below the split node, so its children are not visited.
            if (string.IsNullOrWhiteSpace(splitEntityAlias) || (linkEntity != null && linkEntity.LinkAlias == splitEntityAlias))
            {
                return;
            }

            foreach (var subEntity in entity.LinkEntities)
            {
                GatherMergeAttributes(subEntity, splitEntityAlias, mergeAttributes, splitFetch1, splitFetch2);
            }
        }

        private static Entity FindLink(Entity entity, string linkAlias)
        {
            // Depth-first search for the link with the given alias, returning the first match in
            // child order, or null when none exists; an empty alias returns the entity passed in.
            TraceLog.Trace("Tools.FindLink: Start", 5, TracingCategories.Timing);

            // ReSharper disable RedundantCast
            if (string.IsNullOrEmpty(linkAlias))
            {
                return entity;
            }

            var linkEntity = entity as LinkEntity;
            if (linkEntity != null && linkEntity.LinkAlias == linkAlias)
            {
                return linkEntity;
            }

            var link = entity.LinkEntities.Select(subEntity => FindLink(subEntity, linkAlias)).FirstOrDefault(findLink => findLink != null);

            TraceLog.Trace("Tools.FindLink: Ende", 5, TracingCategories.Timing);
            return link;
            // ReSharper restore RedundantCast
        }
        #endregion

        #endregion
    }
}
