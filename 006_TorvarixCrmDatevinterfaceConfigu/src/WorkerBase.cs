using System;
using System.Collections.Generic;
using System.Linq;

namespace Torvarix.Crm.Datevinterface.Configuration
{
    /// <summary>
    /// An abstract base class for any code to be run at CRM
    /// </summary>
    public abstract class WorkerBase
    {
        /// <summary>
        /// Shared context built from the service provider; used for tracing, logging and the
        /// services.
        /// </summary>
        protected readonly PluginContext Context;
        /// <summary>
        /// Empty by default, which makes Work run DoWork on every call; derived classes add
        /// conditions to restrict it.
        /// </summary>
        protected readonly List<TriggerCondition> Conditions;

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="WorkerBase"/> class
        /// </summary>
        /// <param name="serviceProvider">Service Provider</param>
        /// <param name="applicationCode"></param>
        /// <remarks>
        /// The system doesn't set a specific trigger condition
        /// </remarks>
        protected WorkerBase(IServiceProvider serviceProvider, int applicationCode)
        {
            Context = new PluginContext(serviceProvider, applicationCode);
            Conditions = new List<TriggerCondition>();
        }
        #endregion

        /// <summary>
        /// Runs the code if at least one trigger condition is met or none is set
        /// </summary>
        public void Work()
        {
            try
            {
                Context.Trace("Start", 5, TracingCategories.Timing);
                // With conditions present, at least one has to match before DoWork runs.
                if (
                    Conditions.Any() &&
                    !Conditions.Any(item => item.CheckTrigger(Context.PluginExecutionContext)))
                {
                    Context.Trace("End - Conditions not met", 5, TracingCategories.Timing);
                    return;
                }
                DoWork();
                Context.Trace("End", 5, TracingCategories.Timing);
            }
            catch (Exception ex)
            {
                // The exception is logged and then rethrown, so the platform still sees the
                // failure.
                Context.Log(ex);
                throw;
            }
            finally
            {
                // Written in finally so the trace is kept on success, early return and failure.
                Context.WriteTraceLog();
            }
        }

        /// <summary>
        /// Do the Code of Plugin or Workflow Activity
        /// </summary>
        protected abstract void DoWork();
    }
}
