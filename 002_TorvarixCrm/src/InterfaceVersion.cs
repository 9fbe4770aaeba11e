using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Runtime.Serialization;

// ReSharper disable once CheckNamespace
namespace Torvarix.Crm
{
    /// <summary>
    /// Interface version contract
    /// </summary>
    [DebuggerStepThrough]
    [GeneratedCode("System.Runtime.Serialization", "3.0.0.0")]
    [DataContract(Name = "InterfaceVersion", Namespace = "http://schemas.datacontract.org/2004/07/Torvarix.Crm")]
    public class InterfaceVersion : IExtensibleDataObject, IComparable, IEquatable<InterfaceVersion>
    {
        [DataMember]
        public int Build { get; set; }

        [DataMember]
        public int Major { get; set; }

        [DataMember]
        public int Minor { get; set; }

        public ExtensionDataObject ExtensionData { get; set; }

        public InterfaceVersion() { }

        public InterfaceVersion(Version version)
        {
            Major = version.Major;
            Minor = version.Minor;
            Build = Math.Max(version.Build, 0);
        }

        public InterfaceVersion(string version) : this(new Version(version)) { }

        #region Comparison operators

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
            return ReferenceEquals(v1, null) ? ReferenceEquals(v2, null) : v1.Equals(v2);
        }

        public static bool operator !=(InterfaceVersion v1, InterfaceVersion v2)
        {
            return !(v1 == v2);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(obj, null))
                return false;

            if (ReferenceEquals(this, obj))
                return true;

            if (obj.GetType() != GetType())
                return false;

            return Equals((InterfaceVersion)obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                int result = Major;
                result = (result * 397) ^ Minor;
                result = (result * 397) ^ Build;
                return result;
            }
        }

        #endregion

        #region Version comparability support

        public int CompareTo(object obj)
        {
            Version thisVersion = ToVersion();

            if (obj is Version version)
                return thisVersion.CompareTo(version);

            if (obj is InterfaceVersion interfaceVersion)
                return thisVersion.CompareTo(interfaceVersion.ToVersion());

            throw new ArgumentException();
        }

        public bool Equals(InterfaceVersion other)
        {
            if (ReferenceEquals(other, null))
                return false;

            if (ReferenceEquals(this, other))
                return true;

            return Major == other.Major &&
                   Minor == other.Minor &&
                   Build == other.Build;
        }

        #endregion

        #region Convert

        public Version ToVersion()
        {
            return new Version(Major, Minor, Build);
        }

        #endregion

        public string ToString(bool sortable)
        {
            if (!sortable)
                return string.Format("{0}.{1}.{2}", Major, Minor, Build);
            return string.Format("{0}.{1:00}.{2:00}", Major, Minor, Build);
        }

        public override string ToString()
        {
            return ToString(false);
        }

        public static bool TryParse(string input, out InterfaceVersion result)
        {
            result = new InterfaceVersion();
            if (!Version.TryParse(input, out Version workResult)) return false;

            result = new InterfaceVersion(workResult);
            return true;
        }
    }
}
