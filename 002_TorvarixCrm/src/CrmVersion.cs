using System.Runtime.Serialization;

namespace Torvarix.Crm
{
    /// <summary>
    /// The CRM generation a version of an interface is made for, by the server's major version.
    /// </summary>
    [DataContract(Name = "CrmVersion", Namespace = "http://schemas.datacontract.org/2004/07/Torvarix.Crm")]
    public enum CrmVersion
    {
        [EnumMember]
        Crm2011 = 5,

        [EnumMember]
        Crm2013 = 6,

        [EnumMember]
        Crm2015 = 7,

        [EnumMember]
        Crm2016 = 8,

        [EnumMember]
        Dynamics365 = 9,
    }
}
