/*
 * Keeps an unmanaged CRM solution whose entity components decide which entities get a Word ribbon
 * button, and handles related setup: demo templates, a daily bulk-delete job for temporary
 * annotations, licence request XML, the installed version and removal of old plug-ins.
 * GetCustomizationSolution finds or creates that solution, creating its publisher through
 * GetPublisher first, and every button method starts from it. A button change takes two calls.
 * UpdateWordButtonsPrepare adds the newly chosen entities, exports the solution and rewrites its
 * customizations.xml with ribbon XML from the builder methods further down, returning the zip as
 * Base64. UpdateWordButtonsFinish then removes the deselected entities, so it must run after
 * Prepare, which works out the removed entities while they are still in the solution.
 */
#region Using Directives

using Torvarix.Crm.WordInterface.Configurator.Library;

using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;

using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;

#endregion Using Directives

namespace Torvarix.Crm.WordInterface.Configurator
{
	/// <summary>
	/// This is the main external class to use the WordMethods class covering things like templates and office integration.
	/// </summary>
	internal static class WordMethods
	{
		#region Constants

		/// <summary>
		/// Used only when GetPublisher has to create the publisher, as its option value prefix.
		/// </summary>
		private const int CustomizationValuePrefix = 12215;
		/// <summary>
		/// Used only when the publisher is created; the generated ribbon ids use the same text as a
		/// literal.
		/// </summary>
		private const string CustomizationPrefix = "cwipub";
		/// <summary>
		/// Used as both the solution version and the publisher version number when either is
		/// created.
		/// </summary>
		private const string CustomizationVersion = "9.0.0";
		private const string PublisherFriendlyName = "CRM Word Interface Customization Publisher";
		/// <summary>
		/// GetPublisher's fetch XML repeats this unique name as a literal, so the two must be kept
		/// in sync.
		/// </summary>
		private const string PublisherUniqueName = "cwipublisher";
		private const string SolutionFriendlyName = "CRM-Word-Interface Customization Solution";
		/// <summary>
		/// GetCustomizationSolution's fetch XML repeats this name as a literal, and the add and
		/// remove component requests target the solution by it.
		/// </summary>
		private const string SolutionUniqueName = "cwicustomizations";

		#endregion Constants

		#region Methods

		/// <summary>
		/// Builds one entity element per entity metadata id in the customization solution and
		/// returns it without indentation. For example, two entities give &lt;entitylist&gt; with
		/// two &lt;entity metaDataId="..."/&gt; children, and an empty solution gives
		/// &lt;entitylist /&gt;. Because GetCustomizationSolution runs first, calling this can
		/// create the solution and its publisher.
		/// </summary>
		public static string GetButtonEntities(PluginContext context)
		{
			XElement result = new XElement("entitylist");

			foreach (Guid metaId in Tools.GetCustomizationEntityMetaIds(context, GetCustomizationSolution(context)))
			{
				result.Add(new XElement("entity", new XAttribute("metaDataId", metaId)));
			}

			return result.ToString(SaveOptions.DisableFormatting);
		}

		/// <summary>
		/// Compares the solution's current entities with newButtons and adds the new ones. It then
		/// exports the unmanaged solution and returns a Base64 zip in which each entity's ribbon
		/// diff is stripped of this button XML and, for newly added entities only, filled again.
		/// Example: current {A, B} and new {B, C} add C, strip A's ribbon and rebuild C's, and
		/// leave B untouched. A stays in the solution until UpdateWordButtonsFinish.
		/// </summary>
		public static string UpdateWordButtonsPrepare(PluginContext context, List<Guid> newButtons)
		{
			// Read before any component is added, so removeList still contains deselected entities
			// and addList contains only entities not yet in the solution.
			List<Guid> currentButtons = Tools.GetCustomizationEntityMetaIds(context, GetCustomizationSolution(context));
			#region Add entity to solution
			List<Guid> addButtons = newButtons.Where(entity => !currentButtons.Contains(entity)).ToList();
			// Logical names are needed because customizations.xml identifies each ribbon diff by
			// entity name, not by metadata id.
			List<String> addList = newButtons.Where(entity => !currentButtons.Contains(entity)).Select(metaId => Tools.GetLogicalNameByMetaId(context, metaId)).ToList();
			List<String> removeList = currentButtons.Where(entity => !newButtons.Contains(entity)).Select(metaId => Tools.GetLogicalNameByMetaId(context, metaId)).ToList();

			// Components are added without required components or subcomponents, so the export
			// carries the entity shell and its ribbon diff rather than its fields and forms.
			IEnumerable<AddSolutionComponentRequest> addRequests = addButtons.Select(addButton => new AddSolutionComponentRequest
			{
				ComponentId = addButton,
				ComponentType = (int)SolutionComponent.ComponentTypes.Entity,
				AddRequiredComponents = false,
				SolutionUniqueName = SolutionUniqueName,
				DoNotIncludeSubcomponents = true
			});

			// The entities must be in the solution before the export, or their ribbon diffs would
			// not appear in customizations.xml to be edited.
			foreach (AddSolutionComponentRequest addRequest in addRequests)
			{
				context.OrganizationServiceSystem.Execute(addRequest);
			}
			#endregion Add entity to solution

			#region Add necessary ribbon customization
			ExportSolutionRequest exportSolutionRequest = new ExportSolutionRequest
			{
				Managed = false,
				SolutionName = SolutionUniqueName,
			};

			// The export reflects the components added above, with the removed entities still
			// present.
			ExportSolutionResponse exportSolutionResponse = (ExportSolutionResponse)context.OrganizationServiceSystem.Execute(exportSolutionRequest);

			// The output zip is built in memory, and it is finished only once outZipArchive is
			// disposed. ZipArchive disposes the stream it wraps, but MemoryStream.ToArray still
			// works afterwards, which is why the return sits outside the archive's using block.
			using (MemoryStream outMemoryStream = new MemoryStream())
			{
				using (MemoryStream tempMemoryStream = new MemoryStream())
				{
					tempMemoryStream.Write(exportSolutionResponse.ExportSolutionFile, 0, exportSolutionResponse.ExportSolutionFile.Length);

					using (ZipArchive tempZipArchive = new ZipArchive(tempMemoryStream, ZipArchiveMode.Read))
					{
						using (ZipArchive outZipArchive = new ZipArchive(outMemoryStream, ZipArchiveMode.Create))
						{
							// Each entry is copied under the same full name, so the rebuilt
							// archive keeps the exported layout.
							foreach (ZipArchiveEntry entry in tempZipArchive.Entries)
							{
								using (Stream tempStream = entry.Open())
								{
									using (Stream outStream = outZipArchive.CreateEntry(entry.FullName).Open())
									{
										// Matched on the file name alone, ignoring case, so a
										// customizations.xml in any folder of the archive is
										// parsed and rewritten.
										if (entry.Name.ToLower() == "customizations.xml")
										{
											XElement customizations = XElement.Load(tempStream);

											foreach (XElement ribbonDiff in customizations.Descendants(XName.Get("RibbonDiffXml")))
											{
												// The entity name comes from the Name element beside
												// the ribbon diff. A missing parent or Name gives
												// null, which the check below skips, and lowercasing
												// lets it be compared with the logical names in
												// addList and removeList.
												string entityName = ribbonDiff.Parent?.Element("Name")?.Value.ToLowerInvariant();

												// Entities that are neither added nor removed keep
												// their ribbon diff exactly as exported.
												if (string.IsNullOrWhiteSpace(entityName) || (!removeList.Contains(entityName) && !addList.Contains(entityName)))
												{
													continue;
												}

												// Each list is materialised once, so the same
												// element instances go to Tools.RemoveDuplicate and
												// are then inserted below.
												List<XElement> commandDefinitions = GetCommandDefinitions(entityName).ToList();
												XElement customActions = GetCustomActionXml(entityName);
												List<XElement> buttonCustomActions = GetButtonCustomActions(entityName).ToList();
												List<XElement> enableRules = GetEnableRules(entityName).ToList();
												List<XElement> locLabels = GetLocLabels(entityName).ToList();

												// All five cleanup calls run for both added and
												// removed entities. For a removed entity they are
												// the only change made to its ribbon diff before the
												// loop moves on.
												Tools.RemoveDuplicate(ribbonDiff, customActions.Elements());
												Tools.RemoveDuplicate(ribbonDiff, buttonCustomActions);
												Tools.RemoveDuplicate(ribbonDiff, commandDefinitions);

												/* To fix issues with the onload event when using modern ribbon extension,
												 * we create a new node with the same enable rules as previously used for each entity.
												*/
												Tools.RemoveDuplicate(ribbonDiff, enableRules);
												Tools.RemoveDuplicate(ribbonDiff, locLabels);

												// Exit if entity is not currently used
												if (!addList.Contains(entityName))
												{
													continue;
												}

												// This and the blocks below create each missing
												// container directly under the ribbon diff before
												// adding to it, so exports without CustomActions,
												// RuleDefinitions/EnableRules, CommandDefinitions or
												// LocLabels still receive the button.
												XElement xCustomActions = ribbonDiff.Element("CustomActions");
												if (xCustomActions == null)
												{
													xCustomActions = new XElement("CustomActions");
													ribbonDiff.Add(xCustomActions);
												}
												// Only the three buttons from GetButtonCustomActions
												// are inserted; GetCustomActionXml's scaling actions
												// take part only in the cleanup above.
												xCustomActions.Add(buttonCustomActions);

												XElement xRuleDefinitions = ribbonDiff.Element("RuleDefinitions");
												if (xRuleDefinitions == null)
												{
													xRuleDefinitions = new XElement("RuleDefinitions");
													ribbonDiff.Add(xRuleDefinitions);
												}

												XElement xEnableRules = xRuleDefinitions.Element("EnableRules");
												if (xEnableRules == null)
												{
													xEnableRules = new XElement("EnableRules");
													xRuleDefinitions.Add(xEnableRules);
												}
												xEnableRules.Add(enableRules);

												XElement xCommandDefinitions = ribbonDiff.Element("CommandDefinitions");
												if (xCommandDefinitions == null)
												{
													xCommandDefinitions = new XElement("CommandDefinitions");
													ribbonDiff.Add(xCommandDefinitions);
												}
												xCommandDefinitions.Add(commandDefinitions);

												XElement xLocLabels = ribbonDiff.Element(XName.Get("LocLabels"));
												if (xLocLabels == null)
												{
													xLocLabels = new XElement("LocLabels");
													ribbonDiff.Add(xLocLabels);
												}
												xLocLabels.Add(locLabels);
											}

											// The modified tree is written into the new archive
											// entry under the original name.
											customizations.Save(outStream);
										}
										else
										{
											// All other entries are copied byte for byte.
											tempStream.CopyTo(outStream);
										}
									}
								}
							}
						}
					}
				}
				return Convert.ToBase64String(outMemoryStream.ToArray());
			}
			#endregion Add necessary ribbon customization
		}

		/// <summary>
		/// Recomputes the entities that are in the solution but absent from newButtons, then
		/// removes each one from the solution. Once Prepare has added the new ones, the current set
		/// is the old set plus newButtons, so only deselected entities are removed. Passing an
		/// empty list removes every entity component.
		/// </summary>
		public static void UpdateWordButtonsFinish(PluginContext context, List<Guid> newButtons)
		{
			List<Guid> currentButtons = Tools.GetCustomizationEntityMetaIds(context, GetCustomizationSolution(context));
			List<Guid> removeButtons = currentButtons.Where(entity => !newButtons.Contains(entity)).ToList();

			foreach (Guid removeButton in removeButtons)
			{
				RemoveSolutionComponentRequest remove = new RemoveSolutionComponentRequest
				{
					ComponentId = removeButton,
					ComponentType = (int)SolutionComponent.ComponentTypes.Entity,
					SolutionUniqueName = SolutionUniqueName,
				};

				context.OrganizationServiceSystem.Execute(remove);
			}
		}

		/// <summary>
		/// Creates a demo template for quotes and one for accounts.
		/// </summary>
		/// <param name="context"></param>
		public static void CreateDemoTemplate(PluginContext context)
		{
			// The user's language id picks the localised name, file name and document content for
			// both demo templates.
			int userLcid = Tools.GetUserLcid(context);

			#region Quote
			/* Create a template for quotes */
			// Create template
			Entity newTemplate = new Entity("donau_wordtemplate")
			{
				["donau_name"] = StringResources.GetQuoteDemoTemplateName(userLcid),
				["donau_entityname"] = "quote"
			};

			// The template must exist first, because its id becomes the objectid of the annotation
			// that holds the Word file.
			Guid templateGuid = context.OrganizationServiceUser.Create(newTemplate);

			// Now create and associate template file
			Entity templateFile = new Entity("annotation")
			{
				["filename"] = StringResources.GetQuoteDemoTemplateFileName(userLcid),
				["isdocument"] = true,
				["objectid"] = new EntityReference("donau_wordtemplate", templateGuid),
				["objecttypecode"] = "donau_wordtemplate",
				["subject"] = StringResources.GetQuoteDemoTemplateName(userLcid),
				["documentbody"] = StringResources.GetQuoteDemoTemplateBase64(userLcid)
			};

			// The annotation is created as a document attached to the template record, with the
			// Base64 content from StringResources as its body.
			context.OrganizationServiceUser.Create(templateFile);
			#endregion Quote

			#region Account
			/* Create a template for accounts */
			// Create template
			newTemplate = new Entity("donau_wordtemplate")
			{
				["donau_name"] = StringResources.GetAccountDemoTemplateName(userLcid),
				["donau_entityname"] = "account"
			};

			// Repeats the quote steps for accounts, reusing the same two variables.
			templateGuid = context.OrganizationServiceUser.Create(newTemplate);

			// Now create and associate template file
			templateFile = new Entity("annotation")
			{
				["filename"] = StringResources.GetAccountDemoTemplateFileName(userLcid),
				["isdocument"] = true,
				["objectid"] = new EntityReference("donau_wordtemplate", templateGuid),
				["objecttypecode"] = "donau_wordtemplate",
				["subject"] = StringResources.GetAccountDemoTemplateName(userLcid),
				["documentbody"] = StringResources.GetAccountDemoTemplateBase64(userLcid)
			};

			context.OrganizationServiceUser.Create(templateFile);
			#endregion Account
		}

		/// <summary>
		/// Adds a type element set to Enterprise only when the request has none, then returns it as
		/// indented XML. The passed element is changed in place, so the caller's copy carries the
		/// new element too. Example: &lt;request&gt;&lt;id&gt;x&lt;/id&gt;&lt;/request&gt; becomes
		/// the same element with &lt;type&gt;Enterprise&lt;/type&gt; appended.
		/// </summary>
		public static string CreateLicenceRequest(XElement baseLicenseRequest)
		{
			// Add type element with value "Enterprise" if we don't have it already
			XElement typeElement = baseLicenseRequest.Element("type");

			if (typeElement == null)
			{
				baseLicenseRequest.Add(new XElement("type", "Enterprise"));
			}

			return baseLicenseRequest.ToString();
		}

		public static void CreateBulkDeleteJob(PluginContext context)
		{
			// Only the annotation id is selected, which is all the bulk delete needs to identify
			// records.
			QueryExpression query = new QueryExpression
			{
				EntityName = "annotation",
				ColumnSet = new ColumnSet("annotationid"),
			};

			// The top-level conditions and the nested OR filter are combined with AND. A note
			// qualifies only if it has no object, was created more than one day ago and has one of
			// the two subjects.
			query.Criteria.Conditions.Add(new ConditionExpression("objectid", ConditionOperator.Null));
			query.Criteria.Conditions.Add(new ConditionExpression("createdon", ConditionOperator.OlderThanXDays, 1));
			query.Criteria.Filters.Add(new FilterExpression
			{
				FilterOperator = LogicalOperator.Or,
				Conditions =
				{
					new ConditionExpression("subject", ConditionOperator.Equal, "CrmWordInterfaceDocument"),
					new ConditionExpression("subject", ConditionOperator.Equal, "CrmWordInterfaceMultiDocumentRequest")
				}
			});

			// The job recurs daily. StartDateTime is midnight UTC of the next day plus three
			// hours; called at 22:15 UTC, for example, its first run is at 03:00 UTC the following
			// day. No email is sent, so both recipient arrays are empty.
			BulkDeleteRequest deleteJob = new BulkDeleteRequest
			{
				JobName = "Crm Word Interface - Temp Annotations",
				QuerySet = new QueryExpression[1] { query },
				RecurrencePattern = @"FREQ=DAILY;",
				SendEmailNotification = false,
				StartDateTime = DateTime.UtcNow.Date.AddDays(1).AddHours(3),
				ToRecipients = Array.Empty<Guid>(),
				CCRecipients = Array.Empty<Guid>()
			};

			context.OrganizationServiceSystem.Execute(deleteJob);
		}

		/// <summary>
		/// Looks for a recurring bulk-delete operation with the name used in CreateBulkDeleteJob
		/// and deletes the first one returned. If there is none, nothing happens.
		/// </summary>
		public static void RemoveBulkDeleteJob(PluginContext context)
		{
			EntityCollection results = context.OrganizationServiceSystem.RetrieveMultiple(new FetchExpression(@"<fetch mapping='logical' version='1.0' ><entity name='bulkdeleteoperation'><filter ><condition value='Crm Word Interface - Temp Annotations' attribute='name' operator='eq' /><condition value='1' attribute='isrecurring' operator='eq' /></filter><attribute name='bulkdeleteoperationid' /></entity></fetch>"));

			if (results.Entities.Count > 0)
			{
				context.OrganizationServiceSystem.Delete("bulkdeleteoperation", (Guid)results.Entities[0]["bulkdeleteoperationid"]);
			}
		}

		/// <summary>
		/// Returns the ID of the customization solution and will create it if necessary.
		/// </summary>
		/// <param name="context"></param>
		/// <returns></returns>
		public static Guid GetCustomizationSolution(PluginContext context)
		{
			// Looks the solution up by unique name; the literal must equal SolutionUniqueName.
			EntityCollection results = context.OrganizationServiceSystem.RetrieveMultiple(new FetchExpression(@"<fetch mapping='logical' version='1.0' ><entity name='solution'><attribute name='solutionid' /><filter ><condition value='cwicustomizations' attribute='uniquename' operator='eq' /></filter></entity></fetch>"));

			if (results.Entities.Count > 0)
			{
				// The first match wins, so lookups never create a second solution under this name.
				return (Guid)results.Entities[0].Attributes["solutionid"];
			}

			// Creating the solution needs a publisher reference, so GetPublisher runs first and
			// may create the publisher as well.
			Entity customizationSolution = new Entity("solution")
			{
				["publisherid"] = new EntityReference("publisher", GetPublisher(context)),
				["uniquename"] = SolutionUniqueName,
				["friendlyname"] = SolutionFriendlyName,
				["version"] = CustomizationVersion
			};

			// Create returns the new record id, so callers get the same kind of id from both
			// branches.
			return context.OrganizationServiceSystem.Create(customizationSolution);
		}

		/// <summary>
		/// Returns the ID of the customization publisher and will create it if necessary.
		/// </summary>
		/// <param name="context"></param>
		/// <returns></returns>
		public static Guid GetPublisher(PluginContext context)
		{
			// Looks the publisher up by unique name; the literal must equal PublisherUniqueName.
			EntityCollection results = context.OrganizationServiceSystem.RetrieveMultiple(new FetchExpression(@"<fetch mapping='logical' version='1.0' ><entity name='publisher'><attribute name='publisherid' /><filter ><condition value='cwipublisher' attribute='uniquename' operator='eq' /></filter></entity></fetch>"));

			if (results.Entities.Count > 0)
			{
				return (Guid)results.Entities[0].Attributes["publisherid"];
			}

			// Reached only when no publisher matched, and built entirely from the constants above.
			Entity customizationPublisher = new Entity("publisher")
			{
				["customizationoptionvalueprefix"] = CustomizationValuePrefix,
				["customizationprefix"] = CustomizationPrefix,
				["friendlyname"] = PublisherFriendlyName,
				["uniquename"] = PublisherUniqueName,
				["versionnumber"] = CustomizationVersion
			};

			return context.OrganizationServiceSystem.Create(customizationPublisher);
		}

		/// <summary>
		/// Yields two commands for the entity, one for the form button and one for the grid
		/// buttons. Their ids must match the Command attributes in GetButtonCustomActions, and
		/// their EnableRule ids must match those in GetEnableRules. For entityName "account" the
		/// form command id is cwipub.account.CWIGroup.Button.Word.Command. Being an iterator, it
		/// builds new elements each time it is enumerated.
		/// </summary>
		public static IEnumerable<XElement> GetCommandDefinitions(string entityName)
		{
			yield return new XElement("CommandDefinition",
				new XAttribute("Id", $"cwipub.{entityName}.CWIGroup.Button.Word.Command"), // Have a command for each button
				new XElement("EnableRules", // Only allow to open the interface once we've saved the record
					new XElement("EnableRule", new XAttribute("Id", $"cwipub.{entityName}.form.NotNew.EnableRule"))
				),
				new XElement("DisplayRules"), // always show
				new XElement(
					"Actions", // call the interface
					new XElement("JavaScriptFunction",
						new XAttribute("Library", "$webresource:donau_/cwi/WordButton.js"),
						new XAttribute("FunctionName", "Torvarix.Word.OpenTemplateExplorer"),
						new XElement("CrmParameter", new XAttribute("Value", "PrimaryControl"))
					)
				)
			);

			// Besides the primary control, the grid command passes the references of the selected
			// rows to the same script function.
			yield return new XElement("CommandDefinition",
				new XAttribute("Id", $"cwipub.{entityName}.CWIGroup.Button.Word.GridCommand"), // Have a command for each button
				new XElement("EnableRules", // Only show button if at least one record is selected
					new XElement("EnableRule", new XAttribute("Id", $"cwipub.{entityName}.form.RecordSelected.EnableRule"))
				),
				new XElement("DisplayRules"), // always show
				new XElement(
					"Actions", // call the interface
					new XElement("JavaScriptFunction",
						new XAttribute("Library", "$webresource:donau_/cwi/WordButton.js"),
						new XAttribute("FunctionName", "Torvarix.Word.OpenTemplateExplorer"),
						new XElement("CrmParameter", new XAttribute("Value", "PrimaryControl")),
						new XElement("CrmParameter", new XAttribute("Value", "SelectedControlSelectedItemReferences"))
					)
				)
			);
		}

		/// <summary>
		/// Yields three custom actions for the entity: one on the form, one on the home page grid
		/// and one on subgrids. The form button calls the Command definition, and both grid buttons
		/// call the GridCommand definition. Titles and labels use $LocLabels ids that GetLocLabels
		/// defines for the same entity name.
		/// </summary>
		public static IEnumerable<XElement> GetButtonCustomActions(string entityName)
		{
			yield return new XElement("CustomAction",
				new XAttribute("Id", $"cwipub.Form.{entityName}.CWIGroup.CustomAction"),
				new XAttribute("Location", $"Mscrm.Form.{entityName}.MainTab.Groups._children"), // To make ribbon aware of it
				new XAttribute("Sequence", "140"), // Place before clipboard popup stuff
				new XElement("CommandUIDefinition",
					new XElement("Group", // The container for our button
						new XAttribute("Id", $"cwipub.Form.{entityName}.CWIGroup.Group"),
						new XAttribute("Command", "Mscrm.Enabled"), // always enabled
						new XAttribute("Title", $"$LocLabels:cwipub.{entityName}.CWIGroup.Title"), // Interface
						new XAttribute("Sequence", "15"), // 15 seems to be ok for x-large things
						new XAttribute("Template", "Mscrm.Templates.Flexible2"), // If someone knows about the difference, please tell me anyway
						new XAttribute("Image32by32Popup", "$webresource:donau_/cwi/images/button_icon.svg"),
						new XElement("Controls",
							new XAttribute("Id", $"cwipub.Form.{entityName}.CWIGroup.Controls"),
							new XElement("Button", // finally the button itself, after all those years
								new XAttribute("Id", $"cwipub.Form.{entityName}.CWIGroup.Button.Word"),
								new XAttribute("Command", $"cwipub.{entityName}.CWIGroup.Button.Word.Command"),
								new XAttribute("Sequence", "10"),
								new XAttribute("LabelText", $"$LocLabels:cwipub.{entityName}.CWIGroup.Button.Word.LabelText"), // Word
								new XAttribute("ToolTipTitle", $"$LocLabels:cwipub.{entityName}.CWIGroup.Button.Word.LabelText"), // Word
								new XAttribute("ToolTipDescription", $"$LocLabels:cwipub.{entityName}.CWIGroup.Button.Word.Description"), // Send to CRM Word Interface
								new XAttribute("TemplateAlias", "o1"),
								new XAttribute("Image16by16", "$webresource:donau_/cwi/images/button_icon.svg"),
								new XAttribute("Image32by32", "$webresource:donau_/cwi/images/button_icon.svg"),
								new XAttribute("ModernImage", "$webresource:donau_/cwi/images/button_icon.svg")
							)
						)
					)
				)
			);

			// Same group and button layout as the form action, placed in the home page grid's main
			// tab and pointing at the grid command.
			yield return new XElement("CustomAction",
				new XAttribute("Id", $"cwipub.HomepageGrid.{entityName}.CWIGroup.CustomAction"),
				new XAttribute("Location", $"Mscrm.HomepageGrid.{entityName}.MainTab.Groups._children"), // To make ribbon aware of it
				new XAttribute("Sequence", "140"), // Place before clipboard popup stuff
				new XElement("CommandUIDefinition",
					new XElement("Group", // The container for our button
						new XAttribute("Id", $"cwipub.HomepageGrid.{entityName}.CWIGroup.Group"),
						new XAttribute("Command", "Mscrm.Enabled"), // always enabled
						new XAttribute("Title", $"$LocLabels:cwipub.{entityName}.CWIGroup.Title"), // Interface
						new XAttribute("Sequence", "15"), // 15 seems to be ok for x-large things
						new XAttribute("Template", "Mscrm.Templates.Flexible2"), // If someone knows about the difference, please tell me anyway
						new XAttribute("Image32by32Popup", "$webresource:donau_/cwi/images/button_icon.svg"),
						new XElement("Controls",
							new XAttribute("Id", $"cwipub.HomepageGrid.{entityName}.CWIGroup.Controls"),
							new XElement("Button", // finally the button itself, after all those years
								new XAttribute("Id", $"cwipub.HomepageGrid.{entityName}.CWIGroup.Button.Word"),
								new XAttribute("Command", $"cwipub.{entityName}.CWIGroup.Button.Word.GridCommand"),
								new XAttribute("Sequence", "10"),
								new XAttribute("LabelText", $"$LocLabels:cwipub.{entityName}.CWIGroup.Button.Word.LabelText"), // Word
								new XAttribute("ToolTipTitle", $"$LocLabels:cwipub.{entityName}.CWIGroup.Button.Word.LabelText"), // Word
								new XAttribute("ToolTipDescription", $"$LocLabels:cwipub.{entityName}.CWIGroup.Button.Word.Description"), // Send to CRM Word Interface
								new XAttribute("TemplateAlias", "o1"),
								new XAttribute("Image16by16", "$webresource:donau_/cwi/images/button_icon.svg"),
								new XAttribute("Image32by32", "$webresource:donau_/cwi/images/button_icon.svg"),
								new XAttribute("ModernImage", "$webresource:donau_/cwi/images/button_icon.svg")
							)
						)
					)
				)
			);

			// Overwrite subgrid index
			yield return new XElement("CustomAction",
				new XAttribute("Id", $"cwipub.SubGrid.{entityName}.CWIGroup.CustomAction"),
				new XAttribute("Location", $"Mscrm.SubGrid.{entityName}.MainTab.Groups._children"), // To make ribbon aware of it
				new XAttribute("Sequence", "140"), // Place before clipboard popup stuff
				new XElement("CommandUIDefinition",
					new XElement("Group", // The container for our button
						new XAttribute("Id", $"cwipub.SubGrid{entityName}.CWIGroup.Group"),
						new XAttribute("Command", "Mscrm.Enabled"), // always enabled
						new XAttribute("Title", $"$LocLabels:cwipub.{entityName}.CWIGroup.Title"), // Interface
						new XAttribute("Sequence", "15"), // 15 seems to be ok for x-large things
						new XAttribute("Template", "Mscrm.Templates.Flexible2"), // If someone knows about the difference, please tell me anyway
						new XAttribute("Image32by32Popup", "$webresource:donau_/cwi/images/button_icon.svg"),
						new XElement("Controls",
							new XAttribute("Id", $"cwipub.SubGrid{entityName}.CWIGroup.Controls"),
							new XElement("Button", // finally the button itself, after all those years
								new XAttribute("Id", $"cwipub.SubGrid{entityName}.CWIGroup.Button.Word"),
								new XAttribute("Command", $"cwipub.{entityName}.CWIGroup.Button.Word.GridCommand"),
								new XAttribute("Sequence", "10"),
								new XAttribute("LabelText", $"$LocLabels:cwipub.{entityName}.CWIGroup.Button.Word.LabelText"), // Word
								new XAttribute("ToolTipTitle", $"$LocLabels:cwipub.{entityName}.CWIGroup.Button.Word.LabelText"), // Word
								new XAttribute("ToolTipDescription", $"$LocLabels:cwipub.{entityName}.CWIGroup.Button.Word.Description"), // Send to CRM Word Interface
								new XAttribute("TemplateAlias", "o1"),
								new XAttribute("Image16by16", "$webresource:donau_/cwi/images/button_icon.svg"),
								new XAttribute("Image32by32", "$webresource:donau_/cwi/images/button_icon.svg"),
								new XAttribute("ModernImage", "$webresource:donau_/cwi/images/button_icon.svg")
							)
						)
					)
				)
			);
		}

		/// <summary>
		/// Returns one CustomActions wrapper with four actions. Three are scaling entries (a
		/// MaxSize and two Scale steps) for the form group whose id
		/// cwipub.{entityName}.form.CWIGroup.Group is defined by the fourth action. In
		/// UpdateWordButtonsPrepare only its child elements are handed to Tools.RemoveDuplicate;
		/// the wrapper itself is not inserted.
		/// </summary>
		public static XElement GetCustomActionXml(string entityName)
		{
			return new XElement("CustomActions",
				new XElement("CustomAction",
					new XAttribute("Id", $"cwipub.{entityName}.form.CWIGroup.MaxSize.CustomAction"),
					new XAttribute("Location", $"Mscrm.Form.{entityName}.MainTab.Scaling._children"), // To make ribbon aware of it
					new XAttribute("Sequence", "110"), // Place before clipboard popup stuff
					new XElement("CommandUIDefinition",
						new XElement("MaxSize", // The container for our button
							new XAttribute("Id", $"cwipub.{entityName}.form.CWIGroup.MaxSize"),
							new XAttribute("GroupId", $"cwipub.{entityName}.form.CWIGroup.Group"),
							new XAttribute("Sequence", "15"), // 15 seems to be ok for x-large things
							new XAttribute("Size", "LargeLarge")
						)
					)
				),
				new XElement("CustomAction",
					new XAttribute("Id", $"cwipub.{entityName}.form.CWIGroup.LargeSmall.CustomAction"),
					new XAttribute("Location", $"Mscrm.Form.{entityName}.MainTab.Scaling._children"), // To make ribbon aware of it
					new XAttribute("Sequence", "120"), // Place before clipboard popup stuff
					new XElement("CommandUIDefinition",
						new XElement("Scale",
							new XAttribute("Id", $"cwipub.{entityName}.form.CWIGroup.Scale.1"),
							new XAttribute("GroupId", $"cwipub.{entityName}.form.CWIGroup.Group"),
							new XAttribute("Sequence", "85"),
							new XAttribute("Size", "LargeLarge")
						)
					)
				),
				new XElement("CustomAction",
					new XAttribute("Id", $"cwipub.{entityName}.form.CWIGroup.Popup.CustomAction"),
					new XAttribute("Location", $"Mscrm.Form.{entityName}.MainTab.Scaling._children"), // To make ribbon aware of it
					new XAttribute("Sequence", "130"), // Place before clipboard popup stuff
					new XElement("CommandUIDefinition",
						new XElement("Scale",
							new XAttribute("Id", $"cwipub.{entityName}.form.CWIGroup.Scale.2"),
							new XAttribute("GroupId", $"cwipub.{entityName}.form.CWIGroup.Group"),
							new XAttribute("Sequence", "165"),
							new XAttribute("Size", "LargeLarge")
						)
					)
				),

				new XElement("CustomAction",
					new XAttribute("Id", $"cwipub.{entityName}.form.CWIGroup.CustomAction"),
					new XAttribute("Location", $"Mscrm.Form.{entityName}.MainTab.Groups._children"), // To make ribbon aware of it
					new XAttribute("Sequence", "140"), // Place before clipboard popup stuff
					new XElement("CommandUIDefinition",
						new XElement("Group", // The container for our button
							new XAttribute("Id", $"cwipub.{entityName}.form.CWIGroup.Group"),
							new XAttribute("Command", "Mscrm.Enabled"), // always enabled
							new XAttribute("Title", $"$LocLabels:cwipub.{entityName}.CWIGroup.Title"), // Interface
							new XAttribute("Sequence", "15"), // 15 seems to be ok for x-large things
							new XAttribute("Template", "Mscrm.Templates.Flexible2"), // If someone knows about the difference, please tell me anyway
							new XAttribute("Image32by32Popup", "$webresource:donau_/donau_wordtemplate/IconMedium.ico"),
							new XElement("Controls",
								new XAttribute("Id", $"cwipub.{entityName}.form.CWIGroup.Controls"),
								new XElement("Button", // finally the button itself, after all those years
									new XAttribute("Id", $"cwipub.{entityName}.form.CWIGroup.Button.Word"),
									new XAttribute("Command", $"cwipub.{entityName}.CWIGroup.Button.Word.Command"),
									new XAttribute("Sequence", "10"),
									new XAttribute("LabelText", $"$LocLabels:cwipub.{entityName}.CWIGroup.Button.Word.LabelText"), // Word
									new XAttribute("ToolTipTitle", $"$LocLabels:cwipub.{entityName}.CWIGroup.Button.Word.LabelText"), // Word
									new XAttribute("ToolTipDescription", $"$LocLabels:cwipub.{entityName}.CWIGroup.Button.Word.Description"), // Send to CRM Word Interface
									new XAttribute("TemplateAlias", "o1"),
									new XAttribute("Image16by16", "$webresource:donau_/donau_wordtemplate/IconSmall.ico"),
									new XAttribute("Image32by32", "$webresource:donau_/donau_wordtemplate/IconMedium.ico")
								)
							)
						)
					)
				)
			);
		}

		/// <summary>
		/// Yields the two rules the commands refer to. NotNew inverts the Create form state, so the
		/// form button is enabled on saved records only. RecordSelected needs at least one selected
		/// row in a grid.
		/// </summary>
		public static IEnumerable<XElement> GetEnableRules(string entityName)
		{
			yield return new XElement("EnableRule",
				new XAttribute("Id", $"cwipub.{entityName}.form.NotNew.EnableRule"),
				new XElement("FormStateRule",
					new XAttribute("State", "Create"),
					new XAttribute("InvertResult", "true")
				)
			);

			yield return new XElement("EnableRule",
				new XAttribute("Id", $"cwipub.{entityName}.form.RecordSelected.EnableRule"),
				new XElement("SelectionCountRule",
					new XAttribute("AppliesTo", "SelectedEntity"),
					new XAttribute("Minimum", "1")
				)
			);
		}

		/// <summary>
		/// Yields three labels, each with an English (1033) and a German (1031) title. Their ids
		/// are the $LocLabels targets used by the group title, the button label and tooltip title,
		/// and the tooltip description.
		/// </summary>
		public static IEnumerable<XElement> GetLocLabels(string entityName)
		{
			yield return new XElement("LocLabel",
				new XAttribute("Id", $"cwipub.{entityName}.CWIGroup.Button.Word.Description"),
				new XElement("Titles",
					new XElement("Title",
						new XAttribute("languagecode", "1033"),
						new XAttribute("description", "Send to CRM Word Interface")
					),
					new XElement("Title",
						new XAttribute("languagecode", "1031"),
						new XAttribute("description", "Senden an CRM Word Schnittstelle")
					)
				)
			);

			yield return new XElement("LocLabel",
				new XAttribute("Id", $"cwipub.{entityName}.CWIGroup.Title"),
				new XElement("Titles",
					new XElement("Title",
						new XAttribute("languagecode", "1033"),
						new XAttribute("description", "Interface")
					),
					new XElement("Title",
						new XAttribute("languagecode", "1031"),
						new XAttribute("description", "Schnittstelle")
					)
				)
			);

			yield return new XElement("LocLabel",
				new XAttribute("Id", $"cwipub.{entityName}.CWIGroup.Button.Word.LabelText"),
				new XElement("Titles",
					new XElement("Title",
						new XAttribute("languagecode", "1033"),
						new XAttribute("description", "Word")
					),
					new XElement("Title",
						new XAttribute("languagecode", "1031"),
						new XAttribute("description", "Word")
					)
				)
			);
		}

		/// <summary>
		/// Tells you the version of the interface which is currently installed.
		/// </summary>
		/// <param name="context"></param>
		/// <returns></returns>
		public static InterfaceVersion GetInstalledVersion(PluginContext context)
		{
			// Reads the version of the solution with unique name crmwordinterface, which differs
			// from the customization solution this class manages.
			EntityCollection solutions = context.OrganizationServiceSystem.RetrieveMultiple(new FetchExpression(@"<fetch mapping='logical' version='1.0' ><entity name='solution'><attribute name='version' /><filter ><condition value='crmwordinterface' attribute='uniquename' operator='eq' /></filter></entity></fetch>"));

			// Rows without a version attribute are skipped, and the first remaining one is parsed.
			// When nothing matches, the default of InterfaceVersion is returned.
			return solutions.Entities.Where(item => item.Contains("version")).Select(item => new InterfaceVersion(
				(string)item["version"])).FirstOrDefault();
		}

		/// <summary>
		/// Trigger some cleanup actions for old components that used to be shipped with CRM-Word-Interface.
		/// </summary>
		/// <param name="context"></param>
		public static void UpdateCleanup(PluginContext context)
		{
			// Called once for each of the two plug-in names, both with the same flag; the order of
			// the two calls does not depend on any result.
			Tools.RemoveOldPlugIn(context, "Torvarix.Crm.WordInterface.Configurator.PlugIn", true);
			Tools.RemoveOldPlugIn(context, "Torvarix.Crm.WordInterface.PlugIn", true);
		}
		#endregion Methods
	}
}
