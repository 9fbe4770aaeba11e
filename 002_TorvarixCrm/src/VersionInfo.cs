using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.Serialization;

// ReSharper disable once CheckNamespace
namespace Torvarix.Crm
{
    /// <summary>
    /// Version information carried by interfaces
    /// </summary>
    [DebuggerStepThrough]
    [GeneratedCode("System.Runtime.Serialization", "3.0.0.0")]
    [DataContract(Name = "VersionInfo", Namespace = "http://schemas.datacontract.org/2004/07/Torvarix.Crm")]
    public struct VersionInfo : IExtensibleDataObject
    {
        [DataMember]
        public string Bugfixes { get; set; }

        [DataMember]
        public CrmVersion CrmVersion { get; set; }

        [DataMember]
        public InterfaceVersion MinCrmVersion { get; set; }

        [DataMember]
        public InterfaceVersion MaxCrmVersion { get; set; }

        [DataMember]
        public Dictionary<DeploymentType, string> DownloadUrls { get; set; }

        [DataMember]
        public string Features { get; set; }

        [DataMember]
        public bool IsCoveredBySA { get; set; }

        [DataMember]
        public DateTime ReleaseDate { get; set; }

        [DataMember]
        public InterfaceVersion Version { get; set; }

        public ExtensionDataObject ExtensionData { get; set; }
    }
}
