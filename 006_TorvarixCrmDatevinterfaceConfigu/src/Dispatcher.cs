/*
 * Handles the configuration custom API. It reads the method input, runs the matching licence,
 * version, demo or cleanup operation and always writes a string result. The result stays empty for
 * operations that return nothing and for unknown methods.
 */
using System;
using Microsoft.Xrm.Sdk;

namespace Torvarix.Crm.Datevinterface.Configuration
{
    public class Dispatcher : WorkerBase
    {
        private const int ApplicationCode = 946410001;
        private const string InterfaceName = "DatevInterface";

        public Dispatcher(IServiceProvider serviceProvider)
            : base(serviceProvider, ApplicationCode)
        {
            // The condition names the custom API message and the main operation stage.
            Conditions.Add(new TriggerCondition("donau_api_datevinterface_configuration", PluginStage.Mainoperation));
        }


        protected override void DoWork()
        {
            Context.Trace("Start", 1, TracingCategories.Timing);

            var requestName = Context.PluginExecutionContext.InputParameters["method"] as string;
            Context.Trace("method", 1, TracingCategories.Values, requestName);
            string response = string.Empty;
            // Method names match regardless of letter case. A null method skips every case and
            // returns an empty result.
            switch (requestName?.ToUpperInvariant())
            {
                case "IMPORTLICENCE":
                    var licenceKey = Context.PluginExecutionContext.InputParameters["licencekey"] as string;
                    // A blank or missing licence key leaves the result empty without calling the
                    // import.
                    if (!string.IsNullOrWhiteSpace(licenceKey))
                        response = CommonMethods.ImportLicence(Context, licenceKey, ApplicationCode);
                    break;
                case "GETLICENCEINFO":
                    response = CommonMethods.GetLicenceInfo(Context, ApplicationCode);
                    break;
                case "TEST":
                    response = "Successful";
                    break;
                case "GETVERSION":
                    // When no version is installed, an empty InterfaceVersion is used, which is
                    // reported as 0.0.0.
                    response = (DatevMethods.GetInstalledVersion(Context) ?? new InterfaceVersion()).ToString();
                    break;
                case "GETCRMVERSION":
                    response = Tools.GetCrmVersion(Context).ToString();
                    break;
                // Callers must send exactly this spelling, apart from letter case.
                case "CREATELICENCEREQEUEST":
                    response = DatevMethods.CreateLicenceRequest(CommonMethods.GetBaseLicenceRequest(Context, InterfaceName, ApplicationCode, DatevMethods.GetInstalledVersion(Context)));
                    break;
                case "CREATEDEMORECORD":
                    // Like UPDATECLEANUP, this returns an empty result.
                    DatevMethods.CreateDemoRecord(Context, Tools.GetUserLcid(Context));
                    break;
                case "UPDATECLEANUP":
                    DatevMethods.UpdateCleanup(Context);
                    break;
            }

            Context.PluginExecutionContext.OutputParameters["result"] = response;

            Context.Trace("End", 1, TracingCategories.Timing);
        }
    }
}
