using System;

namespace Torvarix.Crm.Datevinterface.Configuration
{
    [System.Diagnostics.DebuggerStepThrough()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "3.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name = "SolutionInfo", Namespace = "http://schemas.datacontract.org/2004/07/Torvarix.Crm")]
    public class SolutionInfo : System.Runtime.Serialization.IExtensibleDataObject
    {
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string FileName { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Guid Id { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.DateTime ModifiedOn { get; set; }

        public System.Runtime.Serialization.ExtensionDataObject ExtensionData { get; set; }

        public SolutionInfo()
        {
        }
    }
}
