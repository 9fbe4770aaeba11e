/*
 * WCF client contract for the licence and update service. Each operation is a SOAP call that the
 * service dispatches by its Action name, so every Action and ReplyAction string here must match
 * the service's. The interfaceCode argument selects the interface on each call that takes one, and
 * no state is kept between calls.
 */
namespace Torvarix.Crm.DatevInterface.Configurator
{
	/// <summary>
	/// The contract of the vendor's licence and update service.
	/// </summary>
	[System.ServiceModel.ServiceContract(ConfigurationName = "Torvarix.Crm.DatevInterface.Configurator.ILicenseService")]
	public interface ILicenseService
	{
		[System.ServiceModel.OperationContract(Action = "http://tempuri.org/ILicenseService/GetLicense", ReplyAction = "http://tempuri.org/ILicenseService/GetLicenseResponse")]
		string GetLicense(string licenseRequest, string contactEmail, int interfaceCode);

		/// <summary>
		/// Returns one entry per InterfaceVersion for the given organization and interface.
		/// </summary>
		[System.ServiceModel.OperationContract(Action = "http://tempuri.org/ILicenseService/GetVersionList", ReplyAction = "http://tempuri.org/ILicenseService/GetVersionListResponse")]
		System.Collections.Generic.Dictionary<InterfaceVersion, VersionInfo> GetVersionList(System.Guid organizationId, int interfaceCode, int lcid);

		/// <summary>
		/// Returns the solution package as raw bytes, chosen by version, interface and deployment
		/// type.
		/// </summary>
		[System.ServiceModel.OperationContract(Action = "http://tempuri.org/ILicenseService/GetSolution", ReplyAction = "http://tempuri.org/ILicenseService/GetSolutionResponse")]
		byte[] GetSolution(InterfaceVersion version, int interfaceCode, DeploymentType deploymentType);

		/// <summary>
		/// The method name and the Action strings are used exactly as the service has them.
		/// </summary>
		[System.ServiceModel.OperationContract(Action = "http://tempuri.org/ILicenseService/GetSpöutionInfo", ReplyAction = "http://tempuri.org/ILicenseService/GetSpöutionInfoResponse")]
		SolutionInfo GetSpöutionInfo(InterfaceVersion version, int interfaceCode, DeploymentType deploymentType);

		[System.ServiceModel.OperationContract(Action = "http://tempuri.org/ILicenseService/GetLatestVersion", ReplyAction = "http://tempuri.org/ILicenseService/GetLatestVersionResponse")]
		InterfaceVersion GetLatestVersion(int interfaceCode);

		[System.ServiceModel.OperationContract(Action = "http://tempuri.org/ILicenseService/Test", ReplyAction = "http://tempuri.org/ILicenseService/TestResponse")]
		string Test();
	}
}
