using System;

namespace Torvarix.Crm.Datevinterface.Configuration
{
    [System.Diagnostics.DebuggerStepThrough()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "3.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name = "InterfaceVersion", Namespace = "http://schemas.datacontract.org/2004/07/Torvarix.Crm")]
    public class InterfaceVersion : object, System.Runtime.Serialization.IExtensibleDataObject, System.IComparable, System.IEquatable<InterfaceVersion>
    {
        [System.Runtime.Serialization.DataMemberAttribute()]
        // ReSharper disable once InconsistentNaming
        public int Build { get; private set; }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public int Major { get; private set; }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public int Minor { get; private set; }

        public System.Runtime.Serialization.ExtensionDataObject ExtensionData { get; set; }

        public InterfaceVersion()
        {
        }

        public InterfaceVersion(Version version)
        {
            Major = version.Major;
            Minor = version.Minor;
            Build = Math.Max(version.Build, 0);
        }

        public InterfaceVersion(string version) : this(new Version(version)) { }

        public static bool operator > (InterfaceVersion v1, InterfaceVersion v2)
        {
            return v1.CompareTo(v2) > 0;
        }

        public static bool operator >= (InterfaceVersion v1, InterfaceVersion v2)
        {
            return v1.CompareTo(v2) >= 0;
        }

        public static bool operator <= (InterfaceVersion v1, InterfaceVersion v2)
        {
            return v1.CompareTo(v2) <= 0;
        }

        public static bool operator < (InterfaceVersion v1, InterfaceVersion v2)
        {
            return v1.CompareTo(v2) < 0;
        }

        public static bool operator == (InterfaceVersion v1, InterfaceVersion v2)
        {
            return ReferenceEquals(v1, null) ? ReferenceEquals(v2, null) : v1.Equals(v2);
        }

        public static bool operator != (InterfaceVersion v1, InterfaceVersion v2)
        {
            return !(v1 == v2);
        }

        public override bool Equals(object obj)
        {
            if (obj == null) return false;
            if (ReferenceEquals(this, obj)) return true;
            return obj.GetType() == this.GetType() && Equals((InterfaceVersion) obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                var hashCode = Major;
                hashCode = (hashCode * 397) ^ Minor;
                hashCode = (hashCode * 397) ^ Build;
                return hashCode;
            }
        }

        public int CompareTo(object obj)
        {
            var v1 = ToVersion();

            if (obj is Version)
                return v1.CompareTo(obj);

            if (obj is InterfaceVersion v2)
                return v1.CompareTo(v2.ToVersion());

            throw new ArgumentException();
        }

        public bool Equals(InterfaceVersion other)
        {
            if (ReferenceEquals(other, null)) return false;
            if (ReferenceEquals(this, other)) return true;
            return this.Major == other.Major && this.Minor == other.Minor && this.Build == other.Build;
        }

        public Version ToVersion()
        {
            return new Version(Major, Minor, Build);
        }

        public string ToString(bool sortable)
        {
            return sortable ? Major + "."  + Minor.ToString("00") + "."  + Build.ToString("00") : Major + "."  + Minor + "."  + Build;
        }

        public override string ToString()
        {
            return ToString(false);
        }

        public static bool TryParse(string input, out InterfaceVersion result)
        {
            result = new InterfaceVersion();
            if (Version.TryParse(input, out var builtVersion))
            {
                result = new InterfaceVersion(builtVersion);
                return true;
            }
            return false;
        }
    }
}
