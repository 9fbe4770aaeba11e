namespace Torvarix.Crm.DatevInterface.Configurator
{
	/// <summary>
	/// The CRM generation a version of an interface is made for, by the server's major version.
	/// </summary>
	[System.Runtime.Serialization.DataContract(Name = "CrmVersion", Namespace = "http://schemas.datacontract.org/2004/07/Torvarix.Crm")]
	public enum CrmVersion
	{
		[System.Runtime.Serialization.EnumMember]
		Crm2011 = 5,

		[System.Runtime.Serialization.EnumMember]
		Crm2013 = 6,

		[System.Runtime.Serialization.EnumMember]
		Crm2015 = 7,

		[System.Runtime.Serialization.EnumMember]
		Crm2016 = 8,

		[System.Runtime.Serialization.EnumMember]
		Dynamics365 = 9,
	}
}
