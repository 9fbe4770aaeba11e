#pragma warning disable 1591

namespace Torvarix.Crm.DatevInterface.Configurator
{
	using System;
	using System.Runtime.Serialization;
	using System.ServiceModel;

	[System.Diagnostics.DebuggerStepThroughAttribute()]
	[System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "3.0.0.0")]
	[System.Runtime.Serialization.DataContractAttribute(Name="SolutionInfo", Namespace="http://schemas.datacontract.org/2004/07/Torvarix.Crm")]
	public class SolutionInfo : object, System.Runtime.Serialization.IExtensibleDataObject
	{
		
		[OptionalField()]
		private string FileNameField;
		
		[OptionalField()]
		private System.Guid IdField;
		
		[OptionalField()]
		private System.DateTime ModifiedOnField;
		
		[global::System.Runtime.Serialization.DataMemberAttribute()]
		public string FileName
		{
			get
			{
				return this.FileNameField;
			}
			set
			{
				if ((object.ReferenceEquals(this.FileNameField, value) != true))
				{
					this.FileNameField = value;
				}
			}
		}
		
		[global::System.Runtime.Serialization.DataMemberAttribute()]
		public System.Guid Id
		{
			get
			{
				return this.IdField;
			}
			set
			{
				if ((this.IdField.Equals(value) != true))
				{
					this.IdField = value;
				}
			}
		}
		
		[global::System.Runtime.Serialization.DataMemberAttribute()]
		public System.DateTime ModifiedOn
		{
			get
			{
				return this.ModifiedOnField;
			}
			set
			{
				if ((this.ModifiedOnField.Equals(value) != true))
				{
					this.ModifiedOnField = value;
				}
			}
		}
		public System.Runtime.Serialization.ExtensionDataObject ExtensionData { get; set; }
	}
}
#pragma warning restore 1591
