/*
 * Runs a plugin's work only when no trigger conditions are registered or at least one of them
 * matches the execution context. Subclasses fill Conditions and implement DoWork; failures are
 * logged and rethrown, and the trace log is written on every path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xrm.Sdk;

namespace Torvarix.Crm.WordInterface.Configurator
{
    abstract class WorkerBase
    {
        protected readonly PluginContext Context;
        protected readonly List<TriggerCondition> Conditions;

        protected WorkerBase(IServiceProvider serviceProvider, int applicationCode)
        {
            Context = new PluginContext(serviceProvider, applicationCode);
            this.Conditions = new List<TriggerCondition>();
        }

        public void Work()
        {
            try
            {
                // An empty Conditions list skips the check, so DoWork always runs.
                if (Conditions.Any() && (! Conditions.Any(
                        item => item.CheckTrigger(this.Context.PluginExecutionContext))))
                {
                    return;
                }

                this.DoWork();
            }
            catch (Exception e)
            {
                Context.Log(e);
                // A bare throw keeps the original stack trace after logging.
                throw;
            }
            finally
            {
                Context.WriteTraceLog();
            }
        }

        protected abstract void DoWork();
    }
}
