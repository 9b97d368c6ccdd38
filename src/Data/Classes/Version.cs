using System;

namespace FenroTor.Data.Classes
{
    // Custom Version class
    class Version : IComparable<Version>, IEquatable<Version>
    {
        public int Major { get; }
        public int Minor { get; }
        public int Build { get; }
        public int Revision { get; }

        public Version(string p_Version)
        {
            if (String.IsNullOrWhiteSpace(p_Version))
                throw new ArgumentException("Version string cannot be null or empty.", nameof(p_Version));

            string[] _Parts = p_Version.Trim().Split('.');

            // Input with five or more parts, such as "1.2.3.4.5", is rejected here before any part
            // is parsed.
            if (_Parts.Length < 1 || _Parts.Length > 4)
                throw new FormatException("Invalid version format: \"" + p_Version + "\". Expected 1 to 4 numeric parts separated by dots.");

            Major = ParsePart(_Parts, 0, p_Version);
            Minor = ParsePart(_Parts, 1, p_Version);
            Build = ParsePart(_Parts, 2, p_Version);
            Revision = ParsePart(_Parts, 3, p_Version);
        }

        /// <summary>
        /// Unlike the string constructor, this one rejects negative values with
        /// ArgumentOutOfRangeException instead of FormatException.
        /// </summary>
        public Version(int p_Major, int p_Minor, int p_Build, int p_Revision)
        {
            if (p_Major < 0) throw new ArgumentOutOfRangeException(nameof(p_Major));
            if (p_Minor < 0) throw new ArgumentOutOfRangeException(nameof(p_Minor));
            if (p_Build < 0) throw new ArgumentOutOfRangeException(nameof(p_Build));
            if (p_Revision < 0) throw new ArgumentOutOfRangeException(nameof(p_Revision));

            Major = p_Major;
            Minor = p_Minor;
            Build = p_Build;
            Revision = p_Revision;
        }

        /// <summary>
        /// p_Original is used only to build the error message. Int32.TryParse with default styles
        /// accepts surrounding whitespace and a leading sign, so "+3" gives 3.
        /// </summary>
        private static int ParsePart(string[] p_Parts, int p_Index, string p_Original)
        {
            if (p_Index >= p_Parts.Length)
                return 0; // Missing parts default to zero

            int _Value;
            if (!Int32.TryParse(p_Parts[p_Index], out _Value) || _Value < 0)
                throw new FormatException("Invalid version format: \"" + p_Original + "\". " + "Part \"" + p_Parts[p_Index] + "\" is not a valid non-negative integer.");

            return _Value;
        }

        /// <summary>
        /// Any exception from the constructor, including one caused by null input, becomes false,
        /// and p_Result stays null.
        /// </summary>
        public static bool TryParse(string p_Version, out Version p_Result)
        {
            p_Result = null;
            try
            {
                p_Result = new Version(p_Version);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public int CompareTo(Version p_Other)
        {
            if (p_Other is null)
                return 1; // Any version is greater than null

            int _Comparison = Major.CompareTo(p_Other.Major);
            if (_Comparison != 0)
                return _Comparison;

            _Comparison = Minor.CompareTo(p_Other.Minor);
            if (_Comparison != 0)
                return _Comparison;

            _Comparison = Build.CompareTo(p_Other.Build);
            if (_Comparison != 0)
                return _Comparison;

            return Revision.CompareTo(p_Other.Revision);
        }

        public bool Equals(Version p_Other)
        {
            if (p_Other is null)
                return false;

            return Major == p_Other.Major && Minor == p_Other.Minor && Build == p_Other.Build && Revision == p_Other.Revision;
        }

        public override bool Equals(object p_Obj)
        {
            // Any object that is not a Version becomes null through the as cast, so it compares
            // unequal.
            return Equals(p_Obj as Version);
        }

        public override int GetHashCode()
        {
            // Using unchecked to allow overflow without exceptions (standard hash code technique)
            unchecked
            {
                int _Hash = 17;
                _Hash = _Hash * 31 + Major;
                _Hash = _Hash * 31 + Minor;
                _Hash = _Hash * 31 + Build;
                _Hash = _Hash * 31 + Revision;
                return _Hash;
            }
        }

        public override string ToString()
        {
            return String.Format("{0}.{1}.{2}.{3}", Major, Minor, Build, Revision);
        }

        public string GetVersion()
        {
            return ToString();
        }

        // Comparison operators
        public static bool operator >(Version p_Left, Version p_Right)
        {
            // A null left side is never greater, and any non-null left side is greater than a null
            // right side.
            if (p_Left is null)
                return false;
            if (p_Right is null)
                return true; // Any non-null version is greater than null
            return p_Left.CompareTo(p_Right) > 0;
        }

        public static bool operator <(Version p_Left, Version p_Right)
        {
            // null < x is true only when x is not null, so null < null is false.
            if (p_Left is null)
                return !(p_Right is null);
            if (p_Right is null)
                return false;
            return p_Left.CompareTo(p_Right) < 0;
        }

        public static bool operator >=(Version p_Left, Version p_Right)
        {
            // null >= x holds only when x is also null.
            if (p_Left is null)
                return p_Right is null;
            if (p_Right is null)
                return true;
            return p_Left.CompareTo(p_Right) >= 0;
        }

        public static bool operator <=(Version p_Left, Version p_Right)
        {
            // A null left side is less than or equal to anything, including null.
            if (p_Left is null)
                return true;
            if (p_Right is null)
                return false;
            return p_Left.CompareTo(p_Right) <= 0;
        }

        public static bool operator ==(Version p_Left, Version p_Right)
        {
            // Two nulls are equal. Checking the left side first means Equals is never called on
            // null.
            if (p_Left is null)
                return p_Right is null;
            return p_Left.Equals(p_Right);
        }

        public static bool operator !=(Version p_Left, Version p_Right)
        {
            return !(p_Left == p_Right);
        }
    }
}
