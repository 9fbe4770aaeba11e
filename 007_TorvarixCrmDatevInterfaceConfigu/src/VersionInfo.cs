#pragma warning disable 1591

namespace Torvarix.Crm.DatevInterface.Configurator
{
	using System.Runtime.Serialization;
	using System;
	using System.Collections.Generic;
	using System.CodeDom.Compiler;
	using System.Diagnostics;

	[DebuggerStepThrough()]
	[GeneratedCode("System.Runtime.Serialization", "3.0.0.0")]
	[DataContractAttribute(Name="VersionInfo", Namespace="http://schemas.datacontract.org/2004/07/Torvarix.Crm")]
	public struct VersionInfo : System.Runtime.Serialization.IExtensibleDataObject
	{
		[OptionalField()]
		private string BugfixesField;

		[OptionalField()]
		private Torvarix.Crm.DatevInterface.Configurator.CrmVersion CrmVersionField;

		[OptionalField()]
		private System.Collections.Generic.Dictionary<Torvarix.Crm.DatevInterface.Configurator.DeploymentType, string> DownloadUrlsField;

		[OptionalField()]
		private string FeaturesField;

		[OptionalField()]
		private bool IsCoveredBySAField;

		[OptionalField()]
		private System.DateTime ReleaseDateField;

		[OptionalField()]
		private Torvarix.Crm.DatevInterface.Configurator.InterfaceVersion VersionField;

		[OptionalField()]
		private Torvarix.Crm.DatevInterface.Configurator.InterfaceVersion MinCrmVersionField;

		[OptionalField()]
		private Torvarix.Crm.DatevInterface.Configurator.InterfaceVersion MaxCrmVersionField;

		[global::System.Runtime.Serialization.DataMemberAttribute()]
		public string Bugfixes
		{
			get
			{
				return this.BugfixesField;
			}
			set
			{
				if ((object.ReferenceEquals(this.BugfixesField, value) != true))
				{
					this.BugfixesField = value;
				}
			}
		}

		[global::System.Runtime.Serialization.DataMemberAttribute()]
		public Torvarix.Crm.DatevInterface.Configurator.CrmVersion CrmVersion
		{
			get
			{
				return this.CrmVersionField;
			}
			set
			{
				if ((object.ReferenceEquals(this.CrmVersionField, value) != true))
				{
					this.CrmVersionField = value;
				}
			}
		}

		[global::System.Runtime.Serialization.DataMemberAttribute()]
		public Torvarix.Crm.DatevInterface.Configurator.InterfaceVersion MinCrmVersion
		{
			get
			{
				return this.MinCrmVersionField;
			}
			set
			{
				if ((object.ReferenceEquals(this.MinCrmVersionField, value) != true))
				{
					this.MinCrmVersionField = value;
				}
			}
		}

		[global::System.Runtime.Serialization.DataMemberAttribute()]
		public Torvarix.Crm.DatevInterface.Configurator.InterfaceVersion MaxCrmVersion
		{
			get
			{
				return this.MaxCrmVersionField;
			}
			set
			{
				if ((object.ReferenceEquals(this.MaxCrmVersionField, value) != true))
				{
					this.MaxCrmVersionField = value;
				}
			}
		}

		[global::System.Runtime.Serialization.DataMemberAttribute()]
		public System.Collections.Generic.Dictionary<Torvarix.Crm.DatevInterface.Configurator.DeploymentType, string> DownloadUrls
		{
			get
			{
				return this.DownloadUrlsField;
			}
			set
			{
				if ((object.ReferenceEquals(this.DownloadUrlsField, value) != true))
				{
					this.DownloadUrlsField = value;
				}
			}
		}

		[global::System.Runtime.Serialization.DataMemberAttribute()]
		public string Features
		{
			get
			{
				return this.FeaturesField;
			}
			set
			{
				if ((object.ReferenceEquals(this.FeaturesField, value) != true))
				{
					this.FeaturesField = value;
				}
			}
		}

		[global::System.Runtime.Serialization.DataMemberAttribute()]
		public bool IsCoveredBySA
		{
			get
			{
				return this.IsCoveredBySAField;
			}
			set
			{
				if ((this.IsCoveredBySAField.Equals(value) != true))
				{
					this.IsCoveredBySAField = value;
				}
			}
		}

		[global::System.Runtime.Serialization.DataMemberAttribute()]
		public System.DateTime ReleaseDate
		{
			get
			{
				return this.ReleaseDateField;
			}
			set
			{
				if ((this.ReleaseDateField.Equals(value) != true))
				{
					this.ReleaseDateField = value;
				}
			}
		}

		[global::System.Runtime.Serialization.DataMemberAttribute()]
		public Torvarix.Crm.DatevInterface.Configurator.InterfaceVersion Version
		{
			get
			{
				return this.VersionField;
			}
			set
			{
				if ((object.ReferenceEquals(this.VersionField, value) != true))
				{
					this.VersionField = value;
				}
			}
		}
		public System.Runtime.Serialization.ExtensionDataObject ExtensionData { get; set; }
	}
}
#pragma warning restore 1591
