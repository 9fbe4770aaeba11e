namespace Torvarix.Crm.DatevInterface.Configurator
{
	/// <summary>
	/// Where the organization runs; the service picks the solution package by it.
	/// </summary>
	[System.Runtime.Serialization.DataContract(Name = "DeploymentType", Namespace = "http://schemas.datacontract.org/2004/07/Torvarix.Crm")]
	public enum DeploymentType
	{
		[System.Runtime.Serialization.EnumMember]
		OnPremise = 0,

		[System.Runtime.Serialization.EnumMember]
		Online = 1,
	}
}
