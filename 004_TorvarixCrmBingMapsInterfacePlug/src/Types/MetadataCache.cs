/*
 * Answers metadata questions about the organization's entities: logical name from type code,
 * attribute metadata, whether an attribute or entity exists, and the primary id attribute. The
 * first call that needs it loads entity-level metadata for all entities with one
 * RetrieveAllEntities request and keeps it for the life of the instance. Attribute metadata is
 * fetched per entity with RetrieveEntity only when an attribute question is asked, and then
 * replaces that entity's cached entry. Type codes below 10000 are resolved from a fixed table
 * built in the constructor without any service call. Every public lookup that reads the entity
 * cache runs InitCache before the private helpers, and failed lookups throw exceptions built by
 * Tools.CreateException with codes 5014 to 5016.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;


namespace Torvarix.Crm.BingMapsInterface.PlugIn.Types
{
    /// <summary>
    /// this is a cache for the metadata 
    /// </summary>
    public class MetadataCache
    {
        /// <summary>
        /// Raised for each trace message at level 3 or 4 with a category; when nothing subscribes,
        /// messages are dropped.
        /// </summary>
        public event EventHandler<TracingEventArgs> Tracing;
        private void InvokeTracing(string traceMessage, int logLevel, TracingCategories category)
        {
            if (Tracing != null)
                Tracing(this, new TracingEventArgs(traceMessage, logLevel, category));
        }
        /// <summary>
        /// Takes a delegate so the message string is built only when a subscriber exists, sparing
        /// the concatenation on the frequent parameter and result traces.
        /// </summary>
        private void InvokeTracing(Func<string> getLogMessage, int logLevel, TracingCategories category)
        {
            if (Tracing != null)
                Tracing(this, new TracingEventArgs(getLogMessage(), logLevel, category));
        }





        /// <summary>
        /// Used for only two requests: RetrieveAllEntities on the first load and RetrieveEntity
        /// once per entity whose attributes are asked for.
        /// </summary>
        private readonly IOrganizationService _crmOrganizationService;

        /// <summary>
        /// full cache for metadata of all entities and informations about attributes and relationships to the entity
        /// </summary>
        private Dictionary<string, EntityMetadata> _entityCache;

        /// <summary>
        /// cache to resolve the logicalname of custom entities by the typecodes
        /// </summary>
        private Dictionary<int, string> _customEntityNameByTypeCode;

        /// <summary>
        /// cache to resolve the logicalname of the "standard entities" by their typecodes
        /// </summary>
        private readonly Dictionary<int, string> _standardEntityByTypeCode;



        /// <summary>
        /// standard constructor
        /// </summary>
        /// <param name="organisationService">OrganisationService for the database</param>
        public MetadataCache(IOrganizationService organisationService)
        {
            // The service is only stored here; no request is sent until a lookup needs data that
            // is not cached.
            _crmOrganizationService = organisationService;

            // Fixed map of built-in type codes to logical names, all below 10000, which
            // GetEntityNameByTypeCode consults without loading the cache; for example 4212
            // resolves to task. A code below 10000 missing from this map, such as 34, is not
            // looked up anywhere else and throws.
            _standardEntityByTypeCode = new Dictionary<int, string>
            {
                {1, "account"},
                {2, "contact"},
                {3, "opportunity"},
                {4, "lead"},
                {5, "annotation"},
                {6, "businessunitmap"},
                {7, "owner"},
                {8, "systemuser"},
                {9, "team"},
                {10, "businessunit"},
                {11, "principalobjectaccess"},
                {12, "roleprivileges"},
                {13, "systemuserlicenses"},
                {14, "systemuserprincipals"},
                {15, "systemuserroles"},
                {16, "accountleads"},
                {17, "contactinvoices"},
                {18, "contactquotes"},
                {19, "contactorders"},
                {20, "servicecontractcontacts"},
                {21, "productsalesliterature"},
                {22, "contactleads"},
                {23, "teammembership"},
                {24, "leadcompetitors"},
                {25, "opportunitycompetitors"},
                {26, "competitorsalesliterature"},
                {27, "leadproduct"},
                {28, "roletemplateprivileges"},
                {29, "subscription"},
                {30, "filtertemplate"},
                {31, "privilegeobjecttypecodes"},
                {32, "salesprocessinstance"},
                {33, "subscriptionsyncinfo"},
                {35, "subscriptiontrackingdeletedobject"},
                {36, "clientupdate"},
                {37, "subscriptionmanuallytrackedobject"},
                {40, "teamroles"},
                {41, "principalentitymap"},
                {42, "systemuserbusinessunitentitymap"},
                {43, "principalattributeaccessmap"},
                {44, "principalobjectattributeaccess"},
                {112, "incident"},
                {123, "competitor"},
                {126, "documentindex"},
                {127, "kbarticle"},
                {129, "subject"},
                {132, "businessunitnewsarticle"},
                {135, "activityparty"},
                {150, "usersettings"},
                {1001, "activitymimeattachment"},
                {1002, "attachment"},
                {1003, "internaladdress"},
                {1004, "competitoraddress"},
                {1006, "competitorproduct"},
                {1010, "contract"},
                {1011, "contractdetail"},
                {1013, "discount"},
                {1016, "kbarticletemplate"},
                {1017, "leadaddress"},
                {1019, "organization"},
                {1021, "organizationui"},
                {1022, "pricelevel"},
                {1023, "privilege"},
                {1024, "product"},
                {1025, "productassociation"},
                {1026, "productpricelevel"},
                {1028, "productsubstitute"},
                {1030, "systemform"},
                {1031, "userform"},
                {1036, "role"},
                {1037, "roletemplate"},
                {1038, "salesliterature"},
                {1039, "savedquery"},
                {1043, "stringmap"},
                {1055, "uom"},
                {1056, "uomschedule"},
                {1070, "salesliteratureitem"},
                {1071, "customeraddress"},
                {1072, "subscriptionclients"},
                {1075, "statusmap"},
                {1080, "discounttype"},
                {1082, "kbarticlecomment"},
                {1083, "opportunityproduct"},
                {1084, "quote"},
                {1085, "quotedetail"},
                {1086, "userfiscalcalendar"},
                {1088, "salesorder"},
                {1089, "salesorderdetail"},
                {1090, "invoice"},
                {1091, "invoicedetail"},
                {1111, "savedqueryvisualization"},
                {1112, "userqueryvisualization"},
                {1113, "ribbontabtocommandmap"},
                {1115, "ribboncontextgroup"},
                {1116, "ribboncommand"},
                {1117, "ribbonrule"},
                {1120, "ribboncustomization"},
                {1130, "ribbondiff"},
                {1200, "fieldsecurityprofile"},
                {1201, "fieldpermission"},
                {1202, "systemuserprofiles"},
                {1203, "teamprofiles"},
                {2000, "annualfiscalcalendar"},
                {2001, "semiannualfiscalcalendar"},
                {2002, "quarterlyfiscalcalendar"},
                {2003, "monthlyfiscalcalendar"},
                {2004, "fixedmonthlyfiscalcalendar"},
                {2010, "template"},
                {2011, "contracttemplate"},
                {2012, "unresolvedaddress"},
                {2013, "territory"},
                {2020, "queue"},
                {2027, "license"},
                {2029, "queueitem"},
                {2500, "userentityuisettings"},
                {2501, "userentityinstancedata"},
                {3000, "integrationstatus"},
                {3231, "connectionrole"},
                {3232, "connectionroleassociation"},
                {3233, "connectionroleobjecttypecode"},
                {3234, "connection"},
                {4000, "equipment"},
                {4001, "service"},
                {4002, "resource"},
                {4003, "calendar"},
                {4004, "calendarrule"},
                {4005, "resourcegroup"},
                {4006, "resourcespec"},
                {4007, "constraintbasedgroup"},
                {4009, "site"},
                {4010, "resourcegroupexpansion"},
                {4011, "interprocesslock"},
                {4023, "emailhash"},
                {4101, "displaystringmap"},
                {4102, "displaystring"},
                {4110, "notification"},
                {4200, "activitypointer"},
                {4201, "appointment"},
                {4202, "email"},
                {4204, "fax"},
                {4206, "incidentresolution"},
                {4207, "letter"},
                {4208, "opportunityclose"},
                {4209, "orderclose"},
                {4210, "phonecall"},
                {4211, "quoteclose"},
                {4212, "task"},
                {4214, "serviceappointment"},
                {4215, "commitment"},
                {4230, "userquery"},
                {4250, "recurrencerule"},
                {4251, "recurringappointmentmaster"},
                {4299, "emailsearch"},
                {4300, "list"},
                {4301, "listmember"},
                {4400, "campaign"},
                {4401, "campaignresponse"},
                {4402, "campaignactivity"},
                {4403, "campaignitem"},
                {4404, "campaignactivityitem"},
                {4405, "bulkoperationlog"},
                {4406, "bulkoperation"},
                {4410, "import"},
                {4411, "importmap"},
                {4412, "importfile"},
                {4413, "importdata"},
                {4414, "duplicaterule"},
                {4415, "duplicaterecord"},
                {4416, "duplicaterulecondition"},
                {4417, "columnmapping"},
                {4418, "picklistmapping"},
                {4419, "lookupmapping"},
                {4420, "ownermapping"},
                {4423, "importlog"},
                {4424, "bulkdeleteoperation"},
                {4425, "bulkdeletefailure"},
                {4426, "transformationmapping"},
                {4427, "transformationparametermapping"},
                {4428, "importentitymapping"},
                {4500, "relationshiprole"},
                {4501, "relationshiprolemap"},
                {4502, "customerrelationship"},
                {4503, "customeropportunityrole"},
                {4567, "audit"},
                {4600, "entitymap"},
                {4601, "attributemap"},
                {4602, "plugintype"},
                {4603, "plugintypestatistic"},
                {4605, "pluginassembly"},
                {4606, "sdkmessage"},
                {4607, "sdkmessagefilter"},
                {4608, "sdkmessageprocessingstep"},
                {4609, "sdkmessagerequest"},
                {4610, "sdkmessageresponse"},
                {4611, "sdkmessageresponsefield"},
                {4613, "sdkmessagepair"},
                {4614, "sdkmessagerequestfield"},
                {4615, "sdkmessageprocessingstepimage"},
                {4616, "sdkmessageprocessingstepsecureconfig"},
                {4618, "serviceendpoint"},
                {4700, "asyncoperation"},
                {4702, "workflowwaitsubscription"},
                {4703, "workflow"},
                {4704, "workflowdependency"},
                {4705, "isvconfig"},
                {4706, "workflowlog"},
                {4707, "applicationfile"},
                {4708, "organizationstatistic"},
                {4709, "sitemap"},
                {4710, "processsession"},
                {4800, "webwizard"},
                {4802, "wizardpage"},
                {4803, "wizardaccessprivilege"},
                {4810, "timezonedefinition"},
                {4811, "timezonerule"},
                {4812, "timezonelocalizedname"},
                {7100, "solution"},
                {7101, "publisher"},
                {7102, "publisheraddress"},
                {7103, "solutioncomponent"},
                {7105, "dependency"},
                {7106, "dependencynode"},
                {7107, "invaliddependency"},
                {8000, "post"},
                {8001, "postrole"},
                {8002, "postregarding"},
                {8003, "postfollow"},
                {8005, "postcomment"},
                {8006, "postlike"},
                {9100, "report"},
                {9101, "reportentity"},
                {9102, "reportcategory"},
                {9103, "reportvisibility"},
                {9104, "reportlink"},
                {9105, "transactioncurrency"},
                {9106, "mailmergetemplate"},
                {9107, "importjob"},
                {9333, "webresource"},
                {9502, "sharepointsite"},
                {9508, "sharepointdocumentlocation"},
                {9600, "goal"},
                {9602, "goalrollupquery"},
                {9603, "metric"},
                {9604, "rollupfield"}
            };
        }



        /// <summary>
        /// initiate the cache for the entity metadata of all entities
        /// </summary>
        private void InitCache()
        {
            // Start and end are traced under Timing and the request step under Controllflow, so a
            // subscriber can filter them separately.
            InvokeTracing("MetadataCache.InitCache: Start", 3, TracingCategories.Timing);

            //get the information of all entities
            if (_entityCache != null)
            {
                // A non-null _entityCache marks the cache as loaded, so only the first call per
                // instance reaches the service and the loaded data is kept from then on.
                InvokeTracing("MetadataCache.InitCache: Ende-already initialized", 3, TracingCategories.Timing);
                return;
            }

            InvokeTracing("MetadataCache.InitCache: RetrieveAllEntities", 3, TracingCategories.Controllflow);
            // EntityFilters.Entity asks only for entity-level data, so the cached entries carry
            // names, type codes and primary id attribute but no attribute list;
            // InitAttributeMetaData fills that in later, one entity at a time.
            var request = new RetrieveAllEntitiesRequest
            {
                EntityFilters = EntityFilters.Entity,
                RetrieveAsIfPublished = false
            };
            // If this request fails, its exception propagates and _entityCache stays null, so the
            // next lookup tries the load again.
            var response = (RetrieveAllEntitiesResponse)_crmOrganizationService.Execute(request);


            //get ALL entities from CRM
            _entityCache = new Dictionary<string, EntityMetadata>();
            // _customEntityNameByTypeCode receives every entity that reports a type code, built-in
            // ones included, though GetEntityNameByTypeCode only reads it for codes of 10000 and
            // above.
            _customEntityNameByTypeCode = new Dictionary<int, string>();
            foreach (var entityMetadata in response.EntityMetadata)
            {
                // Keys are the logical names exactly as returned, and the dictionary uses its
                // default comparer, so later entity-name lookups are case-sensitive.
                _entityCache.Add(entityMetadata.LogicalName, entityMetadata);
                // Entities whose type code is null are cached by name only and cannot be found by
                // GetEntityNameByTypeCode.
                if (entityMetadata.ObjectTypeCode != null)
                    _customEntityNameByTypeCode.Add((int)entityMetadata.ObjectTypeCode, entityMetadata.LogicalName);
            }

            InvokeTracing("MetadataCache.InitCache: Ende", 3, TracingCategories.Timing);
        }



        /// <summary>
        /// resolve the logicalname of an entity by it's typecode
        /// </summary>
        /// <param name="typeCode">typecode of the entity</param>
        /// <returns>the logicalname of the entity</returns>
        public string GetEntityNameByTypeCode(int typeCode)
        {
            InvokeTracing("MetadataCache.GetEntityNameByTypeCode: Start", 3, TracingCategories.Timing);
            InvokeTracing(() => "MetadataCache.GetEntityNameByTypeCode-TypeCode: " + typeCode, 3, TracingCategories.Parameters);

            //case handling for the "standard" entities - because -> no service-call on "standard" entities
            if (typeCode < 10000)
            {
                // Codes below 10000, zero and negative ones included, are answered from the fixed
                // table alone and never load the cache; for example 2 returns contact, while 34
                // throws 5014.
                if (_standardEntityByTypeCode.ContainsKey(typeCode))
                {
                    var entityName = _standardEntityByTypeCode[typeCode];
                    InvokeTracing(() => "MetadataCache.GetEntityNameByTypeCode_EntityName: " + entityName, 3, TracingCategories.Results);
                    InvokeTracing("MetadataCache.GetEntityNameByTypeCode: Ende", 3, TracingCategories.Timing);
                    return entityName;
                }
                // The exception carries code 5014 and the requested code under TypeCodeInt.
                throw Tools.CreateException(5014, "Typecode not found", new Dictionary<string, object> { { "TypeCodeInt", typeCode } });
            }


            //case handling for the custom entities
            InitCache();
            // Codes of 10000 and above need the full entity list, so the cache is loaded just
            // before this check; for example 10012 is returned only if RetrieveAllEntities
            // reported an entity with that type code, otherwise the same 5014 exception is thrown.
            if (_customEntityNameByTypeCode.ContainsKey(typeCode))
            {
                var entityName = _customEntityNameByTypeCode[typeCode];
                InvokeTracing(() => "MetadataCache.GetEntityNameByTypeCode_EntityName: " + entityName, 3, TracingCategories.Results);
                InvokeTracing("MetadataCache.GetEntityNameByTypeCode: Ende", 3, TracingCategories.Timing);
                return entityName;
            }
            throw Tools.CreateException(5014, "Typecode not found", new Dictionary<string, object> { { "TypeCodeInt", typeCode } });
        }



        /// <summary>
        /// retrieves the whole attributeMetadata for one attribute
        /// </summary>
        /// <param name="entityName">logicalname of the entity</param>
        /// <param name="attributeName">logicalname of the attribte</param>
        /// <returns>matching attributeMetadata</returns>
        public AttributeMetadata GetAttributeMetadata(string entityName, string attributeName)
        {
            InvokeTracing("MetadataCache.GetAttributeMetadata: Start", 3, TracingCategories.Timing);
            InvokeTracing(() => "MetadataCache.GetAttributeMetadata-AttributeName: " + attributeName, 3, TracingCategories.Parameters);
            InvokeTracing(() => "MetadataCache.GetAttributeMetadata-EntityName: " + entityName, 3, TracingCategories.Parameters);

            // InitCache must run first: InitAttributeMetaData and CheckEntityName read
            // _entityCache, which stays null until it is loaded.
            InitCache();
            // Ensures the entity's entry carries its attributes; an entity name not in the cache
            // throws 5016 here.
            InitAttributeMetaData(entityName);

            // Both names are uppercased with the invariant culture, so Name1 and name1 match, and
            // the first match is returned; the entity name itself was matched exactly and
            // case-sensitively.
            foreach (var attribute in _entityCache[entityName].Attributes.Where(attribute => attribute.LogicalName.ToUpper(System.Globalization.CultureInfo.InvariantCulture) == attributeName.ToUpper(System.Globalization.CultureInfo.InvariantCulture)))
            {
                // Only the success path traces its end; the throwing path below emits no end
                // message.
                InvokeTracing("MetadataCache.GetAttributeMetadata: Ende", 3, TracingCategories.Timing);
                return attribute;
            }
            // Reached when no attribute matches; the exception carries code 5015 with both names
            // under EntityName and AttributeName.
            throw Tools.CreateException(5015, "Attribute not found", new Dictionary<string, object> { { "EntityName", entityName }, { "AttributeName", attributeName } });
        }



        /// <summary>
        /// checks if an attribute is member of an entity
        /// </summary>
        /// <param name="attributeName">logicalname of the attribute</param>
        /// <param name="entityName">logicalname of the entity</param>
        /// <returns>TRUE if the attribute is a member of the entity, otherwise false</returns>
        public Boolean IsAttributeOf(string attributeName, string entityName)
        {
            InvokeTracing("MetadataCache.IsAttributeOf: Start", 4, TracingCategories.Timing);
            InvokeTracing(() => "MetadataCache.IsAttributeOf-AttributeName: " + attributeName, 4, TracingCategories.Parameters);
            InvokeTracing(() => "MetadataCache.IsAttributeOf-EntityName: " + entityName, 4, TracingCategories.Parameters);

            // Same load order as GetAttributeMetadata, so asking about an attribute of an unknown
            // entity throws 5016 instead of returning false.
            InitCache();
            InitAttributeMetaData(entityName);

            // Case-insensitive like GetAttributeMetadata, but a missing attribute yields false
            // instead of an exception.
            var result = _entityCache[entityName].Attributes.Any(attribute => attribute.LogicalName.ToUpperInvariant() == attributeName.ToUpperInvariant());

            InvokeTracing(() => "MetadataCache.IsAttributeOf-Result: " + result, 4, TracingCategories.Results);
            InvokeTracing("MetadataCache.IsAttributeOf: Ende", 4, TracingCategories.Timing);
            return result;
        }



        /// <summary>
        /// initiate the attribute-part of the cache for the metadata of one entity
        /// </summary>
        /// <param name="entityName">logicalname of the entity</param>
        private void InitAttributeMetaData(string entityName)
        {
            InvokeTracing("MetadataCache.InitAttributeMetaData: Start", 3, TracingCategories.Timing);
            InvokeTracing(() => "MetadataCache.InitAttributeMetaData-EntityName: " + entityName, 3, TracingCategories.Parameters);

            // Throws 5016 for names not in the cache before the indexer below is used.
            CheckEntityName(entityName);

            // Entries loaded by InitCache have no attributes, so the first attribute question per
            // entity sends one RetrieveEntity request and later ones find a non-empty array and
            // skip it. An entity that reports zero attributes is requested again on every call.
            if (_entityCache[entityName].Attributes == null || _entityCache[entityName].Attributes.Length == 0)
            {
                InvokeTracing("MetadataCache.InitAttributeMetaData: RetrieveEntity", 3, TracingCategories.Controllflow);

                //get the attributes information of one entity
                var request = new RetrieveEntityRequest
                {
                    EntityFilters = EntityFilters.Attributes,
                    LogicalName = entityName,
                    RetrieveAsIfPublished = false
                };
                // The response's EntityMetadata replaces the whole cached entry for this entity.
                var response = (RetrieveEntityResponse)_crmOrganizationService.Execute(request);


                // Refresh Entity
                _entityCache[entityName] = response.EntityMetadata;
            }
            InvokeTracing("MetadataCache.InitAttributeMetaData: Ende", 3, TracingCategories.Timing);
        }



        /// <summary>
        /// check if an entityName is present in the cache
        /// </summary>
        /// <param name="entityName">logicalname of the entity</param>
        private void CheckEntityName(string entityName)
        {
            InvokeTracing("MetadataCache.CheckEntityName: Start", 4, TracingCategories.Timing);
            InvokeTracing(() => "MetadataCache.CheckEntityName-EntityName: " + entityName, 4, TracingCategories.Parameters);

            // Uses the dictionary's default comparer, so the name must match the cached logical
            // name exactly.
            if (_entityCache.ContainsKey(entityName) == false)
                throw Tools.CreateException(5016, "Entity not found", new Dictionary<string, object> { { "EntityName", entityName } });

            InvokeTracing("MetadataCache.CheckEntityName: Ende", 4, TracingCategories.Timing);
        }



        /// <summary>
        /// checks if a given string is a valid entityname
        /// </summary>
        /// <param name="entityName">logicalname of the entity</param>
        /// <returns>TRUE if the given string is a valid entityname, otherwise FALSE</returns>
        public bool IsEntity(string entityName)
        {
            InvokeTracing("MetadataCache.IsEntity: Start", 4, TracingCategories.Timing);
            InvokeTracing(() => "MetadataCache.IsEntity-EntityName: " + entityName, 4, TracingCategories.Parameters);

            InitCache();
            // Exact, case-sensitive key check against all cached logical names; it loads the cache
            // on first use but never requests attributes.
            var result =  _entityCache.ContainsKey(entityName);
            InvokeTracing(() => "MetadataCache.IsEntity-Result: " + result.ToString(), 4, TracingCategories.Results);

            InvokeTracing("MetadataCache.IsEntity: Ende", 4, TracingCategories.Timing);
            return result;
        }



        /// <summary>
        /// returns the logicalname of the id of the given entity
        /// </summary>
        /// <param name="entityName">logicalname of the entity</param>
        /// <returns>the logicalname of the entity-id</returns>
        public string GetKeyAttributeName(string entityName)
        {
            InvokeTracing("MetadataCache.GetKeyAttributeName: Start", 4, TracingCategories.Timing);
            InvokeTracing(() => "MetadataCache.GetKeyAttributeName-EntityName: " + entityName, 4, TracingCategories.Parameters);

            // Needs only entity-level data, so no attribute request is made; PrimaryIdAttribute
            // comes from the cached entry, and names missing from the cache throw 5016.
            InitCache();
            CheckEntityName(entityName);
            var keyAttributeName = _entityCache[entityName].PrimaryIdAttribute;

            InvokeTracing(() => "MetadataCache.GetKeyAttributeName-KeyAttributeName: " + keyAttributeName, 4, TracingCategories.Results);
            InvokeTracing("MetadataCache.GetKeyAttributeName: Ende", 4, TracingCategories.Timing);
            return keyAttributeName;
        }
    }
}
