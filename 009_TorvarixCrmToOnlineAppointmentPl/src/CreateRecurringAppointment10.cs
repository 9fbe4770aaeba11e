/*
 * Runs on a recurring appointment master before it is created, keeping its child-instance data
 * while stopping that child from being created with it. It finds the related entity whose Id
 * equals the Guid given in the unsecure configuration and removes that relationship from the
 * master. Each of the child's attributes is read as an attribute name paired with a DateTime.
 * These pairs are joined into "name,date" entries separated by ';' and stored under
 * donau_AppointmentIds, which the appointment create step parses to assign ids.
 */
using Microsoft.Xrm.Sdk;
using System;
using System.Linq;

namespace Torvarix.CrmToOnline.Appointment.Plugin
{
    public class CreateRecurringAppointment10 : IPlugin
    {
        readonly string _unsecureConfiguration;

        public CreateRecurringAppointment10(string unsecureConfiguration, string secureConfiguration)
        {
            _unsecureConfiguration = unsecureConfiguration;
        }

        public void Execute(IServiceProvider serviceProvider)
        {
            var pluginExecutionContext = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));

            // The configuration must be a Guid string; new Guid throws on null or a malformed
            // value, failing every execution.
            var compareId = new Guid(_unsecureConfiguration);

            var recurringAppointmentMaster = (Entity)pluginExecutionContext.InputParameters["Target"];

            // Remove child activity instance pattern to prevent unwanted implicit child appointment creation and
            // save recurring child appointments in-memory
            var recurringChildRelation = recurringAppointmentMaster.RelatedEntities.Where(item =>
                                         {
                                             // Only the first entity of each relationship is
                                             // compared; empty relationships are skipped.
                                             var entity = item.Value.Entities.FirstOrDefault();
                                             if (entity == null)
                                             {
                                                 return false;
                                             }
                                             return entity.Id == compareId;
                                         })
                                         .Select(item => item.Key)
                                         .FirstOrDefault();
            if (recurringChildRelation == null)
            {
                return;
            }

            var recurringChildAppointment = recurringAppointmentMaster.RelatedEntities[recurringChildRelation].Entities.First();
            // The relationship is removed before the attribute check, so it is dropped even when
            // nothing gets stored.
            recurringAppointmentMaster.RelatedEntities.Remove(recurringChildRelation);
            if (!recurringChildAppointment.Attributes.Any())
            {
                return;
            }

            // Each value must be a DateTime or the cast throws; format O writes a round-trip date
            // that DateTime.Parse reads back.
            pluginExecutionContext.SharedVariables.Add(
                "donau_AppointmentIds",
                string.Join(";", recurringChildAppointment.Attributes.Select(a => $"{a.Key},{((DateTime)a.Value):O}")));
        }
    }
}
