using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Runtime.Serialization;

// ReSharper disable once CheckNamespace
namespace Torvarix.Crm
{
    /// <summary>
    /// Solution information contract
    /// </summary>
    [DebuggerStepThrough]
    [GeneratedCode("System.Runtime.Serialization", "3.0.0.0")]
    [DataContract(Name = "SolutionInfo", Namespace = "http://schemas.datacontract.org/2004/07/Torvarix.Crm")]
    public class SolutionInfo : IExtensibleDataObject
    {
        [DataMember]
        public string FileName { get; set; }

        [DataMember]
        public Guid Id { get; set; }

        [DataMember]
        public DateTime ModifiedOn { get; set; }

        public ExtensionDataObject ExtensionData { get; set; }
    }
}
