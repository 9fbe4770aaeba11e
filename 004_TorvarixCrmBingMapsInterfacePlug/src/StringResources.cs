/*
 * Supplies user-facing text in German or English for a plug-in: fixed labels for a template
 * explorer and license messages, error messages looked up by numeric code, and display labels for
 * the named details attached to an error. The language is fixed when an instance is created, and
 * every lookup reads it. The constructor fills two nested tables keyed first by error code or
 * parameter name and then by language code. The two lookup methods try the current language, then
 * 1033, then a further fallback. The properties need no table: each one switches directly on the
 * language code.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;

#endregion

namespace Torvarix.Crm.BingMapsInterface.PlugIn
{
    /// <summary>
    /// Each instance builds its own copies of both tables (51 error codes and 17 detail names) in
    /// the constructor, so every new instance repeats all those allocations. No member of this
    /// class changes the tables after the constructor finishes.
    /// </summary>
    public class StringResources
    {
        #region Member Variables

        /// <summary>
        /// Outer key is the error code and inner key is the language code, giving the message.
        /// Every entry added here has both 1031 and 1033 text. Code 9000 must stay present, because
        /// GetErrorTextByCode sends every unknown code to it and would throw KeyNotFoundException
        /// without it.
        /// </summary>
        private readonly Dictionary<int, Dictionary<int, string>> _errorText;
        /// <summary>
        /// Outer key is a parameter name, compared case-sensitively with the default string
        /// comparer, and inner key is the language code, giving a display label for that parameter.
        /// </summary>
        private readonly Dictionary<string, Dictionary<int, string>> _detailNames;

        #endregion

        #region Properties

        /// <summary>
        /// Assigned only in the constructor, so it cannot change over an instance's lifetime. Any
        /// integer is accepted without validation: a value other than 1031 picks the English text
        /// in the properties, and a value with no table entry makes both lookup methods fall back
        /// to 1033.
        /// </summary>
        public int LanguageCode { get; private set; }

        /// <summary>
        /// Returns the same text for every language code. The switch just keeps the same shape as
        /// the other labels.
        /// </summary>
        public string TemplateExplorerOk
        {
            get
            {
                // Only 1031 has its own branch. Every other value, including 1033, 0 and negative
                // numbers, falls to default and gets the English label. The same rule holds for
                // every property below.
                switch (LanguageCode)
                {
                    case 1031:
                        return "OK";
                    default:
                        return "OK";
                }
            }
        }

        /// <summary>
        /// Label for the cancel action of the template explorer, chosen by the same 1031-or-default
        /// rule.
        /// </summary>
        public string TemplateExplorerCancel
        {
            get
            {
                switch (LanguageCode)
                {
                    case 1031:
                        return "Abbrechen";
                    default:
                        return "Cancel";
                }
            }
        }

        /// <summary>
        /// Heading text for the template explorer.
        /// </summary>
        public string TemplateExplorerHeader
        {
            get
            {
                switch (LanguageCode)
                {
                    case 1031:
                        return "Vorlagen Explorer";
                    default:
                        return "Template Explorer";
                }
            }
        }

        /// <summary>
        /// Prompt text asking the user to choose a template.
        /// </summary>
        public string TemplateExplorerDescription
        {
            get
            {
                switch (LanguageCode)
                {
                    case 1031:
                        return "Bitte wählen Sie eine Vorlage.";
                    default:
                        return "Please choose a Template.";
                }
            }
        }

        /// <summary>
        /// Caption placed before the list of templates, and it includes its own trailing colon.
        /// </summary>
        public string TemplateExplorerTemplates
        {
            get
            {
                switch (LanguageCode)
                {
                    case 1031:
                        return "Vorlagen:";
                    default:
                        return "Templates:";
                }
            }
        }

        /// <summary>
        /// Caption placed before the list of documents, also with its own trailing colon.
        /// </summary>
        public string TemplateExplorerDocuments
        {
            get
            {
                switch (LanguageCode)
                {
                    case 1031:
                        return "Dokumente:";
                    default:
                        return "Documents:";
                }
            }
        }

        /// <summary>
        /// Message for when no template is available. These messages are not in the _errorText
        /// table, so they have no error code and no 1033 fallback step, only the 1031-or-default
        /// switch.
        /// </summary>
        public string ErrorNoTemplates
        {
            get
            {
                switch (LanguageCode)
                {
                    case 1031:
                        return "Es wurden keine Vorlagen gefunden.";
                    default:
                        return "No Templates found";
                }
            }
        }

        /// <summary>
        /// Message telling the user the standard licence permits only one template per entity.
        /// </summary>
        public string ErrorTooManyTemplates
        {
            get
            {
                switch (LanguageCode)
                {
                    case 1031:
                        return "Zu viele Vorlagen für diese Entoität gefunden. Die Standard Lizenz erlaubt nur eine Vorlage pro Entität.";
                    default:
                        return "Too many templates found for this entity. Standard licence permits only one template per entity.";
                }
            }
        }

        /// <summary>
        /// Message asking the user to request a license through the solution's configuration page.
        /// </summary>
        public string ErrorNoLicense
        {
            get
            {
                switch (LanguageCode)
                {
                    case 1031:
                        return "Keine Lizenz eingetragen. Führen Sie eine Lizenzanforderung über die Konfigurationsseite der Lösung aus.";
                    default:
                        return "License key missing. Perform a license request via the configuration page of the solution.";
                }
            }
        }

        #endregion

        #region Functions

        /// <summary>
        /// Finds the message in three steps: exact language, then 1033, then whatever value the
        /// inner dictionary yields first. Example: code 3002 with LanguageCode 1031 returns the
        /// German text directly. Code 3002 with LanguageCode 1036 finds no 1036 entry and returns
        /// the 1033 text "Could not find Template." An unknown code such as 1234 becomes 9000, so
        /// the caller gets "General Error" in the current language instead of an exception.
        /// </summary>
        public string GetErrorTextByCode(int errorCode)
        {
            // ContainsKey is checked first because indexing a Dictionary with a missing key throws
            // KeyNotFoundException.
            if (!_errorText.ContainsKey(errorCode))
            {
                // The parameter itself is reassigned, so every later step reads the entry for 9000
                // and not the code that was passed in.
                errorCode = 9000;
            }
            if (_errorText[errorCode].ContainsKey(LanguageCode))
            {
                return _errorText[errorCode][LanguageCode];
            }
            // 1033 is the second choice for any language code without its own entry, so every
            // entry added to the table should carry English text.
            if (_errorText[errorCode].ContainsKey(1033))
            {
                return _errorText[errorCode][1033];
            }
            // With the tables as built here this line is not reached, since every entry has 1033.
            // If an entry without 1033 is ever added, this returns the first value the dictionary
            // enumerates, or null if the inner dictionary is empty.
            return _errorText[errorCode].Select(error => error.Value).FirstOrDefault();
        }

        /// <summary>
        /// Turns an internal parameter name into a label for the current language. Unknown names
        /// come back unchanged. Example: "EntityName" with LanguageCode 1031 gives "Name der
        /// Entität", with 1040 it gives "Entity Name", and "Foo" gives "Foo". A null name makes
        /// ContainsKey throw ArgumentNullException.
        /// </summary>
        public string GetErrorDetailName(string parameterName)
        {
            if (_detailNames.ContainsKey(parameterName))
            {
                // Lookups are nested so each indexer runs only after its key has been confirmed to
                // exist.
                if (_detailNames[parameterName].ContainsKey(LanguageCode))
                {
                    return _detailNames[parameterName][LanguageCode];
                }
                // Unlike GetErrorTextByCode, there is no third fallback to another language. A
                // known name lacking both the current language and 1033 drops through and returns
                // the raw name.
                if (_detailNames[parameterName].ContainsKey(1033))
                {
                    return _detailNames[parameterName][1033];
                }
            }
            // Reached both for names missing from the table and for known names without a usable
            // language entry, so the caller always gets a non-null string for non-null input.
            return parameterName;
        }

        #endregion

        #region Constructor

        /// <summary>
        /// Stores the language code and then fills both tables in full. Both lookup methods depend
        /// on these tables being complete, so no lookup should run before construction ends, which
        /// the constructor ensures.
        /// </summary>
        public StringResources(int languageCode)
        {
            LanguageCode = languageCode;
            // Dictionary.Add throws ArgumentException on a duplicate key, so a new error code must
            // use a number not already added below, or construction of every instance fails.
            _errorText = new Dictionary<int, Dictionary<int, string>>();
            _errorText.Add(2001, new Dictionary<int, string>()
            {
                { 1031, "Der Konfigurationsdatensatz enthält einen unbekannten Typ und wird ignoriert."},
                { 1033, "Ignoring configuration record with unknown data type."}
            });
            // Codes 2100 to 2108 carry licence, organisation and version messages. The 1033 text
            // of 2100 says the interface will run in demo mode.
            _errorText.Add(2100, new Dictionary<int, string>()
            {
                { 1031, "Die Lizenz konnte nicht verifiziert werden. Die CRM Word Schnittstelle wird im Demo Modus ausgeführt."},
                { 1033, "The licence could not be verified. CRM Word Interface will run in Demo mode."}
            });
            _errorText.Add(2101, new Dictionary<int, string>()
            {
                { 1031, "Der Organisationsname konnte nicht ermittelt werden."},
                { 1033, "Organisation Name could not be found."}
            });
            _errorText.Add(2102, new Dictionary<int, string>()
            {
                { 1031, "Es wurde kein Lizenzschlüssel eingetragen."},
                { 1033, "Licencekey not found."}
            });
            // Has exactly the same texts as 2102. Callers can tell the two apart only by the code
            // number, not by the message.
            _errorText.Add(2103, new Dictionary<int, string>()
            {
                { 1031, "Es wurde kein Lizenzschlüssel eingetragen."},
                { 1033, "Licencekey not found."}
            });
            _errorText.Add(2104, new Dictionary<int, string>()
            {
                { 1031, "Lizenzschlüssel ungültig."},
                { 1033, "Licencekey invalid."}
            });
            _errorText.Add(2105, new Dictionary<int, string>()
            {
                { 1031, "Versionsprüfung fehlgeschlagen."},
                { 1033, "Version check failed."}
            });
             _errorText.Add(2106, new Dictionary<int, string>()
            {
                { 1031, "Lizensschlüssel felht oder ist ungültig."},
                { 1033, "Licencekey missing or invalid."}
            });
            _errorText.Add(2107, new Dictionary<int, string>()
            {
                { 1031, "Die OrganisationsId konnte nicht ermittelt werden."},
                { 1033, "OrganisationId could not be found."}
            });
            _errorText.Add(2108, new Dictionary<int, string>()
            {
                { 1031, "Diese CRM Version wird durch die installierte Schnittstellen Version nicht unterstützt."},
                { 1033, "This CRM version is not supported by the installed interface version."}
            });
            // Codes 3001 to 3005 carry messages about loading templates and about file types, file
            // extensions and file names.
            _errorText.Add(3001, new Dictionary<int, string>()
            {
                { 1031, "Die Vorlage konnte nicht geladen werden."},
                { 1033, "Could not load Template."}
            });
            _errorText.Add(3002, new Dictionary<int, string>()
            {
                { 1031, "Die Vorlage konnte nicht gefunden werden."},
                { 1033, "Could not find Template."}
            });
            _errorText.Add(3003, new Dictionary<int, string>()
            {
                { 1031, "Dieser Dateityp wird nicht unterstützt."},
                { 1033, "This filetype is not supported."}
            });
            _errorText.Add(3004, new Dictionary<int, string>()
            {
                { 1031, "Die Datei hat keine Endung."},
                { 1033, "The File has no extension."}
            });
            _errorText.Add(3005, new Dictionary<int, string>()
            {
                { 1031, "Dateiname fehlt.."},
                { 1033, "Filename missing."}
            });
            // Codes 4001 to 4003 carry messages about parsing a template and the
            // ParticipationTypeMask value.
            _errorText.Add(4001, new Dictionary<int, string>()
            {
                { 1031, "Fehler beim auslesen der Vorlage."},
                { 1033, "Error parsing the template."}
            });
            _errorText.Add(4002, new Dictionary<int, string>()
            {
                { 1031, "Es wurde kein Wert für ParticipationTypeMask angegeben."},
                { 1033, "ParticipationTypeMask value missing."}
            });
            _errorText.Add(4003, new Dictionary<int, string>()
            {
                { 1031, "Unbekannter Wert6 für ParticipationTypeMask."},
                { 1033, "Unknown ParticipationTypeMask value."}
            });
            // Codes 5001, 5004 and 5016 share one text, as do 5007 and 5008. Callers need the code
            // to tell these cases apart.
            _errorText.Add(5001, new Dictionary<int, string>()
            {
                { 1031, "Die angegebene Entität konnte im System nicht gefunden werden."},
                { 1033, "The entity was not found in the system."}
            });
            _errorText.Add(5002, new Dictionary<int, string>()
            {
                { 1031, "Die Abfrage ist falsch formatiert."},
                { 1033, "The Query is malformed."}
            });
            _errorText.Add(5003, new Dictionary<int, string>()
            {
                { 1031, "Das angegebene Attribut wurde in keiner der zu verknüpfenden Entitäten gefunden."},
                { 1033, "The Entities to be linked don't contain the named attribute."}
            });
            _errorText.Add(5004, new Dictionary<int, string>()
            {
                { 1031, "Die angegebene Entität konnte im System nicht gefunden werden."},
                { 1033, "The entity was not found in the system."}
            });
            _errorText.Add(5005, new Dictionary<int, string>()
            {
                { 1031, "Der Typ des Bedingungsattributes konnte nicht bestimmt werden."},
                { 1033, "The type of the condition attribute could not be determined."}
            });
            _errorText.Add(5006, new Dictionary<int, string>()
            {
                { 1031, "Der Typ des Bedingungsattributes wird nicht unterstützt."},
                { 1033, "The type of the condition attribute is not supported."}
            });
            _errorText.Add(5007, new Dictionary<int, string>()
            {
                { 1031, "Das Bedingungsattribute konnte nicht gefunden werden."},
                { 1033, "The condition attribute could not be found."}
            });
            _errorText.Add(5008, new Dictionary<int, string>()
            {
                { 1031, "Das Bedingungsattribute konnte nicht gefunden werden."},
                { 1033, "The condition attribute could not be found."}
            });
            _errorText.Add(5009, new Dictionary<int, string>()
            {
                { 1031, "Der Vergleichsoperator wurde nicht erkannt."},
                { 1033, "The condition operator was not recognized."}
            });
            // Codes 5010 and 5011 carry messages about resolving an alias against the document's
            // custom file properties.
            _errorText.Add(5010, new Dictionary<int, string>()
            {
                { 1031, "Ein Alias konnte nicht aufgelöst werden, da das Dokument keine erweiterten Eigenschaften enthält."},
                { 1033, "An alias could not be resolved. The document does not contain custom file properties."}
            });
            _errorText.Add(5011, new Dictionary<int, string>()
            {
                { 1031, "Der angegebene Alias wurde nicht gefunden."},
                { 1033, "The alias could not be found."}
            });
            _errorText.Add(5012, new Dictionary<int, string>()
            {
                { 1031, "Fehler beim generieren der Abfrage."},
                { 1033, "Error generating the query."}
            });
            _errorText.Add(5013, new Dictionary<int, string>()
            {
                { 1031, "Das gesuchte Attribut ist im Ergebnis nicht enthalten."},
                { 1033, "The Result does not contain this attribute."}
            });
            _errorText.Add(5014, new Dictionary<int, string>()
            {
                { 1031, "Der angegebene ObjectTypeCode wurde nicht gefunden."},
                { 1033, "The ObjectTypeCode could not be found."}
            });
            _errorText.Add(5015, new Dictionary<int, string>()
            {
                { 1031, "Das angegebene Attribut konnte in der Entität nicht gefunden werden."},
                { 1033, "The Entity does not contain this attribute."}
            });
            _errorText.Add(5016, new Dictionary<int, string>()
            {
                { 1031, "Die angegebene Entität konnte im System nicht gefunden werden."},
                { 1033, "The entity was not found in the system."}
            });
            _errorText.Add(5017, new Dictionary<int, string>()
            {
                { 1031, "Die Verknüpfungsattribute sind falsch formatiert."},
                { 1033, "The connecting attributes are formated wrong."}
            });
            // 6100 and 6301 stand alone in their ranges: too many linked entities in a query, and
            // failed access to a SharePoint server.
            _errorText.Add(6100, new Dictionary<int, string>()
            {
                { 1031, "Die Abfrage enthält zu viele verknüpfte Entitäten."},
                { 1033, "The query contains too many linked entities."}
            });
            _errorText.Add(6301, new Dictionary<int, string>()
            {
                { 1031, "Zugriff auf den SharePoint Server fehlgeschlagen."},
                { 1033, "Access to SharePoint server failed."}
            });
            // Codes 7001 to 7013 carry messages about filling fields, text and paragraph nodes,
            // conditions, table rows, URLs and file access or download.
            _errorText.Add(7001, new Dictionary<int, string>()
            {
                { 1031, "Der Datentyp des Feldes wird nicht unterstützt."},
                { 1033, "The data type of the field is unsupported."}
            });
            _errorText.Add(7002, new Dictionary<int, string>()
            {
                { 1031, "Fehler beim ausfüllen des Feldes."},
                { 1033, "Error filling the field."}
            });
            _errorText.Add(7003, new Dictionary<int, string>()
            {
                { 1031, "Es konnte kein Text-Knoten gefunden werden."},
                { 1033, "No Text Node could be found."}
            });
            _errorText.Add(7004, new Dictionary<int, string>()
            {
                { 1031, "Es konnte kein Paragraph-Knoten gefunden werden."},
                { 1033, "No Paragraph Node could be found."}
            });
            _errorText.Add(7005, new Dictionary<int, string>()
            {
                { 1031, "Die Bedingung ist falsch formatiert."},
                { 1033, "The condition is malformed."}
            });
            _errorText.Add(7006, new Dictionary<int, string>()
            {
                { 1031, "Die angegebene URL ist ungültig."},
                { 1033, "The provided URL is invalid."}
            });
            _errorText.Add(7007, new Dictionary<int, string>()
            {
                { 1031, "Das TableRow Element hat kein übergeordnetes Table Element."},
                { 1033, "The TableRow element has no parent table element."}
            });
            _errorText.Add(7008, new Dictionary<int, string>()
            {
                { 1031, "Fehler beim parsen der Zeilennummern."},
                { 1033, "Error parsing the rownumbers."}
            });
            _errorText.Add(7009, new Dictionary<int, string>()
            {
                { 1031, "Der Datentyp dieses Felder wird für Bedingungen nicht unterstützt."},
                { 1033, "The datatype of this field is unsupported for conditions."}
            });
            _errorText.Add(7010, new Dictionary<int, string>()
            {
                { 1031, "Die Datei konnte nicht gefunden werden oder auf die Datei konnte nicht zugegriffen werden."},
                { 1033, "The file could not be found or the file could not be accessed."}
            });
            _errorText.Add(7011, new Dictionary<int, string>()
            {
                { 1031, "Condition Tags werden innerhalb von Tabellen oder anderen Condition Tags nicht unterstützt."},
                { 1033, "Condition tags inside of tables or other condition tags are not supported."}
            });
            _errorText.Add(7012, new Dictionary<int, string>()
            {
                { 1031, "Die Datei konnte nicht heruntergeladen werden."},
                { 1033, "The file could not be downloaded."}
            });
            _errorText.Add(7013, new Dictionary<int, string>()
            {
                { 1031, "Es wurden keine Daten für die Tabelle gefunden."},
                { 1033, "No data found for table."}
            });
            // The fallback target for any code not present in the table. Removing or renumbering
            // it makes GetErrorTextByCode throw for unknown codes.
            _errorText.Add(9000, new Dictionary<int, string>()
            {
                { 1031, "Allgemeiner Fehler"},
                { 1033, "General Error"}
            });

            // Built after the error table. Keys must match the parameter names that callers pass
            // to GetErrorDetailName exactly, including case.
            _detailNames = new Dictionary<string, Dictionary<int, string>>();
            // Both languages use the same label here, so a lookup returns "ErrorCode" whatever the
            // language.
            _detailNames.Add("ErrorCode", new Dictionary<int, string>()
            {
                { 1031, "ErrorCode" },
                { 1033, "ErrorCode" }
            });
            _detailNames.Add("EntityName", new Dictionary<int, string>()
            {
                { 1031, "Name der Entität" },
                { 1033, "Entity Name" }
            });
            // The labels state that this parameter holds a GUID, in both languages.
            _detailNames.Add("TemplateId", new Dictionary<int, string>()
            {
                { 1031, "GUID der Vorlage" },
                { 1033, "GUID of the Template" }
            });
            _detailNames.Add("TemplateUrl", new Dictionary<int, string>()
            {
                { 1031, "URL der Vorlage" },
                { 1033, "URL of the Template" }
            });
            _detailNames.Add("TagTitle", new Dictionary<int, string>()
            {
                { 1031, "Titel des Feldes" },
                { 1033, "Title of the Field" }
            });
            _detailNames.Add("QueryString", new Dictionary<int, string>()
            {
                { 1031, "Abfrage" },
                { 1033, "Query" }
            });
            _detailNames.Add("AttributeName", new Dictionary<int, string>()
            {
                { 1031, "Name des Attributes" },
                { 1033, "Attribute Name" }
            });
            _detailNames.Add("AttributeType", new Dictionary<int, string>()
            {
                { 1031, "Typ des Attributes" },
                { 1033, "Attribute Type" }
            });
            _detailNames.Add("ConditionString", new Dictionary<int, string>()
            {
                { 1031, "Bedingung" },
                { 1033, "Condition" }
            });
            _detailNames.Add("ConditionOperatorString", new Dictionary<int, string>()
            {
                { 1031, "Vergleichsoperator" },
                { 1033, "Condition Operator" }
            });
            // Another entry whose label is the same in both languages.
            _detailNames.Add("TagString", new Dictionary<int, string>()
            {
                { 1031, "Tag" },
                { 1033, "Tag" }
            });
            _detailNames.Add("DataType", new Dictionary<int, string>()
            {
                { 1031, "Datentyp" },
                { 1033, "Data Type" }
            });
            // Label kept identical to the key in both languages, like ErrorCode and TypeCodeInt.
            _detailNames.Add("ParticipationTypeMaskString", new Dictionary<int, string>()
            {
                { 1031, "ParticipationTypeMask" },
                { 1033, "ParticipationTypeMask" }
            });
            // The key differs from the label: callers pass "TypeCodeInt" and users see
            // "ObjectTypeCode", the same term error 5014 uses.
            _detailNames.Add("TypeCodeInt", new Dictionary<int, string>()
            {
                { 1031, "ObjectTypeCode" },
                { 1033, "ObjectTypeCode" }
            });
            _detailNames.Add("FileExtension", new Dictionary<int, string>()
            {
                { 1031, "Dateiendung" },
                { 1033, "File Extension" }
            });
            _detailNames.Add("FileName", new Dictionary<int, string>()
            {
                { 1031, "Dateiname" },
                { 1033, "Filename" }
            });
            // The last entry added. Names not added here are returned to callers unchanged by
            // GetErrorDetailName.
            _detailNames.Add("DownloadError", new Dictionary<int, string>()
            {
                { 1031, "Download Fehler" },
                { 1033, "Download Error" }
            });
        }

        #endregion
    }
}
