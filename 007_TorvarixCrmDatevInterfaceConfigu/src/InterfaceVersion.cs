#pragma warning disable 1591

namespace Torvarix.Crm.DatevInterface.Configurator
{
	using System.Runtime.Serialization;
	using System;
	using System.CodeDom.Compiler;
	using System.Diagnostics;

	/// <summary>
	/// Versionsnummer im Namensmuster major.minor.build, liefert den Standard-Ausgabestring mit ToString
	/// </summary>
	[DebuggerStepThrough]
	[GeneratedCode("System.Runtime.Serialization", "3.0.0.0")]
	[DataContractAttribute(Name="InterfaceVersion", Namespace="http://schemas.datacontract.org/2004/07/Torvarix.Crm")]
	public class InterfaceVersion : object, System.Runtime.Serialization.IExtensibleDataObject, System.IComparable, IEquatable<InterfaceVersion>
	{
		
		private ExtensionDataObject extensionDataField;
		
		private int buildField;
		
		private int majorField;
		
		private int minorField;
		
		public ExtensionDataObject ExtensionData
		{
			get
			{
				return this.extensionDataField;
			}
			set
			{
				this.extensionDataField = value;
			}
		}
		
		[DataMemberAttribute()]
		public int Build
		{
			get
			{
				return this.buildField;
			}
			set
			{
				if ((this.buildField.Equals(value) != true))
				{
					this.buildField = value;
				}
			}
		}
		
		[DataMemberAttribute()]
		public int Major
		{
			get
			{
				return this.majorField;
			}
			set
			{
				if ((this.majorField.Equals(value) != true))
				{
					this.majorField = value;
				}
			}
		}
		
		[DataMemberAttribute()]
		public int Minor
		{
			get
			{
				return this.minorField;
			}
			set
			{
				if ((this.minorField.Equals(value) != true))
				{
					this.minorField = value;
				}
			}
		}

		public InterfaceVersion()
		{
		}

		public InterfaceVersion(Version version)
		{
			this.Major = version.Major;
			this.Minor = version.Minor;
			this.Build = Math.Max(version.Build, 0);
		}

		public InterfaceVersion(string version) : this(new Version(version))
		{
		}

		public static bool operator >(InterfaceVersion v1, InterfaceVersion v2)
		{
			return v1.CompareTo(v2) > 0;
		}

		public static bool operator >=(InterfaceVersion v1, InterfaceVersion v2)
		{
			return v1.CompareTo(v2) >= 0;
		}

		public static bool operator <=(InterfaceVersion v1, InterfaceVersion v2)
		{
			return v1.CompareTo(v2) <= 0;
		}

		public static bool operator <(InterfaceVersion v1, InterfaceVersion v2)
		{
			return v1.CompareTo(v2) < 0;
		}

		public static bool operator ==(InterfaceVersion v1, InterfaceVersion v2)
		{
			if (object.ReferenceEquals(v1, v2))
			{
				return true;
			}

			return (object)v1 != null && v1.Equals(v2);
		}

		public static bool operator !=(InterfaceVersion v1, InterfaceVersion v2)
		{
			return !(v1 == v2);
		}

		public override bool Equals(object obj)
		{
			if (obj == null)
			{
				return false;
			}

			if (object.ReferenceEquals(this, obj))
			{
				return true;
			}

			if (obj.GetType() != this.GetType())
			{
				return false;
			}

			return this.Equals((InterfaceVersion)obj);
		}

		public override int GetHashCode()
		{
			var hashCode = this.Major;
			hashCode = (hashCode * 397) ^ this.Minor;
			hashCode = (hashCode * 397) ^ this.Build;

			return hashCode;
		}

		public int CompareTo(object obj)
		{
			var version = this.ToVersion();

			if (obj is Version)
			{
				return version.CompareTo(obj);
			}

			var otherVersion = obj as InterfaceVersion;

			if (otherVersion != null)
			{
				return version.CompareTo(otherVersion.ToVersion());
			}

			throw new ArgumentException();
		}

		public bool Equals(InterfaceVersion other)
		{
			if ((object)other == null)
			{
				return false;
			}

			if (object.ReferenceEquals(this, other))
			{
				return true;
			}

			return this.Major == other.Major && this.Minor == other.Minor && this.Build == other.Build;
		}

		public Version ToVersion()
		{
			return new Version(this.Major, this.Minor, this.Build);
		}

		public string ToString(bool sortable)
		{
			if (sortable)
			{
				return this.Major.ToString() + "." + this.Minor.ToString("00") + "." + this.Build.ToString("00");
			}

			return this.Major.ToString() + "." + this.Minor.ToString() + "." + this.Build.ToString();
		}

		public override string ToString()
		{
			return this.ToString(false);
		}

		public static bool TryParse(string input, out InterfaceVersion result)
		{
			result = new InterfaceVersion();
			Version parsedVersion;

			if (Version.TryParse(input, out parsedVersion))
			{
				result = new InterfaceVersion(parsedVersion);

				return true;
			}

			return false;
		}
	}
}
#pragma warning restore 1591
