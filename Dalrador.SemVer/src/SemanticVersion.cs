using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using JetBrains.Annotations;

namespace Dalrador.SemVer
{
    /// <summary>
    ///   A semantic version number.
    /// </summary>
    public struct SemanticVersion : IEquatable<SemanticVersion>, IComparable<SemanticVersion>
    {
        /// <summary>
        ///   The regex for parsing.
        /// </summary>
        [NotNull]
        private static Regex ParsingRegex { get; } = new Regex(
            @"^(?<major>\d+)\.(?<minor>\d+)\.(?<patch>\d+)(-(?<identifiers>[a-zA-Z0-9\.\-]+))?(\+(?<metadata>[a-zA-Z0-9\.\-]+))?$",
            RegexOptions.Singleline);

        /// <summary>
        ///   The empty collection of identifiers.
        /// </summary>
        [NotNull]
        private static IReadOnlyList<string> EmptyStringList { get; } = (IReadOnlyList<string>)Enumerable.Empty<string>();

        /// <summary>
        ///   The major version number. Initial development is done at 0.y.z.
        /// </summary>
        private readonly int major;

        /// <summary>
        ///   The minor version number. Incremented when backwards-compatible functionality is added.
        /// </summary>
        private readonly int minor;

        /// <summary>
        ///   The patch version number. Incremented when backwards-compatible bug fixes are added.
        /// </summary>
        private readonly int patch;

        /// <summary>
        ///   The pre-release identifiers. May be <c>null</c>.
        /// </summary>
        [CanBeNull]
        private readonly string[] identifiers;

        /// <summary>
        ///   The build metadata. May be <c>null</c>.
        /// </summary>
        [CanBeNull]
        private readonly string[] metadata;

        /// <summary>
        ///   Gets the major version number.
        /// </summary>
        public int Major
        {
            get { return this.major; }
        }

        /// <summary>
        ///   Gets the minor version number.
        /// </summary>
        public int Minor
        {
            get { return this.minor; }
        }

        /// <summary>
        ///   Gets the patch version number.
        /// </summary>
        public int Patch
        {
            get { return this.patch; }
        }

        /// <summary>
        ///   Gets the pre-release identifiers.
        /// </summary>
        public IReadOnlyList<string> Identifiers
        {
            // Null is mapped to a shared empty list, so callers never see null.
            get { return this.identifiers ?? EmptyStringList; }
        }

        /// <summary>
        ///   Gets the build metadata identifiers.
        /// </summary>
        public IReadOnlyList<string> Metadata
        {
            get { return this.metadata ?? EmptyStringList; }
        }

        /// <summary>
        ///   Gets whether this semantic version is a pre-release version.
        /// </summary>
        public bool IsPreRelease
        {
            // Default(SemanticVersion) has null identifiers and counts as a release.
            get { return identifiers != null && identifiers.Length > 0; }
        }

        /// <summary>
        ///   Initializes a new instance of the <see cref="SemanticVersion"/> struct.
        /// </summary>
        /// <param name="major">The major version number.</param>
        /// <param name="minor">The minor version number.</param>
        /// <param name="patch">The patch version number.</param>
        /// <param name="identifiers">The pre-release identifiers. May be <c>null</c> or empty.</param>
        /// <param name="metadata">The build metadata. May be <c>null</c> or empty.</param>
        public SemanticVersion(int major, int minor, int patch, [CanBeNull, InstantHandle] IReadOnlyList<string> identifiers, [CanBeNull, InstantHandle] IReadOnlyList<string> metadata)
        {
            if (major < 0)
                throw new ArgumentOutOfRangeException("major", "The major version number must be positive or zero.");
            if (minor < 0)
                throw new ArgumentOutOfRangeException("minor", "The minor version number must be positive or zero.");
            if (patch < 0)
                throw new ArgumentOutOfRangeException("patch", "The patch version number must be positive or zero.");
            // Each entry must pass IsValidIdentifier, so null, empty or '0'-initial entries throw
            // ArgumentException before any field is set.
            if (identifiers != null && !identifiers.All(IsValidIdentifier))
                throw new ArgumentException("Not all identifiers are valid.", "identifiers");
            if (metadata != null && !metadata.All(IsValidIdentifier))
                throw new ArgumentException("Not all metadata identifiers are valid.", "metadata");

            this.major = major;
            this.minor = minor;
            this.patch = patch;
            // Lists are copied, so later changes to the caller's list do not reach this value.
            // Empty lists are stored as null, so an empty list and a null one give the same value
            // as default(SemanticVersion).
            this.identifiers = identifiers != null && identifiers.Count > 0 ? identifiers.ToArray() : null;
            this.metadata = metadata != null && metadata.Count > 0 ? metadata.ToArray() : null;
        }

        /// <summary>
        ///   Initializes a new instance of the <see cref="SemanticVersion"/> struct.
        /// </summary>
        /// <param name="major">The major version number.</param>
        /// <param name="minor">The minor version number.</param>
        /// <param name="patch">The patch version number.</param>
        /// <param name="identifiers">The pre-release identifiers. May be <c>null</c> or empty.</param>
        public SemanticVersion(int major, int minor, int patch, [CanBeNull, InstantHandle] IReadOnlyList<string> identifiers)
            : this(major, minor, patch, identifiers, null)
        {
        }

        /// <summary>
        ///   Initializes a new instance of the <see cref="SemanticVersion"/> struct.
        /// </summary>
        /// <param name="major">The major version number.</param>
        /// <param name="minor">The minor version number.</param>
        /// <param name="patch">The patch version number.</param>
        public SemanticVersion(int major, int minor, int patch)
            : this(major, minor, patch, null, null)
        {
        }

        /// <summary>
        ///   Determines whether this instance and another specified object have the same value.
        /// </summary>
        /// <param name="other">A value to compare to this instance.</param>
        /// <returns>true if <paramref name="other"/> is equal to this instance; otherwise, false.</returns>
        public bool Equals(SemanticVersion other)
        {
            // Equality is defined by CompareTo, so versions differing only in build metadata are
            // equal, e.g. 1.0.0+a == 1.0.0+b.
            return CompareTo(other) == 0;
        }

        /// <summary>
        ///   Indicates whether this instance and a specified object are equal.
        /// </summary>
        /// <param name="obj">The object to compare with the current instance.</param>
        /// <returns>true if <paramref name="obj"/> and this instance are the same type and represent the same value; otherwise, false.</returns>
        public override bool Equals(object obj)
        {
            // Boxed SemanticVersion values only; any other type, including null, is unequal.
            if (!(obj is SemanticVersion)) return false;
            return Equals((SemanticVersion)obj);
        }

        /// <summary>
        ///   Returns the hash code for this instance.
        /// </summary>
        /// <returns>The hash code for this instance.</returns>
        public override int GetHashCode()
        {
            unchecked
            {
                // Only the three numbers are hashed, which keeps equal values on equal hashes
                // because metadata is ignored by Equals. Versions that differ only in identifiers
                // share a hash.
                var hash = 17;
                hash = hash * 29 + Major.GetHashCode();
                hash = hash * 29 + Minor.GetHashCode();
                hash = hash * 29 + Patch.GetHashCode();
                return hash;
            }
        }

        #region Sorting

        /// <summary>
        ///   Indicates whether this instance and a specified object are equal.
        /// </summary>
        /// <param name="left">The object to compare with the current instance.</param>
        /// <param name="right">The object to compare with the current instance.</param>
        /// <returns>true if <paramref name="left"/> and this instance are the same type and represent the same value; otherwise, false.</returns>
        public static bool operator ==(SemanticVersion left, SemanticVersion right)
        {
            // This resolves to object.Equals(object, object), which boxes both values and ends in
            // the Equals(object) override above.
            return Equals(left, right);
        }

        /// <summary>
        ///   Indicates whether this instance and a specified object not are equal.
        /// </summary>
        /// <param name="left">The object to compare with the current instance.</param>
        /// <param name="right">The object to compare with the current instance.</param>
        /// <returns>true if <paramref name="left"/> and this instance are the same type and represent the same value; otherwise, false.</returns>
        public static bool operator !=(SemanticVersion left, SemanticVersion right)
        {
            // Defined through == so both operators always agree.
            return !(left == right);
        }

        /// <summary>
        ///   Compares this object to another object.
        /// </summary>
        /// <param name="other">The other object to compare to.</param>
        /// <returns>The result of the comparison.</returns>
        public int CompareTo(SemanticVersion other)
        {
            var result = Major.CompareTo(other.Major);
            if (result == 0) result = Minor.CompareTo(other.Minor);
            if (result == 0) result = Patch.CompareTo(other.Patch);
            // A release sorts after any pre-release with the same numbers: false sorts before
            // true, so 1.0.0-alpha < 1.0.0.
            if (result == 0) result = (!IsPreRelease).CompareTo(!other.IsPreRelease);
            // Identifiers are compared one by one, so "alpha.2" sorts before "alpha.10", and a
            // shorter list that matches the start of a longer one sorts first. Metadata never takes
            // part in ordering.
            if (result == 0) result = Identifiers.Zip(other.Identifiers, CompareIdentifiers).FirstOrDefault(c => c != 0);
            if (result == 0) result = Identifiers.Count.CompareTo(other.Identifiers.Count);
            return result;
        }

        /// <summary>
        ///   Compares two pre-release identifiers: numeric ones by value and before alphanumeric
        ///   ones, the rest in ASCII order.
        /// </summary>
        private static int CompareIdentifiers(string left, string right)
        {
            bool leftNumeric = left.All(char.IsDigit), rightNumeric = right.All(char.IsDigit);
            // Numeric identifiers have no leading zeros, so the longer one is the larger.
            if (leftNumeric && rightNumeric && left.Length != right.Length) return left.Length.CompareTo(right.Length);
            if (leftNumeric != rightNumeric) return leftNumeric ? -1 : 1;
            return string.CompareOrdinal(left, right);
        }

        /// <summary>
        ///   Indicates whether this object is greater than another object.
        /// </summary>
        /// <param name="left">The first object.</param>
        /// <param name="right">The second object.</param>
        /// <returns>true if <paramref name="left"/> and this instance are the same type and represent the same value; otherwise, false.</returns>
        public static bool operator >(SemanticVersion left, SemanticVersion right)
        {
            return left.CompareTo(right) > 0;
        }

        /// <summary>
        ///   Indicates whether this object is greater than, or equal to, another object.
        /// </summary>
        /// <param name="left">The first object.</param>
        /// <param name="right">The second object.</param>
        /// <returns>true if <paramref name="left"/> and this instance are the same type and represent the same value; otherwise, false.</returns>
        public static bool operator >=(SemanticVersion left, SemanticVersion right)
        {
            return left.CompareTo(right) >= 0;
        }

        /// <summary>
        ///   Indicates whether this object is less than another object.
        /// </summary>
        /// <param name="left">The first object.</param>
        /// <param name="right">The second object.</param>
        /// <returns>true if <paramref name="left"/> and this instance are the same type and represent the same value; otherwise, false.</returns>
        public static bool operator <(SemanticVersion left, SemanticVersion right)
        {
            return left.CompareTo(right) < 0;
        }

        /// <summary>
        ///   Indicates whether this object is less than, or equal to, another object.
        /// </summary>
        /// <param name="left">The first object.</param>
        /// <param name="right">The second object.</param>
        /// <returns>true if <paramref name="left"/> and this instance are the same type and represent the same value; otherwise, false.</returns>
        public static bool operator <=(SemanticVersion left, SemanticVersion right)
        {
            return left.CompareTo(right) <= 0;
        }

        #endregion

        #region Type Conversion

        /// <summary>
        ///   Converts the semantic version number to a .NET version number.
        /// </summary>
        /// <param name="semanticVersion">The semantic version number to convert.</param>
        /// <param name="revision">The version number revision.</param>
        /// <returns>The resulting version number.</returns>
        public static Version ToVersion([NotNull] SemanticVersion semanticVersion, int revision)
        {
            // Rejected here so the exception names revision rather than coming from the Version
            // constructor.
            if (revision < 0)
                throw new ArgumentOutOfRangeException("revision");

            // Identifiers and metadata have no place in Version and are dropped, so 1.2.3-beta
            // becomes 1.2.3.0.
            return new Version(
                semanticVersion.Major,
                semanticVersion.Minor,
                semanticVersion.Patch,
                revision
            );
        }

        /// <summary>
        ///   Converts the semantic version number to a .NET version number.
        /// </summary>
        /// <param name="semanticVersion">The semantic version number to convert.</param>
        /// <returns>The resulting version number.</returns>
        public static Version ToVersion([NotNull] SemanticVersion semanticVersion)
        {
            return ToVersion(semanticVersion, 0);
        }

        /// <summary>
        ///   Converts the .NET version number to a semantic version number.
        /// </summary>
        /// <param name="version">The version number to convert.</param>
        /// <returns>The resulting semantic version number.</returns>
        /// <exception cref="ArgumentException">The version number cannot be converted.</exception>
        public static SemanticVersion FromVersion([NotNull] Version version)
        {
            // Version.Build is -1 when the Version has only two components, so the constructor
            // then throws ArgumentOutOfRangeException for patch. Revision is discarded.
            return new SemanticVersion(version.Major, version.Minor, version.Build);
        }

        /// <summary>
        ///   Converts the semantic version number to a .NET version number.
        /// </summary>
        /// <param name="semanticVersion">The semantic version number to convert.</param>
        /// <returns>The resulting version number.</returns>
        public static explicit operator Version([NotNull] SemanticVersion semanticVersion)
        {
            return ToVersion(semanticVersion);
        }

        /// <summary>
        ///   Converts the .NET version number to a semantic version number.
        /// </summary>
        /// <param name="version">The version number to convert.</param>
        /// <returns>The resulting semantic version number.</returns>
        /// <exception cref="ArgumentException">The version number cannot be converted.</exception>
        public static explicit operator SemanticVersion([NotNull] Version version)
        {
            return FromVersion(version);
        }


        #endregion

        /// <summary>
        ///   Increments the major part, resetting the minor and patch parts.
        /// </summary>
        /// <returns>A new <see cref="SemanticVersion"/> instance.</returns>
        public SemanticVersion IncrementMajor()
        {
            // Identifiers and metadata are carried over unchanged, so 1.2.3-beta becomes
            // 2.0.0-beta. At int.MaxValue the sum overflows; unchecked it wraps negative and the
            // constructor throws ArgumentOutOfRangeException.
            return new SemanticVersion(Major + 1, 0, 0, Identifiers, Metadata);
        }

        /// <summary>
        ///   Increments the minor part, resetting the patch part.
        /// </summary>
        /// <returns>A new <see cref="SemanticVersion"/> instance.</returns>
        public SemanticVersion IncrementMinor()
        {
            // Identifiers and metadata are kept: 1.2.3-rc becomes 1.3.0-rc.
            return new SemanticVersion(Major, Minor + 1, 0, Identifiers, Metadata);
        }

        /// <summary>
        ///   Increments the patch part.
        /// </summary>
        /// <returns>A new <see cref="SemanticVersion"/> instance.</returns>
        public SemanticVersion IncrementPatch()
        {
            // Identifiers and metadata are kept: 1.2.3+b5 becomes 1.2.4+b5.
            return new SemanticVersion(Major, Minor, Patch + 1, Identifiers, Metadata);
        }

        /// <summary>
        ///   Determines whether this version number is backwards-compatible with another version number.
        /// </summary>
        /// <param name="other">The version number to compare with.</param>
        /// <returns>true if this version number is backwards-compatible to <paramref name="other"/>; otherwise, false.</returns>
        public bool IsBackwardsCompatibleWith(SemanticVersion other)
        {
            // Equal values are compatible even when both are pre-releases, e.g. 1.0.0-beta with
            // 1.0.0-beta.
            if (this == other) return true;
            // Otherwise any pre-release on either side is incompatible.
            if (IsPreRelease || other.IsPreRelease) return false;
            // Same major and not older: 1.4.0 is compatible with 1.2.7, 1.2.7 with 1.2.7, but
            // 2.0.0 is not compatible with 1.9.9 and 1.2.6 is not compatible with 1.2.7.
            return this.Major == other.Major &&
                   (this.Minor > other.Minor || (this.Minor == other.Minor && this.Patch >= other.Patch));
        }

        /// <summary>
        ///   Parses a string into a <see cref="SemanticVersion"/>.
        /// </summary>
        /// <param name="input">The input string to parse.</param>
        /// <returns>The parsed semantic version number.</returns>
        /// <exception cref="FormatException">The <paramref name="input"/> has an incorrect format.</exception>
        /// <exception cref="ArgumentNullException"><paramref name="input"/> is <c>null</c>.</exception>
        [NotNull] [Pure]
        public static SemanticVersion Parse([NotNull] string input)
        {
            // Checked here as well so the exception names this method's argument before TryParse
            // runs.
            if (input == null) throw new ArgumentNullException("input");

            SemanticVersion version;
            // A mismatch or an invalid identifier becomes FormatException; only a null input
            // passes through otherwise.
            if (!TryParse(input, out version)) { throw new FormatException("The input string has an incorrect format."); }
            return version;
        }

        /// <summary>
        ///   Tries to parse a string into a <see cref="SemanticVersion"/>.
        /// </summary>
        /// <param name="input">The input string to parse.</param>
        /// <param name="version">The resulting semantic version number.</param>
        /// <returns>true if the string was successfully parsed; otherwise, false.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="input"/> is <c>null</c>.</exception>
        [Pure]
        public static bool TryParse([NotNull] string input, out SemanticVersion version)
        {
            if (input == null) throw new ArgumentNullException("input");

            // The out value must be assigned before the early returns below; on failure the caller
            // gets default(SemanticVersion), which is 0.0.0.
            version = default(SemanticVersion);

            var match = ParsingRegex.Match(input);
            if (!match.Success) { return false; }

            int major, minor, patch;
            // NumberStyles.None allows digits only, which the regex already guarantees. A number
            // above int.MaxValue such as "2147483648" fails here and yields false. A leading zero
            // is accepted: "01" gives 1.
            if (!int.TryParse(match.Groups["major"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out major)) { return false; }
            if (!int.TryParse(match.Groups["minor"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out minor)) { return false; }
            if (!int.TryParse(match.Groups["patch"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out patch)) { return false; }
            var identifiers = ParseIdentifiers(match.Groups["identifiers"]);
            var metadata = ParseIdentifiers(match.Groups["metadata"]);

            // IsValidIdentifier is stricter than the regex character class; the constructor would
            // throw on what it refuses.
            if (identifiers != null && !identifiers.All(IsValidIdentifier)) { return false; }
            if (metadata != null && !metadata.All(IsValidIdentifier)) { return false; }
            version = new SemanticVersion(
                major, minor, patch, identifiers, metadata
            );
            return true;
        }

        /// <summary>
        ///   Parses a group resulting from the <see cref="ParsingRegex"/> into a list of identifiers.
        /// </summary>
        /// <param name="group">The group.</param>
        /// <returns>A list of identifiers.</returns>
        [CanBeNull]
        private static string[] ParseIdentifiers([NotNull] Group group)
        {
            if (!group.Success) return null;

            // The regex lets dots repeat, so empty segments are dropped: "a..b" gives ["a", "b"],
            // and "." gives nothing and becomes null.
            var result = group.Value.Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
            if (result.Length == 0) return null;

            return result;
        }

        /// <summary>
        ///   Determines whether the specified value is a valid semantic version identifier.
        /// </summary>
        /// <param name="identifier">The value to check.</param>
        /// <returns>true if the value is a valid identifier; otherwise, false.</returns>
        public static bool IsValidIdentifier(string identifier)
        {
            // The first character must be 1-9, a letter or '-', and the rest digits, letters or
            // '-'. "beta2" passes; "0", "02" and "a.b" do not.
            return !string.IsNullOrEmpty(identifier) && Regex.IsMatch(identifier, "^[1-9A-Za-z\\-][0-9A-Za-z\\-]*$");
        }

        /// <summary>
        ///   Returns a string that represents this semantic version.
        /// </summary>
        /// <returns>A string that represents the current instance.</returns>
        public override string ToString()
        {
            // The invariant culture keeps digits free of culture formatting, so the text parses
            // back with Parse. The "-" and "+" parts appear only when they have entries, and
            // default(SemanticVersion) prints "0.0.0".
            return string.Format(CultureInfo.InvariantCulture,
                "{0}.{1}.{2}{3}{4}",
                Major, Minor, Patch,
                Identifiers.Count > 0 ? "-" + string.Join(".", Identifiers) : string.Empty,
                Metadata.Count > 0 ? "+" + string.Join(".", Metadata) : string.Empty);
        }
    }
}
