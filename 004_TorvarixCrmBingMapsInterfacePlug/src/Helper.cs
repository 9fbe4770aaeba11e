/*
 * Serves custom requests that arrive hidden inside a CRM query, as an XML string starting with
 * "<cbirequest>" in a QueryExpression condition value or in an attribute of the FetchXML. Each
 * entry point pulls out that string, acts on it and writes its answer into the
 * BusinessEntityCollection output as donau_configuration records whose donau_value_str holds
 * serialized JSON. The area search builds a latitude/longitude box around an origin, fetches
 * records inside it, keeps those within a great-circle radius, and returns them as JSON rows or as
 * a saved user view. Other entry points store the Bing Maps key, geocode records through the Bing
 * Maps REST Locations service, and register or delete plugin steps per entity. Field names per
 * entity come from an XML configuration record that GetConfig caches in _config; the Bing key and
 * picklist metadata are cached in fields too, so one instance carries state between calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Xml.Linq;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Metadata.Query;
using Microsoft.Xrm.Sdk.Query;
using System.Xml;
using TracingCategories = Torvarix.Crm.BingMapsInterface.PlugIn.Types.TracingCategories;

namespace Torvarix.Crm.BingMapsInterface.PlugIn
{
    /// <summary>
    /// Instance members share three caches (_config, _bingId, _pklData), so reusing one instance
    /// across requests reuses whatever those fields already hold.
    /// </summary>
    internal class Helper
    {
        #region variables

        /// <summary>
        /// Publisher and solution values, read only when GetPublisher or GetCustomizationSolution
        /// has to create the record because no record with the unique name exists yet.
        /// </summary>
        private const int CustomizationValuePrefix = 94641;
        private const string CustomizationPrefix = "donau";
        private const string CustomizationVersion = "9.0.8";
        private const string PublisherFriendlyName = "Torvarix AG";
        private const string PublisherUniqueName = "torvarix";
        private const string SolutionFriendlyName = "CRM-Bing-Interface Customization Solution";
        private const string SolutionUniqueName = "crmbingmapscustomizations";

        #endregion

        #region Fields

        /// <summary>
        /// Cached configuration record from GetConfig. Once it is set, GetConfig returns it without
        /// querying again, so later changes to the stored XML are not seen by this instance.
        /// </summary>
        private Entity _config;
        /// <summary>
        /// Bing key cached by GetBingId. Only a non-empty value short-circuits the lookup, so an
        /// empty result is queried again on the next call.
        /// </summary>
        private string _bingId;
        /// <summary>
        /// Picklist metadata keyed by "entity_attribute" in lower case. GetOptionSetText creates it
        /// lazily and clears it once it holds four entries.
        /// </summary>
        private Dictionary<string, PicklistAttributeMetadata> _pklData;

        #endregion

        #region GeoAttributes

        /// <summary>
        /// Logical attribute names for each address role of one entity, as GetGeoAttributes
        /// resolves them. Each *Type field is "string", "picklist" or "lookup" and tells
        /// GetAttributeValue how to turn the value into text. geoLink names the entity searched in
        /// the secondary pass of AreaExecute.
        /// </summary>
        public struct GeoAddress
        {
            public string geoName;
            public string geoNameType;
            public string geoStreet;
            public string geoStreetType;
            public string geoCity;
            public string geoCityType;
            public string geoPostal;
            public string geoPostalType;
            public string geoCountry;
            public string geoCountryType;
            public string geoDistance;
            public string geoDistanceType;
            public string geoLatitude;
            public string geoLongitude;
            public string geoLink;
        }

        /// <summary>
        /// Geocoding result. Empty stays true unless the last coordinate parsed from the Bing
        /// response was read successfully.
        /// </summary>
        public struct GeoLocation
        {
            public bool Empty;
            public double Latitude;
            public double Longitude;
        }

        #endregion

        #region PlugIn Methods

        /// <summary>
        /// Entry point for the plug-in. This method will be called from within the custom action defined in Microsoft CRM.
        /// </summary>
        /// <param name="serviceProvider">IServiceProvider interface instance is initialized by the Microsoft CRM Runtime.</param>
        public void AreaExecute(IServiceProvider serviceProvider, ref Tools tool)
        {
            // Timing pair for the trace. Each phase sets begin to now, traces the time since
            // previous, then moves previous up, so each trace line shows how long the phase before
            // it took.
            DateTime begin = DateTime.Now;
            DateTime previous = begin;
            TraceLog.Trace("PlugIn.AreaExecute-Start", 3, TracingCategories.Controllflow);

            //**** Variabeln fuer den CRM Connect
            if (serviceProvider == null)
            {
                // Checked first, because the context and the factory are both obtained through
                // serviceProvider.
                throw new ArgumentNullException("serviceProvider");
            }

            //**** System Zugriff
            var context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            var factory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            // The service is created with the calling user's id, so the searches, the view
            // deletion and the view creation below run with that user's rights. The other entry
            // points pass null instead.
            var service = factory.CreateOrganizationService(context.UserId);

            try
            {
                // Only an Enterprise license runs the search. Any other license gets a single JSON
                // record with fullversion false, from the else branch further down.
                if (tool.License == Types.LicenseType.Enterprise)
                {
                    XmlDocument xDoc = new XmlDocument();
                    string cbiRequest = String.Empty;

                    #region Query / Fetch

                    // The request can come as a QueryExpression, where the cbirequest sits in a
                    // condition value, or as FetchXML, where it sits in an attribute of some node.
                    // Both paths yield the same XML string.
                    if (context.InputParameters["Query"] is QueryExpression)
                    {
                        cbiRequest = GetCbiRequest((QueryExpression)context.InputParameters["Query"]);
                    }
                    else
                    {
                        // xDoc first holds the incoming FetchXML, only so its nodes can be
                        // searched. It is loaded again below with the cbirequest itself.
                        xDoc.LoadXml(((FetchExpression)context.InputParameters["Query"]).Query);
                        XmlElement rootNode = xDoc.DocumentElement;
                        if (rootNode != null && rootNode.HasChildNodes)
                        {
                            cbiRequest = GetCbiRequest(rootNode.ChildNodes);
                        }
                    }

                    #endregion

                    #region create Xdocument

                    try
                    {
                        // An empty request writes event 1011 and returns without touching the
                        // output collection, so the caller gets whatever the platform query
                        // produced.
                        if (!String.IsNullOrEmpty(cbiRequest))
                        {
                            xDoc.LoadXml(cbiRequest);
                        }
                        else
                        {
                            begin = DateTime.Now;
                            TraceLog.Trace("PlugIn.AreaExecute: Query leer (" + GetTimeDifference(previous,begin) + ")", 1, TracingCategories.Controllflow);
                            previous = begin;
                            tool.WriteLogEntry(1011, Types.EventLogEntryType.Error);
                            return;
                        }
                    }
                    catch (Exception ex)
                    {
                        // A request that is not well-formed XML writes event 1012 and returns. The
                        // output is left unchanged, as in the empty case.
                        begin = DateTime.Now;
                        TraceLog.Trace("PlugIn.AreaExecute-CreateXdoc: " + ex.Message, 1, TracingCategories.Controllflow);
                        previous = begin;
                        tool.WriteLogEntry(1012, Types.EventLogEntryType.Error);
                        return;
                    }

                    #endregion

                    #region Xml parsen

                    begin = DateTime.Now;
                    TraceLog.Trace("PlugIn.AreaExecute-Filter (" + GetTimeDifference(previous,begin) + ")", 3, TracingCategories.Controllflow);
                    previous = begin;

                    // Request fields are read by position among the root's children, not by name:
                    // 1 entity, 2 slider, 3 latitude, 4 longitude, 5 saved query id, 6 saved query
                    // entity, 7 radius flag, 8 billing flag. Adding or reordering elements in the
                    // request shifts every index.
                    string userFilter = xDoc.ChildNodes[0].ChildNodes[5].InnerText;
                    string userEntity = xDoc.ChildNodes[0].ChildNodes[6].InnerText;

                    XmlDocument xDocFilter = new XmlDocument();
                    string userConditions = String.Empty;
                    if (!String.IsNullOrEmpty(userFilter))
                    {
                        // The saved query is read with all columns, and its fetchxml is parsed.
                        // Only the filter and link-entity children of its first entity are kept,
                        // and they are appended to the area fetch, so the view's criteria narrow
                        // the geographic hits.
                        string filterQuery = service.Retrieve(userEntity, new Guid(userFilter), new ColumnSet(true)).Attributes["fetchxml"].ToString();
                        xDocFilter.LoadXml(filterQuery);
                        foreach (XmlNode xNode in xDocFilter.SelectSingleNode("//entity").ChildNodes)
                        {
                            if (xNode.Name == "filter" || xNode.Name == "link-entity")
                            {
                                userConditions += xNode.OuterXml;
                            }
                        }
                    }

                    begin = DateTime.Now;
                    TraceLog.Trace("PlugIn.AreaExecute-Config (" + GetTimeDifference(previous,begin) + ")", 3, TracingCategories.Controllflow);
                    previous = begin;
                    
                    // The entity to search and the flag that turns on the secondary search of the
                    // linked entity ("1" means on).
                    string filterEntity = xDoc.ChildNodes[0].ChildNodes[1].InnerText;
                    string filterRadius = xDoc.ChildNodes[0].ChildNodes[7].InnerText;
                    Entity configEntity = GetConfig(service);
                    List<string> geoView = new List<string>();
                    // geoView receives the configured list columns of the entity. They become
                    // extra fetch attributes and grid cells in billing mode.
                    GeoAddress geoAttribute = GetGeoAttributes(filterEntity, configEntity, ref geoView);

                    #endregion

                    #region Search

                    // Coordinates are parsed and printed with '.' as the decimal separator
                    // whatever the server culture, so "48.2" reads as 48.2 and the fetch
                    // conditions carry the same format.
                    NumberFormatInfo locNumberFormat = new NumberFormatInfo();
                    locNumberFormat.NumberDecimalSeparator = ".";
                    locNumberFormat.NumberGroupSeparator = ",";

                    begin = DateTime.Now;
                    TraceLog.Trace("PlugIn.AreaExecute-DataRetrieve (" + GetTimeDifference(previous,begin) + ")", 3, TracingCategories.Controllflow);
                    previous = begin;

                    // Slider value from the request. It must be an integer, or Convert throws and
                    // the outer catch returns a JSON error.
                    int iSliderValue = Convert.ToInt32(xDoc.ChildNodes[0].ChildNodes[2].InnerText);
                    string bMetricsBilling = xDoc.ChildNodes[0].ChildNodes[8].InnerText;

                    double iOriginLatitude = Convert.ToDouble(xDoc.ChildNodes[0].ChildNodes[3].InnerText, locNumberFormat);
                    double iOriginLongitude = Convert.ToDouble(xDoc.ChildNodes[0].ChildNodes[4].InnerText, locNumberFormat);

                    // The radius grows faster than the slider. For slider 10: 10 × 1.0233^10 ≈ 10
                    // × 1.259 ≈ 12.59; for slider 100 it is about 1000. This value is compared
                    // with GetDistance results, which are in kilometres.
                    double mToleranceAbstand = iSliderValue * Math.Pow(1.023292992280754, iSliderValue);
                    // Bounding box around the origin: ±tolerance/105 in latitude and ±tolerance/60
                    // in longitude. With tolerance 12.59 and origin 48.0/16.0 this gives latitude
                    // 47.880…48.120 and longitude 15.790…16.210.
                    double iLatitudegt = (iOriginLatitude - (mToleranceAbstand / 105.0d));
                    double iLatitudelt = (iOriginLatitude + (mToleranceAbstand / 105.0d));
                    double iLongitudegt = (iOriginLongitude - (mToleranceAbstand / 60.0d));
                    double iLongitudelt = (iOriginLongitude + (mToleranceAbstand / 60.0d));

                    double vonIN;
                    double bisIN;
                    // The bounds are put in ascending order so the gt/lt conditions always
                    // describe a non-empty range, including the case where a negative slider makes
                    // the tolerance negative.
                    if (iLatitudegt < iLatitudelt)
                    {
                        vonIN = iLatitudegt;
                        bisIN = iLatitudelt;
                    }
                    else
                    {
                        vonIN = iLatitudelt;
                        bisIN = iLatitudegt;
                    }

                    double vonIO;
                    double bisIO;
                    if (iLongitudegt < iLongitudelt)
                    {
                        vonIO = iLongitudegt;
                        bisIO = iLongitudelt;
                    }
                    else
                    {
                        vonIO = iLongitudelt;
                        bisIO = iLongitudegt;
                    }

                    // Activity entities share the primary key activityid. Every other entity uses
                    // its logical name plus "id", e.g. "account" → "accountid".
                    string entityID = CheckActivity(filterEntity) ? "activityid" : filterEntity + "id"; // problem activtites

                    // Start - Filtern
                    string requestFetch = "<fetch mapping='logical' version='1.0' ><entity name='" + filterEntity + "'><attribute name='" + entityID + "' />";
                    // Optional address columns are requested only when configured. Latitude and
                    // longitude are always added below because the box filter needs them.
                    if (!String.IsNullOrEmpty(geoAttribute.geoName))
                    {
                        requestFetch = requestFetch + "<attribute name='" + geoAttribute.geoName + "' />";
                    }

                    if (!String.IsNullOrEmpty(geoAttribute.geoStreet))
                    {
                        requestFetch = requestFetch + "<attribute name='" + geoAttribute.geoStreet + "' />";
                    }

                    if (!String.IsNullOrEmpty(geoAttribute.geoDistance))
                    {
                        requestFetch = requestFetch + "<attribute name='" + geoAttribute.geoDistance + "' />";
                    }

                    if (!String.IsNullOrEmpty(geoAttribute.geoCity))
                    {
                        requestFetch = requestFetch + "<attribute name='" + geoAttribute.geoCity + "' />";
                    }

                    if (!String.IsNullOrEmpty(geoAttribute.geoPostal))
                    {
                        requestFetch = requestFetch + "<attribute name='" + geoAttribute.geoPostal + "' />";
                    }

                    if (!String.IsNullOrEmpty(geoAttribute.geoCountry))
                    {
                        requestFetch = requestFetch + "<attribute name='" + geoAttribute.geoCountry + "' />";
                    }

                    // The box uses strict gt/lt, so records exactly on an edge are excluded. The
                    // saved-query conditions go after this filter inside the same entity element,
                    // and the fetch engine combines them with the box.
                    requestFetch = requestFetch + "<attribute name='" + geoAttribute.geoLatitude + "' />" +
                                   "<attribute name='" + geoAttribute.geoLongitude + "' />" +
                                   "<filter type='and' ><condition value='" + vonIN.ToString(locNumberFormat) + "' attribute='" + geoAttribute.geoLatitude + "' operator='gt' />" +
                                   "<condition value='" + bisIN.ToString(locNumberFormat) + "' attribute='" + geoAttribute.geoLatitude + "' operator='lt' />" +
                                   "<condition value='" + vonIO.ToString(locNumberFormat) + "' attribute='" + geoAttribute.geoLongitude + "' operator='gt' />" +
                                   "<condition value='" + bisIO.ToString(locNumberFormat) + "' attribute='" + geoAttribute.geoLongitude + "' operator='lt' />" +
                                   "</filter>" + userConditions + "</entity></fetch>";

                    TraceLog.Trace("PlugIn.AreaExecute-DataRetrieveFetch:" + Environment.NewLine + requestFetch, 3, TracingCategories.Controllflow); // Trace

                    // GetAllFetch pages through every match, so large boxes return all records,
                    // not only the first page.
                    EntityCollection requestCollection = GetAllFetch(requestFetch, service);

                    TraceLog.Trace("PlugIn.AreaExecute-DataRetrieveCount: " + requestCollection.Entities.Count, 3, TracingCategories.Controllflow); // Trace

                    // Ende - Filtern

                    EntityCollection ReturnCollection = (EntityCollection)context.OutputParameters["BusinessEntityCollection"];
                    // The platform's own results for the carrier query are discarded. From here on
                    // the output holds only the JSON records built below.
                    ReturnCollection.Entities.Clear(); // clear Abfrage

                    begin = DateTime.Now;
                    TraceLog.Trace("PlugIn.AreaExecute-ListView (" + GetTimeDifference(previous,begin) + ")", 3, TracingCategories.Controllflow);
                    previous = begin;

                    #region list view

                    // Counts the accepted hits. It also serves as the index of the record just
                    // added, which holds because each hit adds exactly one entity to the cleared
                    // collection.
                    int iCounter = 0;
                    string viewFetch = String.Empty;

                    // The view fetch is started only when the box produced something. With no hits
                    // viewFetch stays empty, and the billing branch below then creates no view.
                    if (requestCollection.Entities.Count > 0)
                    {
                        // Start - Umkreissuche
                        viewFetch = "<fetch mapping='logical' version='1.0' ><entity name='" + filterEntity + "'><attribute name='" + entityID + "' />";

                        if (!String.IsNullOrEmpty(geoAttribute.geoName))
                        {
                            viewFetch = viewFetch + "<attribute name='" + geoAttribute.geoName + "' />";
                        }

                        if (!String.IsNullOrEmpty(geoAttribute.geoStreet))
                        {
                            viewFetch = viewFetch + "<attribute name='" + geoAttribute.geoStreet + "' />";
                        }

                        if (!String.IsNullOrEmpty(geoAttribute.geoDistance))
                        {
                            viewFetch = viewFetch + "<attribute name='" + geoAttribute.geoDistance + "' />";
                        }

                        if (!String.IsNullOrEmpty(geoAttribute.geoCity))
                        {
                            viewFetch = viewFetch + "<attribute name='" + geoAttribute.geoCity + "' />";
                        }

                        if (!String.IsNullOrEmpty(geoAttribute.geoPostal))
                        {
                            viewFetch = viewFetch + "<attribute name='" + geoAttribute.geoPostal + "' />";
                        }

                        if (!String.IsNullOrEmpty(geoAttribute.geoCountry))
                        {
                            viewFetch = viewFetch + "<attribute name='" + geoAttribute.geoCountry + "' />";
                        }

                        if (!String.IsNullOrEmpty(geoAttribute.geoLatitude))
                        {
                            viewFetch = viewFetch + "<attribute name='" + geoAttribute.geoLatitude + "' />";
                        }

                        if (!String.IsNullOrEmpty(geoAttribute.geoLongitude))
                        {
                            viewFetch = viewFetch + "<attribute name='" + geoAttribute.geoLongitude + "' />";
                        }

                        foreach (string attribute in geoView)
                        {
                            viewFetch = viewFetch + "<attribute name='" + attribute + "' />";
                        }

                        // The "in" condition is left open here. Billing mode appends one value per
                        // accepted hit in the loop, and the closing tags are added after it.
                        viewFetch = viewFetch + "<filter type='and' ><condition attribute='" + entityID + "' operator='in' >";

                        //filter

                        ReturnCollection.Entities.Clear();

                        begin = DateTime.Now;
                        TraceLog.Trace("PlugIn.AreaExecute-Circle (" + GetTimeDifference(previous, begin) + ")", 3, TracingCategories.Controllflow);
                        previous = begin;

                        // Each box hit is checked again against the exact circle, because the
                        // rectangle also holds records in its corners that are farther away than
                        // the radius.
                        foreach (Entity requestEntity in requestCollection.Entities)
                        {
                            string strStreet = String.Empty;
                            string strPostal = String.Empty;
                            string strCity = String.Empty;
                            string strCountry = String.Empty;

                            // A missing coordinate is read as 0, which puts the record far from
                            // most origins so that the distance check drops it.
                            double dEntityLatitude = requestEntity.Attributes.Contains(geoAttribute.geoLatitude) ? (double)requestEntity.Attributes[geoAttribute.geoLatitude] : 0;
                            double dEntityLongitude = requestEntity.Attributes.Contains(geoAttribute.geoLongitude) ? (double)requestEntity.Attributes[geoAttribute.geoLongitude] : 0;

                            // A record is kept only if its latitude differs from the origin
                            // latitude rounded to five places and its longitude differs from the
                            // rounded origin longitude. Matching either one drops it. Example:
                            // origin 48.123456 rounds to 48.12346, so a record stored at that
                            // latitude is skipped.
                            if (dEntityLatitude != (Math.Round(iOriginLatitude, 5)) && dEntityLongitude != (Math.Round(iOriginLongitude, 5)))
                            {
                                // GetDistance takes the latitudes first and then the longitudes.
                                // The result is in kilometres and is compared with
                                // mToleranceAbstand.
                                double iDistance = GetDistance(iOriginLatitude, dEntityLatitude, iOriginLongitude, dEntityLongitude);
                                if (iDistance <= mToleranceAbstand)
                                {
                                    // list view
                                    if (bMetricsBilling != "1")
                                    {
                                        // Outside billing mode each hit becomes a full JSON row.
                                        // The address parts are resolved according to their
                                        // configured type, so picklists give labels and lookups
                                        // give names.
                                        strStreet = GetAttributeValue(geoAttribute.geoStreetType, geoAttribute.geoStreet, requestEntity, service);
                                        strPostal = GetAttributeValue(geoAttribute.geoPostalType, geoAttribute.geoPostal, requestEntity, service);
                                        strCity = GetAttributeValue(geoAttribute.geoCityType, geoAttribute.geoCity, requestEntity, service);
                                        strCountry = GetAttributeValue(geoAttribute.geoCountryType, geoAttribute.geoCountry, requestEntity, service);

                                        Response responseData = new Response();
                                        responseData.fullversion = true;
                                        responseData.type = requestEntity.LogicalName;
                                        responseData.identifier = entityID;
                                        // The id is stored without braces; for example "{1A2B…}"
                                        // becomes "1A2B…".
                                        responseData.id = requestEntity.Attributes.Contains(entityID) ? requestEntity.Attributes[entityID].ToString().Trim('{', '}') : string.Empty;
                                        responseData.name = requestEntity.Attributes.Contains(geoAttribute.geoName) ? (string)requestEntity.Attributes[geoAttribute.geoName] : string.Empty;
                                        responseData.street = strStreet;
                                        responseData.address = requestEntity.Attributes.Contains("address1_name") ? (string) requestEntity.Attributes["address1_name"] : string.Empty;
                                        responseData.city = strCity;
                                        responseData.postalcode = strPostal;
                                        responseData.country = strCountry;
                                        responseData.latitude = dEntityLatitude.ToString();
                                        responseData.longitude = dEntityLongitude.ToString();
                                        responseData.range = mToleranceAbstand.ToString();
                                        // Every JSON row is stored in a new donau_configuration
                                        // entity. The index iCounter points at this new entity
                                        // because the collection grows only by these adds.
                                        ReturnCollection.Entities.Add(new Entity("donau_configuration"));
                                        ReturnCollection.Entities[iCounter].Attributes.Add("donau_value_str", ResponseToJson(responseData));
                                    }
                                    else
                                    {
                                        // In billing mode only the record id is collected into the
                                        // view's "in" list. No JSON row is produced for the hit.
                                        viewFetch = viewFetch + "<value >" + requestEntity.Attributes[entityID] + "</value>";
                                    }

                                    iCounter++;
                                }
                            }
                        }

                        // Closes the condition opened before the loop. If hits existed but none
                        // passed the circle check, the "in" list is left without values.
                        viewFetch += "</condition></filter></entity></fetch>";
                    }

                    begin = DateTime.Now;
                    TraceLog.Trace("PlugIn.AreaExecute-Secondary (" + GetTimeDifference(previous, begin) + ")", 3, TracingCategories.Controllflow);
                    previous = begin;

                    // Start - System-Filter
                    EntityCollection requestSecondary = new EntityCollection();
                    // The secondary search runs only with the radius flag "1" outside billing
                    // mode. It repeats the box and circle tests on the linked entity named by
                    // geoLink, which defaults to "lead".
                    if (filterRadius == "1" && bMetricsBilling != "1")
                    {
                        List<string> SecondaryView = new List<string>();
                        // The linked entity's own field configuration is used, so its columns can
                        // differ from the primary entity's columns.
                        GeoAddress SecondaryGeo = GetGeoAttributes(geoAttribute.geoLink, configEntity, ref SecondaryView);

                        // Primary key of the linked entity, chosen by the same activity rule as
                        // for the primary entity.
                        string entIDAddress1 = CheckActivity(geoAttribute.geoLink) ? "activityid" : geoAttribute.geoLink + "id";

                        requestFetch = "<fetch mapping='logical' version='1.0' ><entity name='" + geoAttribute.geoLink + "'><attribute name='" + entIDAddress1 + "' />";
                        if (!String.IsNullOrEmpty(SecondaryGeo.geoName))
                        {
                            requestFetch = requestFetch + "<attribute name='" + SecondaryGeo.geoName + "' />";
                        }

                        if (!String.IsNullOrEmpty(SecondaryGeo.geoStreet))
                        {
                            requestFetch = requestFetch + "<attribute name='" + SecondaryGeo.geoStreet + "' />";
                        }

                        if (!String.IsNullOrEmpty(SecondaryGeo.geoDistance))
                        {
                            requestFetch = requestFetch + "<attribute name='" + SecondaryGeo.geoDistance + "' />";
                        }

                        if (!String.IsNullOrEmpty(SecondaryGeo.geoCity))
                        {
                            requestFetch = requestFetch + "<attribute name='" + SecondaryGeo.geoCity + "' />";
                        }

                        if (!String.IsNullOrEmpty(SecondaryGeo.geoPostal))
                        {
                            requestFetch = requestFetch + "<attribute name='" + SecondaryGeo.geoPostal + "' />";
                        }

                        if (!String.IsNullOrEmpty(SecondaryGeo.geoCountry))
                        {
                            requestFetch = requestFetch + "<attribute name='" + SecondaryGeo.geoCountry + "' />";
                        }

                        requestFetch = requestFetch + "<attribute name='" + SecondaryGeo.geoLatitude + "' />" +
                                       "<attribute name='" + SecondaryGeo.geoLongitude + "' />" +

                                       "<filter type='and' ><condition value='" + vonIN.ToString(locNumberFormat) + "' attribute='" + SecondaryGeo.geoLatitude + "' operator='gt' />" +
                                       "<condition value='" + bisIN.ToString(locNumberFormat) + "' attribute='" + SecondaryGeo.geoLatitude + "' operator='lt' />" +
                                       "<condition value='" + vonIO.ToString(locNumberFormat) + "' attribute='" + SecondaryGeo.geoLongitude + "' operator='gt' />" +
                                       "<condition value='" + bisIO.ToString(locNumberFormat) + "' attribute='" + SecondaryGeo.geoLongitude + "' operator='lt' />" +
                                       "</filter></entity></fetch>";

                        // The secondary box uses the same bounds as the primary search but applies
                        // none of the saved-query conditions.
                        requestSecondary = GetAllFetch(requestFetch, service);

                        if (requestSecondary.Entities.Count > 0)
                        {
                            foreach (Entity requestEntity in requestSecondary.Entities)
                            {
                                string strStreet = String.Empty;
                                string strPostal = String.Empty;
                                string strCity = String.Empty;
                                string strCountry = String.Empty;

                                double dEntityLatitude = requestEntity.Attributes.Contains(SecondaryGeo.geoLatitude) ? (double)requestEntity.Attributes[SecondaryGeo.geoLatitude] : 0;
                                double dEntityLongitude = requestEntity.Attributes.Contains(SecondaryGeo.geoLongitude) ? (double)requestEntity.Attributes[SecondaryGeo.geoLongitude] : 0;

                                // Same origin and distance rules as in the primary loop, so both
                                // passes accept records by identical criteria.
                                if (dEntityLatitude != (Math.Round(iOriginLatitude, 5)) && dEntityLongitude != (Math.Round(iOriginLongitude, 5)))
                                {
                                    double iDistance = GetDistance(iOriginLatitude, dEntityLatitude, iOriginLongitude, dEntityLongitude);
                                    if (iDistance <= mToleranceAbstand)
                                    {
                                        strStreet = GetAttributeValue(SecondaryGeo.geoStreetType, SecondaryGeo.geoStreet, requestEntity, service);
                                        strPostal = GetAttributeValue(SecondaryGeo.geoPostalType, SecondaryGeo.geoPostal, requestEntity, service);
                                        strCity = GetAttributeValue(SecondaryGeo.geoCityType, SecondaryGeo.geoCity, requestEntity, service);
                                        strCountry = GetAttributeValue(SecondaryGeo.geoCountryType, SecondaryGeo.geoCountry, requestEntity, service);

                                        Response responseData = new Response();
                                        responseData.fullversion = true;
                                        responseData.type = geoAttribute.geoLink;
                                        responseData.identifier = geoAttribute.geoLink + "id";
                                        responseData.id = requestEntity.Attributes.Contains(entIDAddress1) ? requestEntity.Attributes[entIDAddress1].ToString().Trim('{', '}') : string.Empty;
                                        responseData.name = requestEntity.Attributes.Contains(SecondaryGeo.geoName) ? (string)requestEntity.Attributes[SecondaryGeo.geoName] : string.Empty;
                                        responseData.street = strStreet;
                                        responseData.address = requestEntity.Attributes.Contains("address1_name") ? (string)requestEntity.Attributes["address1_name"] : string.Empty;
                                        responseData.city = strCity;
                                        responseData.postalcode = strPostal;
                                        responseData.country = strCountry;
                                        // Here the coordinates are taken as the stored values' own
                                        // string form. The primary loop formats its parsed doubles
                                        // instead.
                                        responseData.latitude = requestEntity.Attributes.Contains(SecondaryGeo.geoLatitude) ? requestEntity.Attributes[SecondaryGeo.geoLatitude].ToString() : string.Empty;
                                        responseData.longitude = requestEntity.Attributes.Contains(SecondaryGeo.geoLongitude) ? requestEntity.Attributes[SecondaryGeo.geoLongitude].ToString() : string.Empty;
                                        responseData.range = mToleranceAbstand.ToString();
                                        ReturnCollection.Entities.Add(new Entity("donau_configuration"));
                                        ReturnCollection.Entities[iCounter].Attributes.Add("donau_value_str", ResponseToJson(responseData));

                                        iCounter++;
                                    }
                                }
                            }
                        }
                    }

                    begin = DateTime.Now;
                    TraceLog.Trace("PlugIn.AreaExecute-List (" + GetTimeDifference(previous, begin) + ")", 3, TracingCategories.Controllflow);
                    previous = begin;

                    //// Ende - System-Filter

                    #endregion

                    #region list data

                    if (bMetricsBilling == "1")
                    {
                        // Billing mode stores the hits as a personal view. Earlier views of this
                        // user with the same fixed name are deleted first, so the user keeps a
                        // single "Bing Area Search View".
                        string overviewFetch =
                            "<fetch mapping='logical' version='1.0' ><entity name='userquery'><attribute name='name' /><attribute name='fetchxml' />" +
                            "<attribute name='returnedtypecode' /><attribute name='layoutxml' />" +
                            "<filter ><condition value='Bing Area Search View' attribute='name' operator='eq' />" +
                            "<condition attribute='ownerid' operator='eq' value='" + context.UserId + "' />" +
                            "</filter></entity></fetch>";

                        // GetAllFetch runs with the calling user's service, so only views this
                        // user can see are found and deleted.
                        EntityCollection existingViews = GetAllFetch(overviewFetch, service);
                        if (existingViews.Entities.Count > 0)
                        {
                            foreach (Entity view in existingViews.Entities)
                            {
                                service.Delete(view.LogicalName, view.Id);
                            }
                        }

                        // The grid layout needs the numeric entity type code. If the lookup fails
                        // it returns 0 and that value goes into the layout.
                        int entityCode = GetObjectTypeCode(filterEntity, service);

                        Entity userView = new Entity("userquery");
                        userView["name"] = "Bing Area Search View";
                        userView["querytype"] = 0;
                        // returnedtypecode is set to the logical name string. The view's query is
                        // the id list collected in the loop.
                        userView["returnedtypecode"] = filterEntity;
                        userView["fetchxml"] = viewFetch;
                        if (geoView.Count > 0)
                        {
                            // The grid starts with the name column at width 300, followed by one
                            // 100-wide cell per configured list column. Without list columns the
                            // layout is left empty.
                            userView["layoutxml"] = "<grid name='resultset' object='" + entityCode + "' jump='" + geoAttribute.geoName + "' select='1' icon='1' preview='1'>" +
                                                    "<row name='result' id='" + filterEntity + "id'>" +
                                                    "<cell name='" + geoAttribute.geoName + "' width='300' />";

                            foreach (string attribute in geoView)
                            {
                                userView["layoutxml"] = userView["layoutxml"] + "<cell name='" + attribute + "' width='100' />";
                            }

                            userView["layoutxml"] = userView["layoutxml"] + "</row></grid>";
                        }
                        else
                        {
                            userView["layoutxml"] = "";
                        }

                        // Without hits the view would have no query; the answer then carries no view.
                        Guid viewId = iCounter > 0 ? service.Create(userView) : Guid.Empty;

                        // In billing mode the answer is a single record carrying either the new
                        // view id or noresults.
                        Response returnData = null;
                        returnData = new Response();
                        returnData.fullversion = true;
                        // When iCounter is 0 no view was created and viewId is empty, so the
                        // answer sends "0" and sets noresults instead.
                        if (iCounter > 0)
                        {
                            returnData.viewid = viewId.ToString().Trim('{', '}');
                        }
                        else
                        {
                            returnData.viewid = "0";
                            returnData.noresults = true;
                        }

                        ReturnCollection.Entities.Add(new Entity("donau_configuration"));
                        // Index 0 is the record just added, because billing mode skips every
                        // earlier add in both loops.
                        ReturnCollection.Entities[0].Attributes.Add("donau_value_str", ResponseToJson(returnData));
                    }

                    // When no JSON row was produced, the caller still receives one record, flagged
                    // noresults, rather than an empty collection.
                    if (ReturnCollection.Entities.Count == 0)
                    {
                        Response returnData = null;
                        returnData = new Response();
                        returnData.fullversion = true;
                        returnData.noresults = true;
                        ReturnCollection.Entities.Add(new Entity("donau_configuration"));
                        ReturnCollection.Entities[0].Attributes.Add("donau_value_str", ResponseToJson(returnData));
                    }

                    #endregion

                    // The collection is written back under the same key it was read from.
                    context.OutputParameters["BusinessEntityCollection"] = ReturnCollection;

                    #endregion
                }
                else
                {
                    // Without an Enterprise license no search runs. The single record tells the
                    // client that only the reduced version is available.
                    Response returnData = new Response();
                    returnData.fullversion = false;
                    EntityCollection ReturnCollection = (EntityCollection)context.OutputParameters["BusinessEntityCollection"];
                    ReturnCollection.Entities.Clear();
                    ReturnCollection.Entities.Add(new Entity("donau_configuration"));
                    ReturnCollection.Entities[0].Attributes.Add("donau_value_str", ResponseToJson(returnData));
                    context.OutputParameters["BusinessEntityCollection"] = ReturnCollection;
                }
            }
            catch (Exception ex)
            {
                // Any failure inside the search is turned into a JSON error record carrying the
                // exception message, replacing the output rather than letting the exception reach
                // the platform.
                Response returnData = new Response();
                returnData.error = true;
                returnData.message = ex.Message;
                EntityCollection ReturnCollection = (EntityCollection)context.OutputParameters["BusinessEntityCollection"];
                ReturnCollection.Entities.Clear();
                ReturnCollection.Entities.Add(new Entity("donau_configuration"));
                ReturnCollection.Entities[0].Attributes.Add("donau_value_str", ResponseToJson(returnData));
                context.OutputParameters["BusinessEntityCollection"] = ReturnCollection;
            }

            // The end trace runs on every path that gets here: success, non-Enterprise and handled
            // error. The early returns on an empty or unparsable request skip it.
            begin = DateTime.Now;
            TraceLog.Trace("PlugIn.AreaExecute-End (" + GetTimeDifference(previous, begin) + ")", 3, TracingCategories.Controllflow);
        }

        #endregion

        #region CustomActions

        #region UpdateBingId

        /// <summary>
        /// Stores the Bing key sent in the request. It first tries the organization's
        /// bingmapsapikey. If there is no organization or that update fails, it updates or creates
        /// the "Bing Maps Id" configuration record. Each failing call is traced and swallowed, and
        /// the output collection is not written.
        /// </summary>
        public void UpdateBingId(IServiceProvider serviceProvider)
        {
            //**** System Zugriff
            var context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            var factory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            // Runs with null in place of a user id, unlike AreaExecute, which passes the caller's
            // id.
            var service = factory.CreateOrganizationService(null);

            XmlDocument xDoc = new XmlDocument();
            string cbiRequest = String.Empty;

            #region Query / Fetch

            if (context.InputParameters["Query"] is QueryExpression)
            {
                cbiRequest = GetCbiRequest((QueryExpression)context.InputParameters["Query"]);
            }
            else
            {
                xDoc.LoadXml(((FetchExpression)context.InputParameters["Query"]).Query);
                XmlElement rootNode = xDoc.DocumentElement;
                if (rootNode != null && rootNode.HasChildNodes)
                {
                    cbiRequest = GetCbiRequest(rootNode.ChildNodes);
                }
            }

            #endregion

            // This local collection later receives the configuration lookup. It is never assigned
            // to the output parameters.
            EntityCollection ReturnCollection = new EntityCollection();

            #region create Xdocument

            try
            {
                if (!String.IsNullOrEmpty(cbiRequest))
                {
                    xDoc.LoadXml(cbiRequest);
                }
            }
            catch (Exception ex)
            {
                TraceLog.Trace("PlugIn.UpdateBingId-ParseXML: " + ex.Message, 1, TracingCategories.Parameters);
                return;
            }

            #endregion

            // The request must carry a bingid element. Without one, the lookup yields null and
            // reading InnerText throws out of the method.
            string bingId = xDoc.SelectSingleNode("//bingid").InnerText;

            #region UpdateOrganizations

            // No filter is needed, because only the first organization row returned is used.
            string checkData = @"<fetch mapping='logical' version='1.0' >
	                            <entity name='organization'>
		                            <attribute name='bingmapsapikey' />
	                            </entity>
                            </fetch>";

            EntityCollection existingOrganizations = new EntityCollection();
            try
            {
                existingOrganizations = service.RetrieveMultiple(new FetchExpression(checkData));
            }
            catch (Exception ex)
            {
                TraceLog.Trace("Plugin.UpdateBingId-RetieveOrgs: " + ex.Message, 1, TracingCategories.Controllflow);
            }

            Entity organization = null;
            // A failed organization update removes the key from the in-memory entity. The check
            // below then falls through to storing the key in a configuration record.
            if (existingOrganizations.Entities.Count > 0)
            {
                organization = existingOrganizations.Entities[0];
                organization.Attributes["bingmapsapikey"] = bingId;
                try
                {
                    service.Update(organization);
                }
                catch (Exception ex)
                {
                    TraceLog.Trace("Plugin.UpdateBingId Bing Id konnte nicht in Organisation hinterlegt werden: " + ex.Message, 3, TracingCategories.Controllflow);
                    organization.Attributes.Remove("bingmapsapikey");
                }
            }

            #endregion

            // The configuration record is used when no organization row was read or when writing
            // the key to it failed.
            if (organization == null || !organization.Attributes.Contains("bingmapsapikey"))
            {
                #region GetBingConfig

                checkData = @"<fetch mapping='logical' version='1.0' >
	                    <entity name='donau_configuration'>
		                    <attribute name='donau_value_str' />
		                    <filter type='and' >
			                    <condition value='946410004' attribute='donau_application_opt' operator='eq' />
			                    <condition value='Bing Maps Id' attribute='donau_name' operator='eq' />
		                    </filter>
	                    </entity>
                    </fetch>";

                try
                {
                    ReturnCollection = service.RetrieveMultiple(new FetchExpression(checkData));
                }
                catch (Exception ex)
                {
                    TraceLog.Trace("Plugin.UpdateBingId-RetrieveBingIdConfig: " + ex.Message, 1, TracingCategories.Results);
                }

                #endregion

                #region ReturnCollection

                // An existing "Bing Maps Id" record is updated in place. Only the first match is
                // changed if several exist.
                if (ReturnCollection.Entities.Count > 0)
                {
                    Entity configuration = ReturnCollection.Entities[0];

                    configuration["donau_value_str"] = bingId;
                    try
                    {
                        service.Update(configuration);
                    }
                    catch (Exception ex)
                    {
                        TraceLog.Trace("Plugin.UpdateBingId-ConfigUpdate: " + ex.Message, 1, TracingCategories.Results);
                    }
                }
                else
                {
                    // A new record gets the same application option and name that the fetch above
                    // and GetBingId filter on, so later lookups find it.
                    Entity configuration = new Entity("donau_configuration");
                    OptionSetValue applicationConfig = new OptionSetValue();
                    applicationConfig.Value = 946410004;
                    configuration["donau_application_opt"] = applicationConfig;
                    configuration["donau_name"] = "Bing Maps Id";
                    configuration["donau_datatype_opt"] = new OptionSetValue(946410000);
                    configuration["donau_value_str"] = bingId;

                    try
                    {
                        service.Create(configuration);
                    }
                    catch (Exception ex)
                    {
                        TraceLog.Trace("Plugin.UpdateBingId-ConfigCreate: " + ex.Message, 1, TracingCategories.Results);
                    }
                }

                #endregion
            }

            // Loads the configuration into _config if it is not cached yet. If it is already
            // cached, GetConfig returns the cached record unchanged.
            _config = GetConfig(service);
        }

        #endregion

        #region CalculateLocation

        /// <summary>
        /// Geocodes one record named by entity and id in the request through Bing and returns its
        /// coordinates as JSON. When the request's update element is "yes", it also writes them to
        /// the record. A missing Bing key or an address Bing cannot resolve produces a JSON error
        /// with a message instead.
        /// </summary>
        public void CalculateLocation(IServiceProvider serviceProvider, ref Tools tool)
        {
            //**** System Zugriff
            var context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            var factory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            var service = factory.CreateOrganizationService(null);

            // The output is cleared before parsing, so an unparsable request returns an empty
            // collection.
            EntityCollection ReturnCollection = (EntityCollection)context.OutputParameters["BusinessEntityCollection"];
            ReturnCollection.Entities.Clear();

            XmlDocument xDoc = new XmlDocument();
            string cbiRequest = String.Empty;

            #region Query / Fetch

            if (context.InputParameters["Query"] is QueryExpression)
            {
                cbiRequest = GetCbiRequest((QueryExpression)context.InputParameters["Query"]);
            }
            else
            {
                xDoc.LoadXml(((FetchExpression)context.InputParameters["Query"]).Query);
                XmlElement rootNode = xDoc.DocumentElement;
                if (rootNode != null && rootNode.HasChildNodes)
                {
                    cbiRequest = GetCbiRequest(rootNode.ChildNodes);
                }
            }

            #endregion

            #region create Xdocument

            try
            {
                // There is no empty check here. An empty request makes LoadXml throw, and the
                // catch traces it and returns with the cleared output.
                xDoc.LoadXml(cbiRequest);
            }
            catch (Exception ex)
            {
                TraceLog.Trace("PlugIn.CalculateLocation-ParseXML: " + ex.Message, 1, TracingCategories.Parameters);
                return;
            }

            #endregion

            // Entity name and id arrive URL-escaped, e.g. "%7B…%7D" becomes "{…}", so they are
            // unescaped before use.
            string passEntity = Uri.UnescapeDataString(xDoc.SelectSingleNode("//entity").InnerText);
            string passEntityID = Uri.UnescapeDataString(xDoc.SelectSingleNode("//id").InnerText);

            // The key is checked before any record is read, so a missing key costs no retrieval.
            if (!String.IsNullOrEmpty(GetBingId(service)))
            {
                Entity passEntityConfig = GetConfig(service);
                List<string> passView = new List<string>();
                GeoAddress passEntityAttribute = GetGeoAttributes(passEntity, passEntityConfig, ref passView);

                //**** Der angefragte Datensatz mit den Rechten des Aufrufers
                var userService = factory.CreateOrganizationService(context.UserId);
                // The record is read with the caller's rights and all columns, so every configured
                // address field is present whatever names the configuration uses.
                Entity entityObject = userService.Retrieve(passEntity, new Guid(passEntityID), new ColumnSet(true));

                // Geocoding uses the service created with null for lookups such as picklist labels
                // and the Bing key.
                GeoLocation passGeo = GetLocationREST(entityObject, passEntityAttribute, service);

                if (!passGeo.Empty)
                {
                    // Writing back is opt-in: the update element must exist and unescape to
                    // exactly "yes"; any other value only returns the coordinates.
                    if (xDoc.SelectNodes("//update").Count > 0 && Uri.UnescapeDataString(xDoc.SelectSingleNode("//update").InnerText) == "yes")
                    {
                        Entity updateEntity = new Entity(passEntity);
                        // Activity entities are keyed by activityid, so the update entity sets the
                        // right primary key attribute.
                        string entityID = CheckActivity(passEntity) ? "activityid" : passEntity + "id";
                        updateEntity[entityID] = new Guid(passEntityID);
                        updateEntity[passEntityAttribute.geoLatitude] = passGeo.Latitude;
                        updateEntity[passEntityAttribute.geoLongitude] = passGeo.Longitude;
                        userService.Update(updateEntity);
                    }

                    Response returnData = new Response();
                    returnData.latitude = passGeo.Latitude.ToString();
                    returnData.longitude = passGeo.Longitude.ToString();
                    ReturnCollection.Entities.Add(new Entity("donau_configuration"));
                    ReturnCollection.Entities.First().Attributes.Add("donau_value_str", ResponseToJson(returnData));

                    TraceLog.Trace("PlugIn.CalculateLocation: Update erfolgreich", 3, TracingCategories.Parameters);
                }
                else
                {
                    // When geocoding fails, the address is read again only to build the error
                    // message shown to the user.
                    string street = GetAttributeValue(passEntityAttribute.geoStreetType, passEntityAttribute.geoStreet, entityObject, service);
                    string postalcode = GetAttributeValue(passEntityAttribute.geoPostalType, passEntityAttribute.geoPostal, entityObject, service);
                    string city = GetAttributeValue(passEntityAttribute.geoCityType, passEntityAttribute.geoCity, entityObject, service);
                    TraceLog.Trace("PlugIn.CalculateLocation: Adresse nicht gefunden", 1, TracingCategories.Parameters);

                    string passStreet = xDoc.SelectSingleNode("//street").InnerText;
                    string passEntity2 = xDoc.SelectSingleNode("//entity").InnerText;
                    string passEntityID2 = xDoc.SelectSingleNode("//id").InnerText;

                    Response returnData = new Response();
                    returnData.error = true;
                    returnData.message = "Adresse \"" + street + ", " + postalcode + " " + city + "\" wurde nicht gefunden";
                    ReturnCollection.Entities.Add(new Entity("donau_configuration"));
                    ReturnCollection.Entities.First().Attributes.Add("donau_value_str", ResponseToJson(returnData));

                    TraceLog.Trace("PlugIn.CalculateLocation: Adresse \"" + street + ", " + postalcode + " " + city + "\" wurde nicht gefunden. (" + passEntity2 + " - " + passStreet + " - " + passEntityID2 + ")", 3, TracingCategories.Parameters);
                    // Writes the collected trace so the failed lookup can be inspected.
                    tool.WriteTraceLog();
                }
            }
            else
            {
                // Without a Bing key no geocoding is attempted; the JSON error explains that none
                // is stored.
                Response returnData = new Response();
                returnData.error = true;
                returnData.message = "Im System ist keine Bing ID hinterlegt";
                ReturnCollection.Entities.Add(new Entity("donau_configuration"));
                ReturnCollection.Entities.First().Attributes.Add("donau_value_str", ResponseToJson(returnData));
            }
        }

        #endregion

        #region UpdateNavbars

        /// <summary>
        /// Reconciles plugin steps with the entity type codes listed in the request. Codes without
        /// a step get Create and Update steps, and steps of codes no longer listed are deleted.
        /// Errors are returned as a plain "[ERROR]" string in donau_value_str, not as JSON. A
        /// successful run leaves the output collection as the platform returned it.
        /// </summary>
        public void UpdateNavbars(IServiceProvider serviceProvider)
        {
            //**** System Zugriff
            var context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            var factory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            var service = factory.CreateOrganizationService(null);
            var tracingService = (ITracingService)serviceProvider.GetService(typeof(ITracingService));

            XmlDocument xDoc = new XmlDocument();
            string cbiRequest = String.Empty;

            #region Query / Fetch
            tracingService.Trace("Torvarix.Crm.BingMapsInterface.PlugIn.Helper --> Query wirde geprüft ob sie eine Query ist");
            // The same dual input as the other entry points, but with FetchXML the request is
            // located by GetExecuteRequest instead of GetCbiRequest.
            if (context.InputParameters["Query"] is QueryExpression)
            {
                tracingService.Trace("Torvarix.Crm.BingMapsInterface.PlugIn.Helper --> Query wurde geprüft und ist eine Query");
                cbiRequest = GetCbiRequest((QueryExpression)context.InputParameters["Query"]);
                tracingService.Trace("Torvarix.Crm.BingMapsInterface.PlugIn.Helper --> Query" + cbiRequest);
            }
            else
            {
                tracingService.Trace("Torvarix.Crm.BingMapsInterface.PlugIn.Helper --> Ist keine query gewesen und eine Xml wird versucht zu laden ");
                xDoc.LoadXml(((FetchExpression)context.InputParameters["Query"]).Query);
                XmlElement rootNode = xDoc.DocumentElement;
                if (rootNode != null && rootNode.HasChildNodes)
                {
                    tracingService.Trace("Torvarix.Crm.BingMapsInterface.PlugIn.Helper --> Ist eine Xml wurde festgestellt ");
                    // GetExecuteRequest matches an attribute whose value contains "execute" rather
                    // than "<cbirequest>".
                    cbiRequest = GetExecuteRequest(rootNode.ChildNodes);
                    tracingService.Trace("Xml : " + cbiRequest);
                }
            }

            #endregion

            #region create Xdocument

            try
            {
                tracingService.Trace("Torvarix.Crm.BingMapsInterface.PlugIn.Helper --> Xml wird geprüft ob sie leer ist ");
                // An empty request skips the load and leaves xDoc holding the incoming FetchXML,
                // whose entity nodes are then read below.
                if (!string.IsNullOrEmpty(cbiRequest))
                {
                    tracingService.Trace("Torvarix.Crm.BingMapsInterface.PlugIn.Helper --> xDoc.LoadXml(cbirequest)");
            
                    xDoc.LoadXml(cbiRequest);
                }
                
            }
            catch (Exception ex)
            {
                
                // A parse error replaces the output with one "[ERROR]" record and stops before any
                // step changes.
                var returnCollection = (EntityCollection)context.OutputParameters["BusinessEntityCollection"];
                returnCollection.Entities.Clear();
                var data = new Entity("donau_configuration");
                data.Attributes.Add("donau_value_str", "[ERROR]" + ex.Message);
                returnCollection.Entities.Add(data);
                tracingService.Trace("Torvarix.Crm.BingMapsInterface.PlugIn.Helper --> Fehler aufgetreten bei PlugIn.UpdateNavbars-ParseXML"+ ex.Message);
                TraceLog.Trace("PlugIn.UpdateNavbars-ParseXML: " + ex.Message, 1, TracingCategories.Parameters);
                return;
            }

            #endregion

            List<string> strEntity = new List<string>();

            // Each entity element's InnerXml is taken as one type code, e.g. <entity>1</entity>
            // gives "1". Duplicates are kept out so each code is handled once.
            foreach (XmlNode entityNode in xDoc.SelectNodes("//entity"))
            {
                tracingService.Trace("Torvarix.Crm.BingMapsInterface.PlugIn.Helper --> xDoc.SelectNodes(//entity) " + entityNode.InnerXml);
               
                if (!strEntity.Contains(entityNode.InnerXml))
                {
                    strEntity.Add(entityNode.InnerXml);
                }
            }

            // The resolved names are only checked for failures. A failed lookup comes back
            // prefixed with "#" and is traced.
            List<string> logicalNames = GetEntityLogicalNames(strEntity, service);
            tracingService.Trace("Torvarix.Crm.BingMapsInterface.PlugIn.Helper --> " + logicalNames.Count + " LogicalNames übersetzt");

            foreach (string logicalName in logicalNames)
            {
                if (logicalName.StartsWith("#"))
                {
                    tracingService.Trace("Torvarix.Crm.BingMapsInterface.PlugIn.Helper --> Fehler beim auslesen von LogicalName: "+ logicalName);
                }
            }

            // Codes of customizable forms outside the requested list whose form XML references
            // map.htm.
            List<string> navbarEntityCodes = GetExNavbarEntityCodes(strEntity, service);
            tracingService.Trace("Torvarix.Crm.BingMapsInterface.PlugIn.Helper --> " + navbarEntityCodes.Count + " ObjectTypeCodes abgerufen");

            #region RetrieveForms

            string requestForms = "<fetch mapping='logical' version='1.0' >" +
                                  @"<entity name='systemform'>
		                                <attribute name='objecttypecode' />
		                                <attribute name='formxml' />
		                                <filter type='and' >
			                                <condition value='2' attribute='type' operator='eq' />
											<condition attribute='iscustomizable' operator='eq' value='true' />";

            requestForms += "</filter>" +
                            "</entity>" +
                            "</fetch>";

            EntityCollection RetrieveForms = new EntityCollection();
            EntityCollection retrieveSteps = new EntityCollection();
            try
            {
                RetrieveForms = service.RetrieveMultiple(new FetchExpression(requestForms));
                // All existing steps of the three plugin types, each carrying its class and entity
                // code as aliased values. This snapshot is used for both the create and the delete
                // decisions.
                retrieveSteps = RetrieveBingSteps(service);
            }
            catch (Exception ex)
            {
                var returnCollection = (EntityCollection) context.OutputParameters["BusinessEntityCollection"];
                returnCollection.Entities.Clear();
                var data = new Entity("donau_configuration");
                data.Attributes.Add("donau_value_str", "[ERROR]" + ex.Message);
                returnCollection.Entities.Add(data);
                tracingService.Trace("Torvarix.Crm.BingMapsInterface.PlugIn.Helper --> PlugIn.UpdateNavbars-RetrieveForms&Steps:" + ex.Message);
                TraceLog.Trace("PlugIn.UpdateNavbars-RetrieveForms&Steps: " + ex.Message, 1, TracingCategories.Parameters);
                return;
            }

            #endregion

            XElement imNavbars = GetNavbarItemXml();

            tracingService.Trace("Torvarix.Crm.BingMapsInterface.PlugIn.Helper --> ExecuteMultipleRequest updateForms wird definiert");

            //Liste von objecttypecodes
            List<string> arrNewStepsId = new List<string>();
            List<string> delStepTypeCodes = new List<string>();
            List<string> arrUsedEntities = new List<string>();

            tracingService.Trace("Torvarix.Crm.BingMapsInterface.PlugIn.Helper --> Anzahl Entitäten "+ RetrieveForms.Entities.Count());

            #region create bing steps

            try
            {
                // A listed code gets new steps unless some existing step for the same code belongs
                // to a class other than LockModifiedOn. Example: a code that has only a
                // LockModifiedOn step still gets new steps.
                foreach (string newStep in strEntity)
                {
                    if (retrieveSteps.Entities.Where(entity =>
                        {
                            // The filter's primary entity may come back as a logical name instead
                            // of a number. Such values are converted through metadata, and a
                            // failed conversion gives 0, which matches no listed code.
                            string stepTypeCode = ((AliasedValue)entity.Attributes["objecttypecode"]).Value.ToString();
                            int typeCode = 0;
                            if (!int.TryParse(stepTypeCode, out typeCode))
                            {
                                typeCode = GetObjectTypeCode(stepTypeCode, service);
                            }

                            // A missing class alias is treated like a class other than
                            // LockModifiedOn, so such a step blocks creation.
                            var stepClassNameValue = (AliasedValue)entity.Attributes["class"];
                            return typeCode.ToString() == newStep
                                   && (stepClassNameValue == null || stepClassNameValue.Value.ToString() != "Torvarix.Crm.BingMapsInterface.PlugIn.LockModifiedOn");
                        }).Any())
                    {
                        continue;
                    }
                    arrNewStepsId.Add(newStep);
                }

                // Collects the codes of existing steps that are no longer in the request.
                foreach (Entity existingStep in retrieveSteps.Entities)
                {
                    var objTypeCodeAliasedValue =
                        (AliasedValue) existingStep.Attributes["objecttypecode"];
                    var objTypeCode = objTypeCodeAliasedValue.Value.ToString();
                    // Non-numeric codes are resolved to numbers first so they compare with the
                    // numeric strings from the request.
                    if (!int.TryParse(objTypeCode, out _))
                    {
                        objTypeCode = GetObjectTypeCode(objTypeCode, service).ToString();
                    }

					// The code is skipped when the request lists it or, while the request list is
					// not empty, when it is already queued for deletion. This keeps the delete
					// list free of duplicates.
					if (strEntity.Where(code => code == objTypeCode || delStepTypeCodes.Contains(objTypeCode)).Any())
                    {
                        continue;
                    }

                    delStepTypeCodes.Add(objTypeCode);
                }

                // Creation runs before deletion. Both use the same step snapshot taken above, so
                // steps created here are not in it.
                if (arrNewStepsId.Count > 0)
                {
                    CreateBingSteps(arrNewStepsId, retrieveSteps, service);
                }

                // Deletion removes every step of the queued codes, LockModifiedOn steps included.
                if (delStepTypeCodes.Count > 0)
                {
                    DeleteBingSteps(delStepTypeCodes, retrieveSteps, service);
                }
            }
            catch (Exception ex)
            {
                // A failure in either phase replaces the output with an "[ERROR]" record. Steps
                // created or deleted before the failure stay as they are.
                var returnCollection = (EntityCollection)context.OutputParameters["BusinessEntityCollection"];
                returnCollection.Entities.Clear();
                var data = new Entity("donau_configuration");
                data.Attributes.Add("donau_value_str", "[ERROR]" + ex.Message);
                returnCollection.Entities.Add(data);
                tracingService.Trace("Torvarix.Crm.BingMapsInterface.PlugIn.Helper --> Fehler während Step-Verwaltung "+ ex.Message);
                TraceLog.Trace("PlugIn.UpdateNavbars-Steps: " + ex.Message, 1, TracingCategories.Parameters);
            }

            #endregion
        }

        #endregion

        #region UpdateEntityData

        /// <summary>
        /// Starts a background geocoding run per configured entity through RunUpdate. With no
        /// stored configuration text, it uses the built-in defaults for account and lead.
        /// </summary>
        public void UpdateEntityData(IServiceProvider serviceProvider)
        {
            //**** System Zugriff
            var context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            var factory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            var service = factory.CreateOrganizationService(null);

            // GetConfig creates a default record when none exists, so a null here comes only from
            // a failed query.
            Entity configEntity = GetConfig(service);

            // Each child of FieldDefinition names an entity. With the default XML these are
            // systemuser, site, account, lead and contact.
            if (configEntity != null && configEntity.Attributes.Contains("donau_value_str"))
            {
                XmlDocument xmlConfigDocument = new XmlDocument();
                xmlConfigDocument.LoadXml(configEntity.Attributes["donau_value_str"].ToString());
                XmlNode xmlDefinition = xmlConfigDocument.SelectSingleNode("//FieldDefinition");

                if (xmlDefinition != null && xmlDefinition.HasChildNodes)
                {
                    foreach (XmlNode childNode in xmlDefinition.ChildNodes)
                    {
                        string entityName = childNode.Name;
                        List<string> geoView = new List<string>();
                        GeoAddress geoAddress = GetGeoAttributes(entityName, configEntity, ref geoView);

                        RunUpdate(childNode.Name, geoAddress, service);
                    }
                }
            }
            else
            {
                // Fallback when no configuration text is available. GetGeoAttributes then returns
                // its default field names for these two entities.
                List<string> geoView = new List<string>();
                GeoAddress geoAccountAddress = GetGeoAttributes("account", configEntity, ref geoView);
                RunUpdate("account", geoAccountAddress, service);

                geoView = new List<string>();
                GeoAddress geoLeadAddress = GetGeoAttributes("lead", configEntity, ref geoView);
                RunUpdate("lead", geoLeadAddress, service);
            }
        }

        #endregion

        #region UpdateLocationPage

        /// <summary>
        /// Geocodes one page of ten records of one entity and writes their coordinates with the
        /// caller's rights. RunUpdate issues requests of exactly this form, one per page, carrying
        /// the entity and page number.
        /// </summary>
        public void UpdateLocationPage(IServiceProvider serviceProvider)
        {
            //**** System Zugriff
            var context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            var factory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            var service = factory.CreateOrganizationService(null);

            XmlDocument xDoc = new XmlDocument();
            string cbiRequest = String.Empty;

            #region Query / Fetch

            if (context.InputParameters["Query"] is QueryExpression)
            {
                cbiRequest = GetCbiRequest((QueryExpression)context.InputParameters["Query"]);
            }
            else
            {
                xDoc.LoadXml(((FetchExpression)context.InputParameters["Query"]).Query);
                XmlElement rootNode = xDoc.DocumentElement;
                if (rootNode != null && rootNode.HasChildNodes)
                {
                    cbiRequest = GetCbiRequest(rootNode.ChildNodes);
                }
            }

            #endregion

            #region create Xdocument

            try
            {
                // An empty request makes LoadXml throw. The catch only traces it, so nothing is
                // updated.
                xDoc.LoadXml(cbiRequest);
            }
            catch (Exception ex)
            {
                TraceLog.Trace("PlugIn.UpdateLocationPage-ParseXML: " + ex.Message, 1, TracingCategories.Parameters);
                return;
            }

            #endregion

            // The entity and page elements are required. A missing one makes the lookup null and
            // the access throws out of the method.
            string strEntity = xDoc.SelectSingleNode("//entity").InnerText;
            // Pages are counted from 1, matching the loop in RunUpdate.
            int iPage = int.Parse(xDoc.SelectSingleNode("//page").InnerText);

            Entity configEntity = GetConfig(service);
            List<string> geoView = new List<string>();
            GeoAddress geoAddress = GetGeoAttributes(strEntity, configEntity, ref geoView);

            // Only the configured name and address columns are requested; the coordinates are
            // computed, not read.
            QueryExpression query = new QueryExpression
            {
                EntityName = strEntity,
                ColumnSet = new ColumnSet(geoAddress.geoName, geoAddress.geoStreet, geoAddress.geoPostal, geoAddress.geoCity, geoAddress.geoCountry),
                Criteria = new FilterExpression()
            };

            // Ten records per page, the same size RunUpdate uses to compute the page count, so its
            // pages cover every record.
            int pageSize = 10;
            // A stable order is needed so page n means the same records across separate requests.
            // Records with equal city values can still change places between pages.
            query.AddOrder(geoAddress.geoCity, OrderType.Descending);
            query.PageInfo = new PagingInfo();
            query.PageInfo.Count = pageSize;
            query.PageInfo.PageNumber = iPage;
            // Without a cookie the platform pages by page number alone, which allows any page to
            // be requested directly.
            query.PageInfo.PagingCookie = null;
            //**** Die angefragten Datensätze mit den Rechten des Aufrufers
            var userService = factory.CreateOrganizationService(context.UserId);
            // Read with the caller's rights, so records the caller cannot see are neither read nor
            // updated.
            EntityCollection col = userService.RetrieveMultiple(query);

            if (col.Entities.Count > 0)
            {
                // The key is checked once per page; without one the whole page is skipped and
                // traced.
                if (!String.IsNullOrEmpty(GetBingId(service)))
                {
                    foreach (Entity passEntity in col.Entities)
                    {
                        // Primary key name by the activity rule, e.g. "lead" → "leadid".
                        string entityID = CheckActivity(strEntity) ? "activityid" : strEntity + "id";
                        string passEntityID = passEntity.Attributes.Contains(entityID) ? passEntity.Attributes[entityID].ToString() : "";
                        string passName = passEntity.Attributes.Contains(geoAddress.geoName) ? passEntity.Attributes[geoAddress.geoName].ToString() : "";

                        // Each record has its own try, so a failed geocode or update is traced and
                        // the loop continues with the next record.
                        try
                        {
                            GeoLocation passGeo = GetLocationREST(passEntity, geoAddress, service);
                            if (!passGeo.Empty)
                            {
                                Entity updateEntity = new Entity(strEntity);
                                updateEntity[entityID] = new Guid(passEntityID);
                                updateEntity[geoAddress.geoLatitude] = passGeo.Latitude;
                                updateEntity[geoAddress.geoLongitude] = passGeo.Longitude;
                                userService.Update(updateEntity);

                                TraceLog.Trace("PlugIn.UpdateLocationPage-UpdateEntityData: Update erfolgreich (" + passName + " - " + passEntityID + ")", 3, TracingCategories.Parameters);
                            }
                        }
                        catch (Exception ex)
                        {
                            TraceLog.Trace("PlugIn.UpdateLocationPage-UpdateEntityData: (" + passName + " - " + passEntityID + ") " + ex.Message, 1, TracingCategories.Parameters);
                        }
                    }
                }
                else
                {
                    TraceLog.Trace("PlugIn.UpdateLocationPage-UpdateEntityData: Es konnte keine Bing Id gefunden werden.", 1, TracingCategories.Controllflow);
                }
            }
        }

        #endregion

        #endregion

        #region CustomActionMethods

        #region RunUpdate

        /// <summary>
        /// Prepares a bulk geocoding run for one entity. It registers a LockModifiedOn step on
        /// Update with a pre-image on the coordinate fields, counts the records, then issues one
        /// query per page of ten whose condition value carries a RunLocationUpdate request. Nothing
        /// happens if the entity is unknown or the step or image cannot be created.
        /// </summary>
        public void RunUpdate(string entityName, GeoAddress address, IOrganizationService service)
        {
            // 0 is what GetObjectTypeCode returns on failure, so an unknown entity ends the run
            // here.
            int entityCode = GetObjectTypeCode(entityName, service);
            if (entityCode == 0)
            {
                return;
            }

            // The lock step must exist before the run; it is registered on the coordinate fields
            // that the page updates will write.
            Guid preImage = CreateLockModifiedOnStep(entityCode, address, service);
            // The pre-image is created only for a step that exists; an empty id on either means no
            // run.
            Guid image = preImage != Guid.Empty ? CreateImage(preImage, "PreImage", "Target", 0, address, service) : Guid.Empty;

            if (image != Guid.Empty)
            {
                string checkData = @"<fetch mapping='logical' version='1.0' >
	                                    <entity name='donau_configuration'>
		                                    <attribute name='donau_name' />
		                                    <attribute name='donau_application_opt' />
		                                    <attribute name='donau_value_str' />
		                                    <filter type='and' >
			                                    <condition value='946410004' attribute='donau_application_opt' operator='eq' />
			                                    <condition value='Bing Maps Update' attribute='donau_name' operator='eq' />
		                                    </filter>
	                                    </entity>
                                    </fetch>";

                EntityCollection Collection = new EntityCollection();
                // Primary key used as the count column, chosen by the activity rule.
                string entityID = CheckActivity(entityName) ? "activityid" : entityName + "id"; // problem activtites

                // Start - Entitäten zählen
                checkData = "<fetch aggregate='true' mapping='logical' version='1.0' >" +
                            "<entity name='" + entityName + "'>" +
                            "<attribute alias='recordCount' aggregate='count' name='" + entityID + "' />" +
                            "</entity>" +
                            "</fetch>";

                try
                {
                    // A failed count is traced and leaves Collection empty, so no pages are
                    // issued.
                    Collection = service.RetrieveMultiple(new FetchExpression(checkData));
                }
                catch (Exception ex)
                {
                    TraceLog.Trace("PlugIn.RunUpdate-CountData: " + ex.Message, 1, TracingCategories.Results);
                }

                // An aggregate fetch returns one row holding the count under the alias
                // recordCount.
                if (Collection.Entities.Count > 0)
                {
                    int pageSize = 10; //default CRM
                    // Ceiling division: 23 records give 23/10 = 2 with remainder 3, so 3 pages; 20
                    // records give exactly 2 pages.
                    int recordCount = (int)((AliasedValue)Collection.Entities[0].Attributes["recordCount"]).Value;
                    int pageCount = recordCount / pageSize;
                    if ((recordCount % pageSize) > 0)
                    {
                        pageCount++;
                    }

                    // Pages run from 1 to pageCount inclusive, the same numbering
                    // UpdateLocationPage passes to PageInfo.
                    for (int iPage = 1; iPage <= pageCount; iPage++)
                    {
                        // The request is embedded as an escaped string in the condition value.
                        // Once the fetch is parsed, the attribute value contains "<cbirequest>",
                        // which GetCbiRequest finds.
                        checkData = "<fetch mapping='logical' version='1.0' >" +
                                    "<entity name='donau_configuration'>" +
                                    "<attribute name='donau_application_optname' />" +
                                    "<filter >" +
                                    "<condition value='&lt;cbirequest&gt;&lt;requesttype&gt;RunLocationUpdate&lt;/requesttype&gt;&lt;entity&gt;" + entityName + "&lt;/entity&gt;&lt;page&gt;" + iPage.ToString() + "&lt;/page&gt;&lt;/cbirequest&gt;' attribute='donau_application_optname' operator='eq' />" +
                                    "</filter>" +
                                    "</entity>" +
                                    "</fetch>";
                        // The result is discarded; the query is issued only so the request reaches
                        // the handler that processes this page.
                        service.RetrieveMultiple(new FetchExpression(checkData));
                    }
                }
            }
        }

        #endregion

        #region GetEntityNameXml

        /// <summary>
        /// Walks up from any node to the nearest ancestor named "entity" (compared in lower case)
        /// and returns the lower-cased value of its first descendant named "Name". Returns null
        /// when no such ancestor or descendant exists.
        /// </summary>
        public static string GetEntityNameXml(XElement node)
        {
            // An entity element without a Name descendant ends the search with null; it does not
            // continue to higher ancestors.
            if (node.Name.LocalName.ToLower() == "entity")
            {
                IEnumerable<XElement> nav = node.Descendants(XName.Get("Name"));
                if (nav.Count() > 0)
                {
                    return nav.First().Value.ToLower();
                }
            }
            else if (node.Parent != null)
            {
                // Recurses upward one parent at a time; the document root has no parent, which
                // ends the walk.
                return GetEntityNameXml(node.Parent);
            }

            return null;
        }

        #endregion

        #region GetNavbarItemXml

        /// <summary>
        /// Builds a navigation bar item pointing at the map web resource, with German (1031) and
        /// English (1033) titles. Each call creates a fresh Guid in the Id, so two calls never
        /// produce the same id.
        /// </summary>
        public static XElement GetNavbarItemXml()
        {
            return new XElement("NavBarItem",
                new XAttribute("Icon", "$webresource:donau_/bingmaps/img/donau_bingmaps.png"),
                new XAttribute("Url", "$webresource:donau_/bingmaps/map.htm"),
                new XAttribute("Id", "navLink{" + Guid.NewGuid() + "}"),
                new XAttribute("Area", "Info"),
                new XAttribute("Sequence", "10000"),
                new XElement("Titles",
                    new XElement("Title",
                        new XAttribute("LCID", "1031"),
                        new XAttribute("Text", "Bing")
                    ),
                    new XElement("Title",
                        new XAttribute("LCID", "1033"),
                        new XAttribute("Text", "Bing")
                    )
                )
            );
        }

        #endregion

        #region GetCustomizationSolution

        /// <summary>
        /// Returns the id of the solution with the fixed unique name. If it does not exist, the
        /// solution is created under the publisher returned by GetPublisher, which may create that
        /// publisher first.
        /// </summary>
        public static Guid GetCustomizationSolution(IOrganizationService service)
        {
            const string getSolution = "<fetch mapping='logical' version='1.0' >" +
                                       "<entity name='solution'>" +
                                       "<attribute name='solutionid' />" +
                                       "<filter >" +
                                       "<condition value='" + SolutionUniqueName + "' attribute='uniquename' operator='eq' />" +
                                       "</filter>" +
                                       "</entity>" +
                                       "</fetch>";

            var collection = service.RetrieveMultiple(new FetchExpression(getSolution));

            // Only the first match is used; unique names make a second match unlikely.
            if (collection.Entities.Count > 0)
            {
                return (Guid)collection.Entities[0].Attributes["solutionid"];
            }

            // Creating a solution needs a publisher reference, so the publisher lookup or creation
            // happens before this create.
            var customization = new Entity("solution");
            customization["publisherid"] = new EntityReference("publisher", GetPublisher(service));
            customization["uniquename"] = SolutionUniqueName;
            customization["friendlyname"] = SolutionFriendlyName;
            customization["version"] = CustomizationVersion;
            return service.Create(customization);
        }

        #endregion

        #region GetPublisher

        /// <summary>
        /// Returns the id of the publisher with the fixed unique name, creating it with the prefix
        /// and option value prefix constants when missing.
        /// </summary>
        public static Guid GetPublisher(IOrganizationService service)
        {
            const string getPublisher = "<fetch mapping='logical' version='1.0' >" +
                                        "<entity name='publisher'>" +
                                        "<attribute name='publisherid' />" +
                                        "<filter >" +
                                        "<condition value='" + PublisherUniqueName + "' attribute='uniquename' operator='eq' />" +
                                        "</filter>" +
                                        "</entity>" +
                                        "</fetch>";

            var collection = service.RetrieveMultiple(new FetchExpression(getPublisher));

            if (collection.Entities.Count > 0)
            {
                return (Guid)collection.Entities[0].Attributes["publisherid"];
            }

            // A new publisher gets the constants declared at the top of the class.
            var publisher = new Entity("publisher");
            publisher["customizationoptionvalueprefix"] = CustomizationValuePrefix;
            publisher["customizationprefix"] = CustomizationPrefix;
            publisher["friendlyname"] = PublisherFriendlyName;
            publisher["uniquename"] = PublisherUniqueName;
            publisher["versionnumber"] = CustomizationVersion;
            return service.Create(publisher);
        }

        #endregion

        #endregion

        #region Helper Methods

        #region RetrieveBingSteps

        /// <summary>
        /// Lists processing steps whose plugin type is Location, LockModifiedOn or PlugIn. The type
        /// name comes back under the alias "class" and the filter's primary entity under
        /// "objecttypecode", both as AliasedValue; callers cast them that way.
        /// </summary>
        public EntityCollection RetrieveBingSteps(IOrganizationService service)
        {
            string stepData = @"<fetch mapping='logical' version='1.0' >                                
                                    <entity name='sdkmessageprocessingstep'>                                        
                                        <attribute name='sdkmessageprocessingstepid' />
                                        <attribute name='name' />                                
                                        <link-entity from='plugintypeid' to='plugintypeid' name='plugintype'>
                                            <attribute alias='class' name='name' />                               
                                            <filter type='or' >
                                                <condition value='Torvarix.Crm.BingMapsInterface.PlugIn.Location' attribute='name' operator='eq' />                                
                                                <condition value='Torvarix.Crm.BingMapsInterface.PlugIn.LockModifiedOn' attribute='name' operator='eq' />                                                
                                                <condition value='Torvarix.Crm.BingMapsInterface.PlugIn.PlugIn' attribute='name' operator='eq' />                                
                                            </filter>                                
                                        </link-entity>                                
                                        <link-entity from='sdkmessagefilterid' to='sdkmessagefilterid' name='sdkmessagefilter'>                                                                
                                            <attribute alias='objecttypecode' name='primaryobjecttypecode' />
		                                </link-entity>                                
	                                </entity>                                
                                </fetch>";

            // A single RetrieveMultiple, so at most one page of steps comes back.
            return service.RetrieveMultiple(new FetchExpression(stepData));
        }

        #endregion

        #region GetExNavbarEntityCodes

        /// <summary>
        /// Methode um die entitaeten des aktuellen navbar feststellen zu koennen
        /// </summary>
        /// <param name="codes"></param>
        /// <param name="service"></param>
        /// <returns></returns>
        public static List<string> GetExNavbarEntityCodes(List<string> codes, IOrganizationService service)
        {
            // Collects, once each, the type codes of customizable forms whose form XML contains
            // the map web resource path, leaving out the codes passed in. An empty list adds no
            // exclusion.
            string retrieveData = @"<fetch mapping='logical' version='1.0' >
	                                <entity name='systemform'>
		                                <attribute name='objecttypecode' />
		                                <attribute name='formxml' />
		                                <filter type='and' >
			                                <condition value='2' attribute='type' operator='eq' />
											<condition value='1' attribute='iscustomizable' operator='eq' />";

            // The not-in condition is added only for a non-empty list, because an empty value list
            // would not form a valid condition.
            if (codes.Count > 0)
            {
                retrieveData += "<condition attribute='objecttypecode' operator='not-in' >";
                foreach (string item in codes)
                {
                    retrieveData += "<value>" + item + "</value>";
                }

                retrieveData += "</condition>";
            }

            retrieveData += "</filter>" +
                            "</entity>" +
                            "</fetch>";

            EntityCollection Collection = service.RetrieveMultiple(new FetchExpression(retrieveData));

            List<string> returnData = new List<string>();

            // The code is taken as the attribute's string form, so it matches whatever the
            // platform returns for objecttypecode.
            foreach (Entity entity in Collection.Entities)
            {
                string formXml = (string)entity.Attributes["formxml"];
                string entityCode = entity.Attributes["objecttypecode"].ToString();
                // A plain substring test: any form whose XML mentions the path counts, wherever
                // the reference sits.
                if (formXml.Contains("donau_/bingmaps/map.htm") && !returnData.Contains(entityCode))
                {
                    returnData.Add(entityCode);
                }
            }


            return returnData;
        }

        #endregion

        #region CreatingCollection

        /// <summary>
        /// Registers Location plugin steps on Create and Update for each given entity code. It
        /// skips codes that already have a step of another class than LockModifiedOn, and it
        /// attaches an image of the address fields to each new step. Failures per step are traced
        /// and the loop continues.
        /// </summary>
        public void CreateBingSteps(List<string> objectTypeCodes, EntityCollection existingSteps, IOrganizationService service)
        {
            List<Guid> returnGuids = new List<Guid>();

            #region retrieve/create pluginassebly

            // The handler is the Location plugin type; without it no step is created.
            string checkData = @"<fetch mapping='logical' version='1.0' >
	                                <entity name='plugintype'>
		                                <attribute name='name' />
		                                <attribute name='plugintypeid' />
		                                <filter type='and' >
			                                <condition value='Torvarix.Crm.BingMapsInterface.PlugIn.Location' attribute='name' operator='eq' />
		                                </filter>
	                                </entity>
                                </fetch>";

            EntityCollection plugin_assembly = service.RetrieveMultiple(new FetchExpression(checkData));

            #endregion

            #region retrieve filter entities

            // Builds the value list for the "in" condition. Callers pass at least one code, so the
            // list is never empty here.
            string codeCondition = string.Empty;
            foreach (string objectTypeCode in objectTypeCodes)
            {
                codeCondition += "<value>" + objectTypeCode + "</value>";
            }

            // One filter per entity and message. Each code normally yields two rows, Create and
            // Update, each handled separately below.
            checkData = @"<fetch mapping='logical' version='1.0' >
	                        <entity name='sdkmessagefilter'>
		                        <attribute name='sdkmessagefilterid' />
		                        <attribute name='primaryobjecttypecode' />
		                        <filter type='and' >
			                        <condition attribute='primaryobjecttypecode' operator='in' >" + codeCondition + @"</condition>
		                        </filter>
		                        <link-entity from='sdkmessageid' to='sdkmessageid' name='sdkmessage'>
			                        <attribute name='name' />
			                        <attribute name='sdkmessageid' />
			                        <filter type='or' >
				                        <condition value='Create' attribute='name' operator='eq' />
                                        <condition value='Update' attribute='name' operator='eq' />
			                        </filter>
		                        </link-entity>
	                        </entity>
                        </fetch>";

            EntityCollection sdkFilterMessages = service.RetrieveMultiple(new FetchExpression(checkData));

            #endregion

            // Both lookups must return something; otherwise the method ends without creating
            // anything.
            if (plugin_assembly.Entities.Count >= 1 && sdkFilterMessages.Entities.Count >= 1)
            {
                var pluginAssembly = plugin_assembly.Entities.First();

                foreach (Entity sdkFilterMessage in sdkFilterMessages.Entities)
                {
                    // The same rule as in UpdateNavbars: an existing step of a class other than
                    // LockModifiedOn for this entity means no new step.
                    if (existingSteps.Entities.Where(entity =>
                        {
                            var bingStepTypeCodeValue = (AliasedValue)entity.Attributes["objecttypecode"];
                            var bingStepClassNameValue = (AliasedValue)entity.Attributes["class"];
    
                            return bingStepTypeCodeValue != null && bingStepTypeCodeValue.Value.ToString() == sdkFilterMessage.Attributes["primaryobjecttypecode"].ToString()
                                   && (bingStepClassNameValue == null || bingStepClassNameValue.Value.ToString() != "Torvarix.Crm.BingMapsInterface.PlugIn.LockModifiedOn");
                        }).Any())
                    {
                        continue;
                    }

                    // The linked message columns are read under the key "sdkmessage1.name".
                    var sdkMessageName = (string)((AliasedValue)sdkFilterMessage["sdkmessage1.name"]).Value;

                    #region CreateStep

                    Entity newStep = new Entity("sdkmessageprocessingstep");
                    newStep["configuration"] = null;
                    // The event handler and the plugin type both reference the same Location
                    // plugin type.
                    newStep["eventhandler"] = new EntityReference("plugintype", (Guid)pluginAssembly["plugintypeid"]);
                    // Example name: "BingMapsPlugin.BingMaps: Update of account".
                    newStep["name"] = "BingMapsPlugin.BingMaps: " + sdkMessageName + " of " + sdkFilterMessage["primaryobjecttypecode"];
                    OptionSetValue mode = new OptionSetValue();
                    // Mode 1 is asynchronous, which matches asyncautodelete set below; stage 40 is
                    // post-operation.
                    mode.Value = 1;
                    newStep["mode"] = mode;
                    newStep["rank"] = 1;
                    EntityReference plugintype_id = new EntityReference();
                    plugintype_id.LogicalName = "plugintype";
                    plugintype_id.Id = (Guid)pluginAssembly["plugintypeid"];
                    newStep["plugintypeid"] = plugintype_id;
                    EntityReference sdkmessage = new EntityReference();
                    sdkmessage.LogicalName = "sdkmessage";
                    sdkmessage.Id = (Guid)((AliasedValue)sdkFilterMessage["sdkmessage1.sdkmessageid"]).Value;
                    newStep["sdkmessageid"] = sdkmessage;
                    EntityReference entityReference = new EntityReference();
                    entityReference.LogicalName = "sdkmessagefilter";
                    entityReference.Id = (Guid)sdkFilterMessage["sdkmessagefilterid"];
                    newStep["sdkmessagefilterid"] = entityReference;
                    newStep["impersonatinguserid"] = null;
                    OptionSetValue stage = new OptionSetValue();
                    stage.Value = 40;
                    newStep["stage"] = stage;
                    OptionSetValue supporteddeployment = new OptionSetValue();
                    supporteddeployment.Value = 0;
                    newStep["supporteddeployment"] = supporteddeployment;

                    Entity configEntity = GetConfig(service);
                    List<string> geoView = new List<string>();
                    // The filter's primary entity is a logical name string here, so the field
                    // configuration is looked up by name.
                    GeoAddress geoAttribute = GetGeoAttributes((string)sdkFilterMessage["primaryobjecttypecode"], configEntity, ref geoView);

                    // Update steps fire only when a configured address field changes. Create steps
                    // get no filtering attributes.
                    if (sdkMessageName.ToLower() == "update")
                    {
                        newStep["filteringattributes"] = geoAttribute.geoStreet + "," +
                                                         geoAttribute.geoPostal + "," +
                                                         geoAttribute.geoCity + "," +
                                                         geoAttribute.geoCountry;
                    }
                    else
                    {
                        newStep["filteringattributes"] = "";
                    }

                    // Finished asynchronous jobs of this step are deleted automatically.
                    newStep["asyncautodelete"] = true;
                    newStep["description"] = "";

                    try
                    {
                        Guid step_id = service.Create(newStep);

                        // Update steps get an image of type 2 on Target; Create steps get type 1
                        // on Id. Both cover the address fields, because CreateImage lists them for
                        // every type other than 0.
                        if (sdkMessageName.ToLower() != "create")
                        {
                            CreateImage(step_id, "Image", "Target", 2, geoAttribute, service);
                        }
                        else
                        {
                            CreateImage(step_id, "Image", "Id", 1, geoAttribute, service);
                        }
                        returnGuids.Add(step_id);
                        
                    }
                    catch (Exception ex)
                    {
                        TraceLog.Trace("PlugIn.CreateBingSteps-Images: " + ex.Message, 1, TracingCategories.Parameters);
                        returnGuids.Add(Guid.Empty);
                    }

                    #endregion
                }
            }
        }

        #endregion

        #region DeleteCollection

        /// <summary>
        /// Deletes every step in the snapshot whose entity code is in the list, LockModifiedOn
        /// steps included. Steps without an objecttypecode alias are left alone.
        /// </summary>
        public void DeleteBingSteps(List<string> objectTypeCodes, EntityCollection steps,
            IOrganizationService service)
        {
            foreach (Entity step in steps.Entities)
            {
                if (step.Attributes.Contains("objecttypecode"))
                {
                    string objTypeCode = ((AliasedValue) step.Attributes["objecttypecode"]).Value.ToString();
                    // Logical names are converted to numeric codes so they compare with the
                    // numeric strings in the list.
                    if (!int.TryParse(objTypeCode, out _))
                    {
                        objTypeCode = GetObjectTypeCode(objTypeCode, service).ToString();
                    }
                    // Deletion uses the snapshot's own id, so every step that matches is removed.
                    if (objectTypeCodes.Contains(objTypeCode))
                    {
                        service.Delete(step.LogicalName, step.Id);
                    }
                }
            }
        }

        #endregion

        #region LockModifiedOnStep

        /// <summary>
        /// Registers a synchronous pre-operation Update step of the LockModifiedOn plugin type for
        /// one entity, filtered on the coordinate fields. Returns the new step id, or Guid.Empty
        /// when the plugin type or the message filter is not found or the create fails.
        /// </summary>
        public Guid CreateLockModifiedOnStep(int objectTypeCode, GeoAddress address, IOrganizationService service)
        {
            #region retrieve/create pluginassebly

            string checkData = @"<fetch mapping='logical' version='1.0' >
	                                <entity name='plugintype'>
		                                <attribute name='name' />
		                                <attribute name='plugintypeid' />
		                                <filter type='and' >
			                                <condition value='Torvarix.Crm.BingMapsInterface.Plugin.LockModifiedOn' attribute='name' operator='eq' />
		                                </filter>
	                                </entity>
                                </fetch>";

            EntityCollection plugin_assembly = service.RetrieveMultiple(new FetchExpression(checkData));

            #endregion

            #region retrieve filter entities

            // The code is inserted as a number, and only the Update message of that entity is
            // matched.
            checkData = @"<fetch mapping='logical' version='1.0' >
	                        <entity name='sdkmessagefilter'>
		                        <attribute name='sdkmessagefilterid' />
		                        <attribute name='primaryobjecttypecode' />
		                        <filter type='and' >
			                        <condition value='" + objectTypeCode + @"' attribute='primaryobjecttypecode' operator='eq' />
		                        </filter>
		                        <link-entity from='sdkmessageid' to='sdkmessageid' name='sdkmessage'>
			                        <attribute name='name' />
			                        <attribute name='sdkmessageid' />
			                        <filter type='and' >
				                        <condition value='Update' attribute='name' operator='eq' />
			                        </filter>
		                        </link-entity>
	                        </entity>
                        </fetch>";

            EntityCollection sdkFilterMessages = service.RetrieveMultiple(new FetchExpression(checkData));

            #endregion

            // Only the first plugin type and the first filter are used.
            if (plugin_assembly.Entities.Count >= 1 && sdkFilterMessages.Entities.Count >= 1)
            {
                #region CreateStep

                Entity pluginAssembly = plugin_assembly.Entities[0];
                Entity sdkFilterMessage = sdkFilterMessages.Entities[0];

                Entity newStep = new Entity("sdkmessageprocessingstep");
                newStep["configuration"] = null;
                newStep["eventhandler"] = new EntityReference("plugintype", (Guid)pluginAssembly["plugintypeid"]);
                newStep["name"] = "LockModifiedOnStep";
                OptionSetValue mode = new OptionSetValue();
                // Mode 0 runs synchronously, within the same transaction as the update.
                mode.Value = 0;
                newStep["mode"] = mode;
                newStep["rank"] = 1;
                EntityReference plugintype_id = new EntityReference();
                plugintype_id.LogicalName = "plugintype";
                plugintype_id.Id = (Guid)pluginAssembly["plugintypeid"];
                newStep["plugintypeid"] = plugintype_id;
                EntityReference sdkmessage = new EntityReference();
                sdkmessage.LogicalName = "sdkmessage";
                sdkmessage.Id = (Guid)((AliasedValue)sdkFilterMessage["sdkmessage1.sdkmessageid"]).Value;
                newStep["sdkmessageid"] = sdkmessage;
                EntityReference sdkfilter = new EntityReference();
                sdkfilter.LogicalName = "sdkmessagefilter";
                sdkfilter.Id = (Guid)sdkFilterMessage["sdkmessagefilterid"];
                newStep["sdkmessagefilterid"] = sdkfilter;
                newStep["impersonatinguserid"] = null;
                OptionSetValue stage = new OptionSetValue();
                // Stage 20 is pre-operation, so the step runs before the record is written.
                stage.Value = 20;
                newStep["stage"] = stage;
                OptionSetValue supporteddeployment = new OptionSetValue();
                supporteddeployment.Value = 0;
                newStep["supporteddeployment"] = supporteddeployment;
                // Only changes to the coordinate fields trigger this step; address edits do not.
                newStep["filteringattributes"] = address.geoLatitude + "," + address.geoLongitude;
                newStep["asyncautodelete"] = false;
                newStep["description"] = "LockStep";

                try
                {
                    // A create failure is traced and turned into Guid.Empty, which makes RunUpdate
                    // skip the run.
                    return service.Create(newStep);
                }
                catch (Exception ex)
                {
                    TraceLog.Trace("PlugIn.CreateLockModifiedOnStep: " + ex.Message, 1, TracingCategories.Parameters);
                    return Guid.Empty;
                }

                #endregion
            }

            return Guid.Empty;
        }

        #endregion

        #region CreateImage

        /// <summary>
        /// Attaches an image to a step. Type 0 captures the coordinate fields; any other type
        /// captures street, postal code, city and country. Returns the new id, or Guid.Empty when
        /// the create fails.
        /// </summary>
        public Guid CreateImage(Guid stepId, string imageName, string propertyName, int type, GeoAddress address,
            IOrganizationService service)
        {
            Entity image = new Entity("sdkmessageprocessingstepimage");
            image["messagepropertyname"] = propertyName;
            OptionSetValue imagetype = new OptionSetValue();
            imagetype.Value = type;
            image["imagetype"] = imagetype;
            image["name"] = imageName;

            // Example: with the default configuration, type 0 gives
            // "address1_latitude,address1_longitude".
            if (type == 0)
            {
                //pre image
                image["attributes"] = address.geoLatitude + "," + address.geoLongitude;
            }
            else
            {
                image["attributes"] = address.geoStreet + "," +
                                      address.geoPostal + "," +
                                      address.geoCity + "," +
                                      address.geoCountry;
            }

            EntityReference entityReference = new EntityReference();
            entityReference.LogicalName = "sdkmessageprocessingstep";
            entityReference.Id = stepId;
            image["sdkmessageprocessingstepid"] = entityReference;
            // The alias equals the image name, so a plugin reads the image under the same key.
            image["entityalias"] = imageName;

            try
            {
                return service.Create(image);
            }
            catch (Exception ex)
            {
                TraceLog.Trace("PlugIn.CreateImage: " + ex.Message, 1, TracingCategories.Parameters);
                return Guid.Empty;
            }
        }

        #endregion

        #region GetGeoAttributes

        /// <summary>
        /// Resolves the field names for one entity. It starts from built-in defaults (name is
        /// "fullname" for lead), then overrides them from the FieldDefinition child whose element
        /// name equals the entity name. Elements missing there keep the default name, and types
        /// come from each element's type attribute.
        /// </summary>
        public GeoAddress GetGeoAttributes(string entityName, Entity config, ref List<string> view)
        {
            GeoAddress geoData = new GeoAddress
            {
                geoName = entityName == "lead" ? "fullname" : "name",
                geoNameType = "string",
                geoStreet = "address1_line1",
                geoStreetType = "string",
                geoCity = "address1_city",
                geoCityType = "string",
                geoPostal = "address1_postalcode",
                geoPostalType = "string",
                geoCountry = "address1_country",
                geoCountryType = "string",
                geoDistance = "address1_name",
                geoDistanceType = "string",
                geoLatitude = "address1_latitude",
                geoLongitude = "address1_longitude",
                geoLink = "lead"
            };

            // With no configuration or no stored text the defaults are returned and view stays
            // untouched.
            if (config != null && config.Attributes.Contains("donau_value_str"))
            {
                //<systemuser>
                //	<Name>fullname</Name>
                //	<Street>address1_line1</Street>
                //	<PostalCode>address1_postalcode</PostalCode>
                //	<City>address1_city</City>
                //	<Region>address1_stateorprovince</Region>
                //	<Country>address1_country</Country>
                //	<Distance>address1_name</Distance>
                //	<Latitude>address1_latitude</Latitude>
                //	<Longitude>address1_longitude</Longitude>
                //</systemuser>

                XmlDocument xmlConfigDocument = new XmlDocument();
                // The stored text must be well-formed XML; otherwise LoadXml throws to the caller.
                xmlConfigDocument.LoadXml(config.Attributes["donau_value_str"].ToString());
                XmlNode xmlDefinition = xmlConfigDocument.SelectSingleNode("//FieldDefinition");

                if (xmlDefinition != null && xmlDefinition.HasChildNodes)
                {
                    foreach (XmlNode childNode in xmlDefinition.ChildNodes)
                    {
                        // Names compare exactly and case-sensitively: "Account" does not match
                        // "account". If several children match, the last one wins for names and
                        // all of them add list columns.
                        if (childNode.Name == entityName)
                        {
                            // Each element is optional; e.g. a child without <City> keeps
                            // "address1_city" and gets the type "string".
                            geoData.geoName = childNode.SelectSingleNode("Name") != null ? childNode.SelectSingleNode("Name").InnerText : entityName == "lead" ? "fullname" : "name";
                            geoData.geoNameType = GetNodeType(childNode, "Name");
                            geoData.geoStreet = childNode.SelectSingleNode("Street") != null ? childNode.SelectSingleNode("Street").InnerText : "address1_line1";
                            geoData.geoStreetType = GetNodeType(childNode, "Street");
                            geoData.geoCity = childNode.SelectSingleNode("City") != null ? childNode.SelectSingleNode("City").InnerText : "address1_city";
                            geoData.geoCityType = GetNodeType(childNode, "City");
                            geoData.geoPostal = childNode.SelectSingleNode("PostalCode") != null ? childNode.SelectSingleNode("PostalCode").InnerText : "address1_postalcode";
                            geoData.geoPostalType = GetNodeType(childNode, "PostalCode");
                            geoData.geoCountry = childNode.SelectSingleNode("Country") != null ? childNode.SelectSingleNode("Country").InnerText : "address1_country";
                            geoData.geoCountryType = GetNodeType(childNode, "Country");
                            geoData.geoDistance = childNode.SelectSingleNode("Distance") != null ? childNode.SelectSingleNode("Distance").InnerText : "address1_name";
                            geoData.geoDistanceType = GetNodeType(childNode, "Distance");
                            geoData.geoLatitude = childNode.SelectSingleNode("Latitude") != null ? childNode.SelectSingleNode("Latitude").InnerText : "address1_latitude";
                            geoData.geoLongitude = childNode.SelectSingleNode("Longitude") != null ? childNode.SelectSingleNode("Longitude").InnerText : "address1_longitude";
                            geoData.geoLink = childNode.SelectSingleNode("Link") != null ? childNode.SelectSingleNode("Link").InnerText : "lead";

                            // List columns are appended in document order. The caller passes a
                            // fresh list, so the columns do not pile up across calls.
                            if (childNode.SelectSingleNode("list") != null)
                            {
                                foreach (XmlNode list in childNode.SelectSingleNode("list").ChildNodes)
                                {
                                    view.Add(list.InnerText);
                                }
                            }
                        }
                    }
                }
            }

            return geoData;
        }

        #endregion

        #region GetConfig

        /// <summary>
        /// Returns the "Bing Maps Config" record, cached in _config after the first successful
        /// read. When no record exists, a default one is created and cached.
        /// </summary>
        public Entity GetConfig(IOrganizationService service)
        {
            // A cached record short-circuits the query, so the configuration is read at most once
            // per instance unless the query failed.
            if (_config != null)
            {
                return _config;
            }

            string retrieveForms = @"<fetch mapping='logical' version='1.0' >
	                                <entity name='donau_configuration'>
		                                <attribute name='donau_application_opt' />
										<attribute name='donau_automation' />
										<attribute name='donau_configurationid' />
										<attribute name='donau_datatype_opt' />
										<attribute name='donau_displayfield_str' />
										<attribute name='donau_name' />
										<attribute name='donau_parentid' />
										<attribute name='donau_value_bit' />
										<attribute name='donau_value_dat' />
										<attribute name='donau_value_dbl' />
										<attribute name='donau_value_dec' />
										<attribute name='donau_value_int' />
										<attribute name='donau_value_lookup_id_str' />
										<attribute name='donau_value_lookup_type_str' />
										<attribute name='donau_value_str' />
		                                <filter type='and' >
			                                <condition value='Bing Maps Config' attribute='donau_name' operator='eq' />
			                                <condition value='946410004' attribute='donau_application_opt' operator='eq' />
		                                </filter>
	                                </entity>
                                </fetch>";

            EntityCollection retrieveConfig = new EntityCollection();

            try
            {
                retrieveConfig = service.RetrieveMultiple(new FetchExpression(retrieveForms));
            }
            catch (Exception ex)
            {
                TraceLog.Trace(ex.Message, 1, TracingCategories.Controllflow);
                // A failed query returns the current cache, which is null at this point, so
                // callers must handle a null configuration.
                return _config;
            }

            // Only the first match is used if several records carry the name.
            if (retrieveConfig.Entities.Count >= 1)
            {
                _config = retrieveConfig.Entities[0];
            }
            else
            {
                // The returned entity is the in-memory default. It is cached even when storing it
                // fails.
                _config = CreateConfig(service);
            }

            return _config;
        }

        #endregion

        #region CreateConfig

        /// <summary>
        /// Builds and stores the default configuration record, then returns the in-memory entity. A
        /// failed create is traced, and the default is still returned for use.
        /// </summary>
        public Entity CreateConfig(IOrganizationService service)
        {
            Entity configEntity = new Entity("donau_configuration");

            OptionSetValue applicationConfig = new OptionSetValue();
            applicationConfig.Value = 946410004;
            configEntity["donau_application_opt"] = applicationConfig;
            configEntity["donau_name"] = "Bing Maps Config";
            configEntity["donau_datatype_opt"] = new OptionSetValue(946410000);
            // Defaults for systemuser, site, account, lead and contact. All use the address1
            // fields, differ only in the name field, and list four address columns.
            configEntity["donau_value_str"] = @"<BingMapsConfig>
	                                                <FieldDefinition>
		                                                <systemuser>
			                                                <Name>fullname</Name>
			                                                <Street>address1_line1</Street>
			                                                <PostalCode>address1_postalcode</PostalCode>
			                                                <City>address1_city</City>
			                                                <Country>address1_country</Country>
			                                                <Distance>address1_name</Distance>
			                                                <Latitude>address1_latitude</Latitude>
			                                                <Longitude>address1_longitude</Longitude>
                                                            <list>
				                                                <Column1>address1_line1</Column1>
				                                                <Column2>address1_postalcode</Column2>
				                                                <Column3>address1_city</Column3>
				                                                <Column4>address1_country</Column4>
			                                                </list>
		                                                </systemuser>
		                                                <site>
			                                                <Name>name</Name>
			                                                <Street>address1_line1</Street>
			                                                <PostalCode>address1_postalcode</PostalCode>
			                                                <City>address1_city</City>
			                                                <Country>address1_country</Country>
			                                                <Distance>address1_name</Distance>
			                                                <Latitude>address1_latitude</Latitude>
			                                                <Longitude>address1_longitude</Longitude>
                                                            <list>
				                                                <Column1>address1_line1</Column1>
				                                                <Column2>address1_postalcode</Column2>
				                                                <Column3>address1_city</Column3>
				                                                <Column4>address1_country</Column4>
			                                                </list>
		                                                </site>
		                                                <account>
			                                                <Name>name</Name>
			                                                <Street>address1_line1</Street>
			                                                <PostalCode>address1_postalcode</PostalCode>
			                                                <City>address1_city</City>
			                                                <Country>address1_country</Country>
			                                                <Distance>address1_name</Distance>
			                                                <Latitude>address1_latitude</Latitude>
			                                                <Longitude>address1_longitude</Longitude>
                                                            <list>
				                                                <Column1>address1_line1</Column1>
				                                                <Column2>address1_postalcode</Column2>
				                                                <Column3>address1_city</Column3>
				                                                <Column4>address1_country</Column4>
			                                                </list>
		                                                </account>
		                                                <lead>
			                                                <Name>fullname</Name>
			                                                <Street>address1_line1</Street>
			                                                <PostalCode>address1_postalcode</PostalCode>
			                                                <City>address1_city</City>
			                                                <Country>address1_country</Country>
			                                                <Distance>address1_name</Distance>
			                                                <Latitude>address1_latitude</Latitude>
			                                                <Longitude>address1_longitude</Longitude>
                                                            <list>
				                                                <Column1>address1_line1</Column1>
				                                                <Column2>address1_postalcode</Column2>
				                                                <Column3>address1_city</Column3>
				                                                <Column4>address1_country</Column4>
			                                                </list>
		                                                </lead>
		                                                <contact>
			                                                <Name>fullname</Name>
			                                                <Street>address1_line1</Street>
			                                                <PostalCode>address1_postalcode</PostalCode>
			                                                <City>address1_city</City>
			                                                <Country>address1_country</Country>
			                                                <Distance>address1_name</Distance>
			                                                <Latitude>address1_latitude</Latitude>
			                                                <Longitude>address1_longitude</Longitude>
                                                            <list>
				                                                <Column1>address1_line1</Column1>
				                                                <Column2>address1_postalcode</Column2>
				                                                <Column3>address1_city</Column3>
				                                                <Column4>address1_country</Column4>
			                                                </list>
		                                                </contact>
	                                                </FieldDefinition>
                                                </BingMapsConfig>";
            try
            {
                service.Create(configEntity);
            }
            catch (Exception ex)
            {
                TraceLog.Trace("Plugin.UpdateBingId-CreateBingConfig: " + ex.Message, 1, TracingCategories.Results);
            }
            // The returned entity has no id set by this method, even when the create succeeded.
            return configEntity;
        }

        #endregion

        #region GetBingId

        /// <summary>
        /// Bing Maps Id vom Server holen
        /// </summary>
        /// <returns></returns>
        public string GetBingId(IOrganizationService service)
        {
            // Only a non-empty cached key skips the lookup, so a missing key is looked up again on
            // every call.
            if (!String.IsNullOrEmpty(_bingId))
            {
                return _bingId;
            }

            try
            {
                string returnValue = string.Empty;
                string checkData = @"<fetch mapping='logical' version='1.0' >
	                                    <entity name='organization'>
		                                    <attribute name='bingmapsapikey' />
	                                    </entity>
                                    </fetch>";

                EntityCollection existingOrganizations = service.RetrieveMultiple(new FetchExpression(checkData));

                // The organization field is tried first; the configuration record is the fallback.
                if (existingOrganizations.Entities.Count > 0 && existingOrganizations.Entities[0].Attributes.Contains("bingmapsapikey"))
                {
                    returnValue = (string)existingOrganizations.Entities[0].Attributes["bingmapsapikey"];
                }

                // The configuration record is queried only when the organization row gave no key.
                if (String.IsNullOrEmpty(returnValue))
                {
                    checkData = @"<fetch mapping='logical' version='1.0' >
	                                <entity name='donau_configuration'>
		                                <attribute name='donau_value_str' />
		                                <filter >
			                                <condition value='946410004' attribute='donau_application_opt' operator='eq' />
                                            <condition value='Bing Maps Id' attribute='donau_name' operator='eq' />
		                                </filter>
	                                </entity>
                                </fetch>";

                    FetchExpression request = new FetchExpression(checkData);
                    existingOrganizations = service.RetrieveMultiple(request);
                    // No "Bing Maps Id" record makes this index throw. The catch below then
                    // returns null instead of an empty string.
                    Entity currentUserSettings = existingOrganizations.Entities[0];
                    returnValue = currentUserSettings.Attributes.Contains("donau_value_str") ? currentUserSettings["donau_value_str"].ToString() : "";
                }

                if (String.IsNullOrEmpty(returnValue))
                {
                    TraceLog.Trace("PlugIn.GetBingId: kein Bing Key im System hinterlegt.", 1, TracingCategories.Controllflow);
                }

                // An empty string is cached too, but the check at the top ignores empty values, so
                // it does not stop the next lookup.
                _bingId = returnValue;

                return _bingId;
            }
            catch (Exception ex)
            {
                TraceLog.Trace("PlugIn.GetBingId: " + ex.Message, 1, TracingCategories.Controllflow);
                // Callers test the result with IsNullOrEmpty, so null and empty both mean "no
                // key".
                return null;
            }
        }

        #endregion

        #region GetLocationREST

        /// <summary>
        /// Geocodes one record. It joins street, postal code, city and country into one search
        /// text, calls the Bing Locations REST service with the stored key and reads the first
        /// Point's coordinates. Errors reported by the service are traced and leave Empty set; a
        /// failing HTTP load throws to the caller.
        /// </summary>
        public GeoLocation GetLocationREST(Entity geoEntity, GeoAddress addressInfo, IOrganizationService service)
        {
            TraceLog.Trace("REST Service gestartet", 3, TracingCategories.Controllflow);
            GeoLocation returnValue = new GeoLocation();
            returnValue.Empty = true;

            string bingKey = string.Empty;

            XmlDocument xmlResponse = new XmlDocument();

            string searchAddress = string.Empty;
            string strStreet = string.Empty;
            string strPostal = string.Empty;
            string strCity = string.Empty;
            string strCountry = string.Empty;

            // Each part is converted according to its configured type, so picklists yield labels
            // and lookups yield names.
            strStreet = GetAttributeValue(addressInfo.geoStreetType, addressInfo.geoStreet, geoEntity, service);
            strPostal = GetAttributeValue(addressInfo.geoPostalType, addressInfo.geoPostal, geoEntity, service);
            strCity = GetAttributeValue(addressInfo.geoCityType, addressInfo.geoCity, geoEntity, service);
            strCountry = GetAttributeValue(addressInfo.geoCountryType, addressInfo.geoCountry, geoEntity, service);

            // Parts are joined with single spaces, and empty parts leave extra spaces, e.g. "Main
            // St 1  Vienna Austria" when the postal code is missing.
            searchAddress = strStreet + " " + strPostal + " " + strCity + " " + strCountry;

            TraceLog.Trace("Adresse für Suche (" + searchAddress + ")", 3, TracingCategories.Controllflow);

            bingKey = GetBingId(service);
            if (!String.IsNullOrEmpty(bingKey))
            {
                TraceLog.Trace("Bing Id geladen.", 3, TracingCategories.Controllflow);
                // An environment variable, when set, replaces the default Locations endpoint. The
                // search text is URI-escaped and XML output is requested.
                string queryUrl = (Environment.GetEnvironmentVariable("TORVARIX_BING_MAPS") ?? "https://dev.virtualearth.net/REST/v1/Locations") + "?q=" + Uri.EscapeDataString(searchAddress) + "&o=xml&key=" + bingKey;
                // XmlDocument.Load fetches the URL itself. Network or HTTP failures throw out of
                // this method.
                xmlResponse.Load(queryUrl);
                TraceLog.Trace("Responsse XML:" + Environment.NewLine + xmlResponse.OuterXml, 3, TracingCategories.Controllflow);

                // Without a StatusCode element the response is treated as malformed.
                if (xmlResponse.GetElementsByTagName("StatusCode").Count > 0)
                {
                    int iEstimatedTotal = 0;
                    string strStatus = xmlResponse.GetElementsByTagName("StatusCode")[0].InnerText;

                    if (strStatus == "200") // 200 == OK
                    {
                        // A count of 0 means Bing found no location for the address, which is
                        // traced as "not found".
                        if (xmlResponse.GetElementsByTagName("EstimatedTotal").Count > 0 &&
                            int.TryParse(xmlResponse.GetElementsByTagName("EstimatedTotal")[0].InnerText, out iEstimatedTotal) &&
                            iEstimatedTotal > 0) // > 0, weil Zahl der EstimatedTotal ungleich 0 ist.
                        {
                            if (xmlResponse.GetElementsByTagName("Point").Count > 0)
                            {
                                // Only the first Point is read, which is the first location Bing
                                // returns.
                                foreach (XmlNode xmlNode in xmlResponse.GetElementsByTagName("Point")[0].ChildNodes)
                                {
                                    switch (xmlNode.Name.ToLower())
                                    {
                                        case "latitude":
                                            // Empty follows whichever coordinate is parsed last.
                                            // If latitude parses but longitude does not, the
                                            // result stays Empty; the invariant culture matches
                                            // Bing's '.' decimals.
                                            returnValue.Empty = !Double.TryParse(xmlNode.InnerText, NumberStyles.Any, CultureInfo.InvariantCulture, out returnValue.Latitude);
                                            break;
                                        case "longitude":
                                            returnValue.Empty = !Double.TryParse(xmlNode.InnerText, NumberStyles.Any, CultureInfo.InvariantCulture, out returnValue.Longitude);
                                            break;
                                    }
                                }
                            }
                        }
                        else
                        {
                            TraceLog.Trace("Vorgang abgebrochen:\r\nAdresse " + searchAddress + " konnte nicht gefunden werden.", 1, TracingCategories.Controllflow);
                        }
                    }
                    else
                    {
                        string strStatusDesc = xmlResponse.GetElementsByTagName("StatusDescription").Count > 0 ? xmlResponse.GetElementsByTagName("StatusDescription")[0].InnerText : "";
                        string strResultCode = xmlResponse.GetElementsByTagName("AuthenticationResultCode").Count > 0 ? xmlResponse.GetElementsByTagName("AuthenticationResultCode")[0].InnerText : "";
                        string strMessage = xmlResponse.GetElementsByTagName("string").Count > 0 ? xmlResponse.GetElementsByTagName("string")[0].InnerText : "";

                        TraceLog.Trace("Vorgang abgebrochen:\r\nEs ist ein Fehler beim LocationRequest aufgtreten." + Environment.NewLine +
                                       "StatusCode: " + strStatus + Environment.NewLine +
                                       "StatusDescription: " + strStatusDesc + Environment.NewLine +
                                       "AuthenticationResultCode: " + strResultCode + Environment.NewLine +
                                       "Message: " + strMessage, 1, TracingCategories.Controllflow);
                    }
                }
                else
                {
                    TraceLog.Trace("Vorgang abgebrochen:\r\nEs ist ein Fehler beim ERstellen der Response aufgetreten.", 1, TracingCategories.Controllflow);
                }
            }
            else
            {
                TraceLog.Trace("Vorgang abgebrochen:\r\nEs konnte keine Bing Id gefunden werden.", 1, TracingCategories.Controllflow);
            }

            // Empty starts as true, so every failure path returns Empty with zero coordinates.
            return returnValue;
        }

        #endregion

        #region GetNodeType

        /// <summary>
        /// determine type of field (or system)
        /// </summary>
        /// <param name="node"></param>
        /// <param name="nodeName"></param>
        /// <returns></returns>
        public string GetNodeType(XmlNode node, string nodeName)
        {
            // Returns the type attribute of the named child, e.g. <City type="lookup"> gives
            // "lookup". A missing child or attribute gives "string".
            if (node.SelectSingleNode(nodeName) != null && node.SelectSingleNode(nodeName).Attributes.GetNamedItem("type") != null)
            {
                return node.SelectSingleNode(nodeName).Attributes.GetNamedItem("type").Value;
            }

            return "string";
        }

        #endregion

        #region CheckActicity

        /// <summary>
        /// Names of activity entities, whose primary key is activityid. Every other name returns
        /// false.
        /// </summary>
        public bool CheckActivity(string entityName)
        {
            switch (entityName)
            {
                case "task":
                    return true;
                case "email":
                    return true;
                case "phonecall":
                    return true;
                case "letter":
                    return true;
                case "fax":
                    return true;
                case "appointment":
                    return true;
                case "serviceappointment":
                    return true;
                case "campaignresponse":
                    return true;
                case "recurringappointmentmaster":
                    return true;
                default:
                    return false;
            }
        }

        #endregion

        #region GetAllFetch

        /// <summary>
        /// Converts FetchXML to a QueryExpression through the platform request so that GetAllQuery
        /// can page through every result. Errors are traced and rethrown.
        /// </summary>
        public EntityCollection GetAllFetch(string fetchXml, IOrganizationService service)
        {
            EntityCollection results = new EntityCollection();

            try
            {
                // The conversion runs on the server, so invalid FetchXML surfaces as an exception
                // from Execute.
                FetchXmlToQueryExpressionRequest fetchXmlToQuery = new FetchXmlToQueryExpressionRequest
                {
                    FetchXml = fetchXml
                };

                QueryExpression query = ((FetchXmlToQueryExpressionResponse)service.Execute(fetchXmlToQuery)).Query;
                results = GetAllQuery(query, service);
            }
            catch (Exception ex)
            {
                TraceLog.Trace("PlugIn.GetAllFetch: " + ex.Message, 1, TracingCategories.Controllflow);
                // Rethrowing lets AreaExecute's outer catch turn the error into a JSON error
                // record.
                throw;
            }

            return results;
        }

        #endregion

        #region GetAllQuery

        /// <summary>
        /// Collects every page of a query, 5000 records per request. It passes each response's
        /// paging cookie to the next request and stops when MoreRecords is false. The PageInfo of
        /// the passed query is changed in place.
        /// </summary>
        public EntityCollection GetAllQuery(QueryExpression dataQuery, IOrganizationService service)
        {
            EntityCollection results = new EntityCollection();

            try
            {
                int pageCount = 1;
                RetrieveMultipleResponse response = new RetrieveMultipleResponse();

                do
                {
                    // 5000 records per request. Page size and page number are set anew on each
                    // iteration.
                    dataQuery.PageInfo.Count = 5000;
                    // The first page has no cookie. Later pages reuse the cookie from the previous
                    // response, which lets the server continue where it stopped.
                    dataQuery.PageInfo.PagingCookie = pageCount == 1 ? null : response.EntityCollection.PagingCookie;
                    dataQuery.PageInfo.PageNumber = pageCount++;
                    RetrieveMultipleRequest retrieveData = new RetrieveMultipleRequest
                    {
                        Query = dataQuery
                    };

                    response = (RetrieveMultipleResponse)service.Execute(retrieveData);
                    results.Entities.AddRange(response.EntityCollection.Entities);
                }
                while (response.EntityCollection.MoreRecords);
            }
            catch (Exception ex)
            {
                TraceLog.Trace("PlugIn.GetAllQuery: " + ex.Message, 1, TracingCategories.Controllflow);
                throw;
            }

            return results;
        }

        #endregion

        #region GetDistance

        /// <summary>
        /// Haversine great-circle distance in kilometres. The order is lat1, lat2, lon1, lon2, not
        /// point by point. Example: 0.1° of latitude at equal longitude is 0.0017453 rad × 6371 ≈
        /// 11.12 km.
        /// </summary>
        public double GetDistance(double lat1, double lat2, double lon1, double lon2)
        {
            //radius earth in km 
            const int radiusComputedEarth = 6371;

            // Differences are converted to radians before halving; the latitudes themselves are
            // converted just below.
            double deltaLatitude = (lat2 - lat1) * (Math.PI / 180);
            double deltaLongitude = (lon2 - lon1) * (Math.PI / 180);

            // convert degrees to radians
            lat1 = lat1 * (Math.PI / 180);
            lat2 = lat2 * (Math.PI / 180);

            // a is the squared half-chord length; it stays in [0,1] for real coordinates.
            double a = Math.Sin(deltaLatitude / 2) * Math.Sin(deltaLatitude / 2) +
                       Math.Sin(deltaLongitude / 2) * Math.Sin(deltaLongitude / 2) * Math.Cos(lat1) * Math.Cos(lat2);

            // Atan2 gives the central angle; multiplying by the Earth radius turns it into
            // kilometres.
            double c = 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));

            return radiusComputedEarth * c;
        }

        #endregion

        #region GetAttributeValue

        /// <summary>
        /// Turns one attribute into display text by its configured type. Strings use ToString,
        /// picklists their option label, lookups the reference name. A missing attribute or an
        /// unknown type gives an empty string.
        /// </summary>
        public string GetAttributeValue(string type, string attribute, Entity entityObject, IOrganizationService service)
        {
            switch (type)
            {
                case "string":
                    if (!entityObject.Attributes.Contains(attribute))
                    {
                        return "";
                    }

                    return entityObject.Attributes[attribute].ToString();
                case "picklist":
                    if (!entityObject.Attributes.Contains(attribute))
                    {
                        return "";
                    }

                    // The label lookup uses the record's own entity name, so the attribute must be
                    // a picklist on that entity.
                    return GetOptionSetText(entityObject.LogicalName, attribute, ((OptionSetValue)entityObject.Attributes[attribute]).Value, service);
                case "lookup":
                    if (!entityObject.Attributes.Contains(attribute))
                    {
                        return "";
                    }

                    // Returns the reference's Name, which is set only when the retrieve filled it
                    // in.
                    return ((EntityReference)entityObject.Attributes[attribute]).Name;
                default:
                    return "";
            }
        }

        #endregion

        #region GetOptionSetText

        /// <summary>
        /// Returns the label of one option value. Metadata is cached per entity and attribute, and
        /// the cache is cleared whole once it holds four entries. Any failure, including a value
        /// with no match, gives an empty string.
        /// </summary>
        public string GetOptionSetText(string entityName, string attributeName, int optionsetValue, IOrganizationService service)
        {
            try
            {
                // Example key: "account_industrycode".
                string key = entityName.ToLower() + "_" + attributeName.ToLower();
                string returnVar = string.Empty;

                if (_pklData == null)
                {
                    _pklData = new Dictionary<string, PicklistAttributeMetadata>();
                }

                OptionSetMetadata options;
                if (_pklData.ContainsKey(key))
                {
                    options = _pklData[key].OptionSet;
                }
                else
                {
                    RetrieveAttributeRequest retrieveAttributeRequest = new RetrieveAttributeRequest
                    {
                        EntityLogicalName = entityName,
                        LogicalName = attributeName,
                        RetrieveAsIfPublished = true
                    };

                    //Execute the request.
                    PicklistAttributeMetadata retrievedPicklistAttributeMetadata = (PicklistAttributeMetadata)((RetrieveAttributeResponse)service.Execute(retrieveAttributeRequest)).AttributeMetadata; //Access the retrieved attribute.        
                    options = retrievedPicklistAttributeMetadata.OptionSet;

                    // The cache is capped by clearing all of it at four entries, so at most four
                    // attributes stay cached.
                    if (_pklData.Count >= 4)
                    {
                        _pklData.Clear();
                    }

                    if (!_pklData.ContainsKey(key))
                    {
                        _pklData.Add(key, retrievedPicklistAttributeMetadata);
                    }
                }

                foreach (OptionMetadata optMeta in options.Options)
                {
                    if (optMeta.Value == optionsetValue)
                    {
                        // Takes the label in the user's language; the first matching value wins.
                        returnVar = optMeta.Label.UserLocalizedLabel.Label;
                        break;
                    }
                }

                return returnVar;
            }
            catch
            {
                // Every exception, such as a non-picklist attribute or a missing label, is
                // swallowed into an empty string.
                return string.Empty;
            }
        }
  
        #endregion

        #region GetObjectTypeCode

        /// <summary>
        /// Returns the numeric type code of an entity from its metadata, or 0 on any failure.
        /// </summary>
        public int GetObjectTypeCode(string entLogicalName, IOrganizationService service)
        {
            // EntityFilters.All retrieves the entity's complete metadata, although only the type
            // code is read.
            RetrieveEntityRequest retrieveEntityRequest = new RetrieveEntityRequest
            {
                EntityFilters = EntityFilters.All,
                LogicalName = entLogicalName
            };

            try
            {
                var resp = (RetrieveEntityResponse)service.Execute(retrieveEntityRequest);
                var typeCode = resp.EntityMetadata.ObjectTypeCode;
                // The cast throws when the code is missing, and the catch turns that into 0.
                return (int)typeCode;
            }
            catch (Exception ex)
            {
                TraceLog.Trace("PlugIn.GetObjectTypeCode: " + ex.Message, 1, TracingCategories.Parameters);
                return 0;
            }
        }

        #endregion

        #region GetEntityLogicalName

        /// <summary>
        /// Resolves numeric type codes to logical names in one ExecuteMultiple call. Non-numeric
        /// entries are skipped. A fault adds "# " plus its message, and a response with zero or
        /// several matches adds nothing, so the result can be shorter than the input and is not
        /// aligned with it.
        /// </summary>
        public static List<string> GetEntityLogicalNames(List<string> objectTypeCodes, IOrganizationService service)
        {
            List<string> logicalNames = new List<string>();

            ExecuteMultipleRequest request = new ExecuteMultipleRequest
            {
                Settings = new ExecuteMultipleSettings
                {
                    ContinueOnError = true,
                    ReturnResponses = true
                },
                Requests = new OrganizationRequestCollection()
            };

            foreach (string objectTypeCode in objectTypeCodes)
            {
                int result = 0;
                // Entries that are not integers get no request and leave no trace in the result.
                if (int.TryParse(objectTypeCode, out result))
                {
                    MetadataFilterExpression entityFilter = new MetadataFilterExpression(LogicalOperator.And);
                    entityFilter.Conditions.Add(new MetadataConditionExpression("objecttypecode", MetadataConditionOperator.Equals, result));

                    MetadataPropertiesExpression entityProperties = new MetadataPropertiesExpression
                    {
                        AllProperties = false
                    };
                    entityProperties.PropertyNames.Add("logicalname");

                    EntityQueryExpression entityQueryExpression = new EntityQueryExpression
                    {
                        Criteria = entityFilter,
                        Properties = entityProperties
                    };

                    var retrieveMetadataChangesRequest = new RetrieveMetadataChangesRequest
                    {
                        Query = entityQueryExpression
                    };

                    request.Requests.Add(retrieveMetadataChangesRequest);
                }
            }

            // ContinueOnError lets every lookup run even if one fails, and ReturnResponses gives a
            // response item for each.
            ExecuteMultipleResponse response = (ExecuteMultipleResponse)service.Execute(request);

            foreach (ExecuteMultipleResponseItem responseItem in response.Responses)
            {

                if (responseItem.Response != null)
                {
                    var retrieveMetadataChangesResponse = (RetrieveMetadataChangesResponse)responseItem.Response;
                    // Only an exact single match counts.
                    if (retrieveMetadataChangesResponse.EntityMetadata.Count == 1)
                    {
                        logicalNames.Add(retrieveMetadataChangesResponse.EntityMetadata[0].LogicalName);
                    }
                }
                else if (responseItem.Fault != null)
                {
                    // The "#" prefix is what UpdateNavbars checks to trace failed lookups.
                    logicalNames.Add("# " + responseItem.Fault.Message);
                }
            }

            return logicalNames;
        }

        /// <summary>
        /// Looks up one entity's metadata by type code and returns its logical name. It returns an
        /// empty string when there is not exactly one match or the call fails.
        /// </summary>
        public string GetLogicalName(int entTypeCode, IOrganizationService service)
        {
            string retValue = string.Empty;

            MetadataFilterExpression entityFilter = new MetadataFilterExpression(LogicalOperator.And);
            entityFilter.Conditions.Add(new MetadataConditionExpression("ObjectTypeCode", MetadataConditionOperator.Equals, entTypeCode));

            MetadataPropertiesExpression entityProperties = new MetadataPropertiesExpression();
            entityProperties.AllProperties = false;
            entityProperties.PropertyNames.Add("DisplayName");
            entityProperties.PropertyNames.Add("ObjectTypeCode");
            entityProperties.PropertyNames.Add("PrimaryIdAttribute");
            entityProperties.PropertyNames.Add("PrimaryNameAttribute");

            EntityQueryExpression entityQueryExpression = new EntityQueryExpression
            {
                Criteria = entityFilter,
                Properties = entityProperties
            };

            try
            {
                RetrieveMetadataChangesResponse response = GetMetadataChanges(entityQueryExpression, null, DeletedMetadataFilters.OptionSet, service);
                // Only a unique match fills the result.
                if (response.EntityMetadata.Count == 1)
                {
                    retValue = response.EntityMetadata[0].LogicalName;
                }

                return retValue;
            }
            catch (Exception ex)
            {
                TraceLog.Trace("PlugIn.GetLogicalName: " + ex.Message, 1, TracingCategories.Parameters);
                return string.Empty;
            }
        }

        /// <summary>
        /// Executes a metadata-changes query with the given version stamp and deleted-metadata
        /// filter, returning the raw response.
        /// </summary>
        protected RetrieveMetadataChangesResponse GetMetadataChanges(EntityQueryExpression entityQueryExpression, string clientVersionStamp, DeletedMetadataFilters deletedMetadataFilter, IOrganizationService service)
        {
            RetrieveMetadataChangesRequest retrieveMetadataChanges = new RetrieveMetadataChangesRequest
            {
                Query = entityQueryExpression,
                ClientVersionStamp = clientVersionStamp,
                DeletedMetadataFilters = deletedMetadataFilter
            };

            return (RetrieveMetadataChangesResponse)service.Execute(retrieveMetadataChanges);
        }

        #endregion

        #region GetTimeDifference

        /// <summary>
        /// Formats date2 − date1 as "h:m:s:ms" with no padding; days are dropped. Example: 1.5 s
        /// gives "0:0:1:500".
        /// </summary>
        public string GetTimeDifference(DateTime date1, DateTime date2)
        {
            TimeSpan t = date2 - date1;
            return t.Hours.ToString() + ":" + t.Minutes.ToString() + ":" + t.Seconds.ToString() + ":" + t.Milliseconds.ToString();
        }

        #endregion

        #region FormatString

        /// <summary>
        /// Replaces every ß with "ss", e.g. "Straße" becomes "Strasse". Text without ß is returned
        /// as it is.
        /// </summary>
        public string FormatString(string text)
        {
            if (text.Contains("ß"))
            {
                text = text.Replace("ß", "ss");
            }

            return text;
        }

        #endregion

        #region GetCbiRequest

        /// <summary>
        /// Filtert aus dem Fetch / Query die CRM-Bing-Anfrage
        /// </summary>
        /// <param name="list"></param>
        /// <returns></returns>
        public string GetCbiRequest(XmlNodeList list)
        {
            // Searches each node's attributes for a value containing "<cbirequest>" and returns it
            // whole. When a node has children, the search descends into them and returns that
            // result, even an empty one, so later siblings are not examined.
            foreach (XmlNode xn in list)
            {
                foreach (XmlNode innerXn in xn.Attributes)
                {
                    if (innerXn.Value.Contains("<cbirequest>"))
                    {
                        return innerXn.Value;
                    }
                }

                // Returning here means only the first node with children is searched further.
                if (xn.HasChildNodes)
                {
                    return GetCbiRequest(xn.ChildNodes);
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Same search as GetCbiRequest on XML, but it matches any attribute value containing
        /// "execute". The descent likewise stops at the first node with children.
        /// </summary>
        public string GetExecuteRequest(XmlNodeList list)
        {
            foreach (XmlNode xn in list)
            {
                foreach (XmlNode innerXn in xn.Attributes)
                {
                    if (innerXn.Value.Contains("execute"))
                    {
                        return innerXn.Value;
                    }
                }

                if (xn.HasChildNodes)
                {
                    return GetExecuteRequest(xn.ChildNodes);
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Filtert aus der Query die CRM-Bing-Anfrage
        /// </summary>
        /// <param name="query"></param>
        /// <returns></returns>
        public string GetCbiRequest(QueryExpression query)
        {
            // Only the top-level conditions of the criteria are searched, not nested filters or
            // linked entities. The first string value containing "<cbirequest>" is returned.
            if (query.Criteria != null && query.Criteria.Conditions.Count > 0)
            {
                foreach (ConditionExpression ce in query.Criteria.Conditions)
                {
                    // Only the first value of each condition is checked, and only when it is a
                    // string.
                    if (ce.Values.Count > 0 && ce.Values[0] is string)
                    {
                        string queryData = ((string)ce.Values[0]);
                        if (queryData.Contains("<cbirequest>"))
                        {
                            return queryData;
                        }
                    }
                }
            }

            return string.Empty;
        }

        #endregion

        #region ResponseToJson

        /// <summary>
        /// Serializes the response with the data-contract JSON serializer and reads the stream back
        /// from the start as a string. Member names and omissions follow the Response type's
        /// contract.
        /// </summary>
        public string ResponseToJson(Response data)
        {
            var ms = new MemoryStream();
            var ser = new DataContractJsonSerializer(typeof(Response));
            ser.WriteObject(ms, data);
            ms.Position = 0;
            var reader = new StreamReader(ms);
            return reader.ReadToEnd();
        }

        #endregion

        #endregion
    }
}
