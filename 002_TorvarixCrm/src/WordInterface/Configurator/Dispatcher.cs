/*
 * Routes a configurator request to the matching CommonMethods, Tools or WordMethods call. The
 * request is an XML element whose "method" attribute names the operation, and the call's string
 * result is returned. A missing attribute, an unknown method name, or an operation that returns
 * nothing all leave the result as an empty string. The two button-update operations parse an
 * "entitylist" child the same way into a list of entity metadata ids before calling WordMethods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace Torvarix.Crm.WordInterface.Configurator
{
    internal class Dispatcher
    {
        /// <summary>
        /// InterfaceName and InterfaceCode are passed to the licence-related calls to identify this
        /// interface.
        /// </summary>
        private const string InterfaceName = "WordInterface";
        private const int InterfaceCode = 946410000;

        public string ExecuteMethod(PluginContext localContext, XElement rootNode)
        {
            // Get the method requested from the given xml element
            XAttribute methodAttribute = rootNode.Attribute("method");
            // Without a method attribute, no operation runs at all.
            if (methodAttribute == null)
                return string.Empty;

            string returnedDatastring = string.Empty;
            // Upper-casing makes the match case-insensitive, so "getVersion" and "GETVERSION"
            // reach the same case. A name with no case falls through and returns the empty string.
            switch (methodAttribute.Value.ToUpperInvariant())
            {
                case "GETLICENCEINFO":
                    returnedDatastring = CommonMethods.GetLicenceInfo(localContext, InterfaceCode);
                    break;
                case "IMPORTLICENCE":
                {
                    XElement licenceKeyNode = rootNode.Element("licencekey");
                    // If the licencekey element is missing, no import is attempted and the result
                    // stays empty.
                    if (licenceKeyNode != null)
                    {
                        returnedDatastring = CommonMethods.ImportLicence(localContext, licenceKeyNode.Value, InterfaceCode);
                    }
                    break;
                }
                case "GETENTITYLIST":
                    returnedDatastring = CommonMethods.GetEntityList(localContext);
                    break;
                case "TEST":
                    returnedDatastring = "Successful";
                    break;
                case "GETCRMVERSION":
                    returnedDatastring = Tools.GetCrmVersion(localContext).ToString();
                    break;

                case "GETVERSION":
                    // When no installed version is found, a default InterfaceVersion is used,
                    // whose fields are all zero, so the caller receives "0.0.0" rather than a
                    // null.
                    returnedDatastring = (WordMethods.GetInstalledVersion(localContext) ?? new InterfaceVersion()).ToString();
                    break;
                case "CREATELICENCEREQEUEST":
                    // The base request is built from the common licence data and the installed
                    // version as returned, and WordMethods then turns it into the returned string.
                    returnedDatastring = WordMethods.CreateLicenceRequest(CommonMethods.GetBaseLicenceRequest(localContext, InterfaceName, InterfaceCode, WordMethods.GetInstalledVersion(localContext)));
                    break;

                case "GETWORDBUTTONS":
                    returnedDatastring = WordMethods.GetButtonEntities(localContext);
                    break;
                case "UPDATEWORDBUTTONSPREPARE":
                {
                    List<Guid> entityMetaIds = new List<Guid>();
                    XElement entitylistNode = rootNode.Element("entitylist");
                    if (entitylistNode != null)
                    {
                        // The expected shape is <entitylist><entity
                        // metaDataId="..."/></entitylist>. Entity elements without the attribute
                        // are skipped, and values that fail Guid.TryParse are dropped silently.
                        foreach (XAttribute metaIdAttribute in entitylistNode.Elements("entity").Select(entityNode => entityNode.Attribute("metaDataId")).Where(metaIdAttribute => metaIdAttribute != null))
                        {
                            if (Guid.TryParse(metaIdAttribute.Value, out Guid entityMetaId))
                            {
                                entityMetaIds.Add(entityMetaId);
                            }
                        }
                    }

                    // Called even when the list is empty, for example when the entitylist element
                    // is absent.
                    returnedDatastring = WordMethods.UpdateWordButtonsPrepare(localContext, entityMetaIds);
                    break;
                }
                case "UPDATEWORDBUTTONSFINISH":
                {
                    List<Guid> entityMetaIds = new List<Guid>();
                    XElement entitylistNode = rootNode.Element("entitylist");
                    if (entitylistNode != null)
                    {
                        foreach (XAttribute metaIdAttribute in entitylistNode.Elements("entity").Select(entityNode => entityNode.Attribute("metaDataId")).Where(metaIdAttribute => metaIdAttribute != null))
                        {
                            if (Guid.TryParse(metaIdAttribute.Value, out Guid entityMetaId))
                            {
                                entityMetaIds.Add(entityMetaId);
                            }
                        }
                    }

                    // This call returns nothing, so the response stays an empty string.
                    WordMethods.UpdateWordButtonsFinish(localContext, entityMetaIds);
                    break;
                }
                // This case and the three below return an empty string, so success is not reported
                // in the response. Any exception from these calls propagates to the caller.
                case "CREATEDEMOTEMPLATE":
                    WordMethods.CreateDemoTemplate(localContext);
                    break;
                case "CREATEBULKDELETEJOB":
                    WordMethods.CreateBulkDeleteJob(localContext);
                    break;
                case "REMOVEBULKDELETEJOB":
                    WordMethods.RemoveBulkDeleteJob(localContext);
                    break;
                case "UPDATECLEANUP":
                    WordMethods.UpdateCleanup(localContext);
                    break;
            }

            return returnedDatastring;
        }
    }
}
