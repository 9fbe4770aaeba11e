/*
 * Gives an appointment being created a preset id. It reads a semicolon-separated list of id,date
 * pairs that another step stored in the shared variables. It then finds the pair whose date
 * matches the appointment's scheduled start day and writes that id onto the target before it is
 * saved.
 */
using Microsoft.Xrm.Sdk;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Torvarix.CrmToOnline.Appointment.Plugin
{
    public class CreateAppointment20 : IPlugin
    {
        public void Execute(IServiceProvider serviceProvider)
        {
            var pluginExecutionContext = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));

            var appointment = (Entity)pluginExecutionContext.InputParameters["Target"];

            // Load Recurrent Appointment Ids from shared variables
            var context = pluginExecutionContext;
            Dictionary<Guid, DateTime> recurrentAppointmentIds = null;
            // Walks from this context up through each ParentContext, so a key set by an outer step
            // is still found; the nearest context holding the key wins.
            for (; context != null; context = context.ParentContext)
            {
                if (context.SharedVariables.ContainsKey("donau_AppointmentIds"))
                {
                    var appointmentIds = context.SharedVariables["donau_AppointmentIds"] as string;
                    // Entries split on ';' and then on ','; a repeated Guid makes ToDictionary
                    // throw, and a non-string value leaves the dictionary null so the plugin
                    // returns.
                    recurrentAppointmentIds = appointmentIds?
                            .Split(';')
                            .ToDictionary(e => Guid.Parse(e.Split(',')[0]), e => DateTime.Parse(e.Split(',')[1]));
                    break;
                }
            }
            if (recurrentAppointmentIds == null || !appointment.Contains("scheduledstart"))
            {
                return;
            }

            var startDate = appointment.GetAttributeValue<DateTime>("scheduledstart").Date;
            // Only the calendar day is compared; with no match FirstOrDefault yields a default
            // pair whose Key is Guid.Empty.
            var appointmentId = recurrentAppointmentIds.FirstOrDefault(de => de.Value.Date == startDate).Key;
            if (appointmentId == Guid.Empty)
            {
                return;
            }

            // Both Id and the activityid attribute get the matched id.
            appointment.Id = appointmentId;
            appointment["activityid"] = appointmentId;
        }
    }
}
