using System.Runtime.Serialization;

namespace Torvarix.Crm
{
    /// <summary>
    /// Where the organization runs, as told by the isolation mode of the plug-in assembly.
    /// </summary>
    [DataContract(Name = "DeploymentType", Namespace = "http://schemas.datacontract.org/2004/07/Torvarix.Crm")]
    public enum DeploymentType
    {
        [EnumMember]
        OnPremises = 0,

        [EnumMember]
        Online = 1,

        [EnumMember]
        Sandbox = 2,
    }
}
