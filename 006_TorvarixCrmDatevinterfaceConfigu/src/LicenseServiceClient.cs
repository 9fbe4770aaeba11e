#pragma warning disable 1591

namespace Torvarix.Crm.Datevinterface.Configuration {
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "3.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    public class LicenseServiceClient : System.ServiceModel.ClientBase<ILicenseService>, ILicenseService {
        
        public LicenseServiceClient() {
        }
        
        public LicenseServiceClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        public LicenseServiceClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public LicenseServiceClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public LicenseServiceClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }

        public string GetLicense(string licenseRequest, string contactEmail, int interfaceCode) {
            return base.Channel.GetLicense(licenseRequest, contactEmail, interfaceCode);
        }
        
        public System.Collections.Generic.Dictionary<InterfaceVersion, VersionInfo> GetVersionList(System.Guid organizationId, int interfaceCode, int lcid) {
            return base.Channel.GetVersionList(organizationId, interfaceCode, lcid);
        }
        
        public byte[] GetSolution(InterfaceVersion version, int interfaceCode, DeploymentType deploymentType) {
            return base.Channel.GetSolution(version, interfaceCode, deploymentType);
        }
        
        public SolutionInfo GetSpöutionInfo(InterfaceVersion version, int interfaceCode, DeploymentType deploymentType) {
            return base.Channel.GetSpöutionInfo(version, interfaceCode, deploymentType);
        }
        
        public InterfaceVersion GetLatestVersion(int interfaceCode) {
            return base.Channel.GetLatestVersion(interfaceCode);
        }
        
        public string Test() {
            return base.Channel.Test();
        }
    }
}
#pragma warning restore 1591
