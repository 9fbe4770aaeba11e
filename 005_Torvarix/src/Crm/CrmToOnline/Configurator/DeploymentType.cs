using System.Runtime.Serialization;

namespace Torvarix.Crm.CrmToOnline.Configurator
{
    /// <summary>
    /// Where the organization runs, as told by the isolation mode of the plug-in assembly.
    /// </summary>
    [DataContract(Name = "DeploymentType", Namespace = "http://schemas.datacontract.org/2004/07/Torvarix.Crm")]
    public enum DeploymentType
    {
        [EnumMember]
        OnPremise = 0,

        [EnumMember]
        Online = 1,
    }
}
