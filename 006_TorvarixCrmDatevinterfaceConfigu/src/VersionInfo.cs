using System;
using System.Collections.Generic;

namespace Torvarix.Crm.Datevinterface.Configuration
{
    [System.Diagnostics.DebuggerStepThrough()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "3.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name = "VersionInfo", Namespace = "http://schemas.datacontract.org/2004/07/Torvarix.Crm")]
    public struct VersionInfo : System.Runtime.Serialization.IExtensibleDataObject
    {
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Bugfixes { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public CrmVersion CrmVersion { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public InterfaceVersion MinCrmVersion { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public InterfaceVersion MaxCrmVersion { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public Dictionary<DeploymentType, string> DownloadUrls { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Features { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool IsCoveredBySA { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public DateTime ReleaseDate { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public InterfaceVersion Version { get; set; }

        public System.Runtime.Serialization.ExtensionDataObject ExtensionData { get; set; }
    }
}
