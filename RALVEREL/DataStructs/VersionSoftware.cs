/*
 * Holds a major.minor.build version with an optional suffix. ToString prints e.g. 1.2.30-beta, or
 * 1.2.30 when the suffix is empty. Equals compares all four parts and the suffix ordinally.
 */
namespace RALVEREL.DataStructs
{
    public struct VersionSoftware
    {

        public VersionSoftware(byte major, byte minor, ushort build):this(major, minor, build, null)
        {

        }

        public VersionSoftware(byte major, byte minor, ushort build, string sufix)
        {
            this.major = major;
            this.minor = minor;
            this.build = build;
            // A null suffix is stored as empty, so ToString and Equals never see null.
            this._sufix = (sufix == null ) ? ""  : sufix;
        }

        public  byte    major { get; set; }
        public  byte    minor { get; set; }
        public  ushort  build { get; set; }
        public string   sufix {
            // The ?? covers default(VersionSoftware), which skips the constructor and leaves the
            // field null.
            get { return _sufix ?? ""; }
            set { _sufix = (value == null) ? "" : value;}
        }

        string _sufix;

        public override string ToString()
        {
            return string.Format("{0}.{1}.{2}", major, minor, build) + (sufix.Equals("") ? "" : "-" + sufix);
        }

        public override bool Equals(object other)
        {
            if (other != null && other.GetType() == typeof(VersionSoftware))
            {
                VersionSoftware o = (VersionSoftware) other;
                return (major == o.major && minor == o.minor && build == o.build && sufix.Equals(o.sufix, System.StringComparison.Ordinal));
            }
            else
            {
                return false;
            }
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
