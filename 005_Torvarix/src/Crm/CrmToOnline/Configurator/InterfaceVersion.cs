using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Runtime.Serialization;

namespace Torvarix.Crm.CrmToOnline.Configurator
{
    [DebuggerStepThrough]
    [GeneratedCode("System.Runtime.Serialization", "3.0.0.0")]
    [DataContract(Name = "InterfaceVersion", Namespace = "http://schemas.datacontract.org/2004/07/Torvarix.Crm")]
    public class InterfaceVersion : IExtensibleDataObject, IComparable, IEquatable<InterfaceVersion>
    {
        #region Datenmember
        [DataMember]
        public int Build { get; set; }

        [DataMember]
        public int Major { get; set; }

        [DataMember]
        public int Minor { get; set; }

        public ExtensionDataObject ExtensionData { get; set; }
        #endregion
        #region Konstruktor
        public InterfaceVersion()
        {
        }

        public InterfaceVersion(Version version)
        {
            Major = version.Major;
            Minor = version.Minor;
            Build = Math.Max(version.Build, 0);
        }

        public InterfaceVersion(string version) : this(new Version(version))
        {
        }
        #endregion
        #region Vergleichsoperatoren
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
            if (obj == null)
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            if (obj.GetType() != GetType())
            {
                return false;
            }

            return Equals((InterfaceVersion)obj);
        }

        public override int GetHashCode()
        {
            return (Major * 397 ^ Minor) * 397 ^ Build;
        }

        public int CompareTo(object obj)
        {
            var compareTo = ToVersion();

            if (obj is Version)
            {
                return compareTo.CompareTo(obj);
            }

            var version = obj as InterfaceVersion;
            if (version != null)
            {
                return compareTo.CompareTo(version.ToVersion());
            }

            throw new ArgumentException();
        }

        public bool Equals(InterfaceVersion other)
        {
            if (ReferenceEquals(other, null))
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            return (Major == other.Major) &&
                   (Minor == other.Minor) &&
                   (Build == other.Build);
        }
        #endregion
        #region Hilfsfunktionen
        public Version ToVersion()
        {
            return new Version(Major, Minor, Build);
        }

        public string ToString(bool sortable)
        {
            if (sortable)
            {
                return $"{Major}.{Minor.ToString("00")}.{Build.ToString("00")}";
            }

            return $"{Major}.{Minor}.{Build}";
        }

        public override string ToString()
        {
            return ToString(false);
        }

        public static bool TryParse(string input, out InterfaceVersion result)
        {
            result = new InterfaceVersion();

            if (Version.TryParse(input, out var version))
            {
                result = new InterfaceVersion(version);
                return true;
            }

            return false;
        }
        #endregion
    }
}
