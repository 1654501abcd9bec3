/*
 * Checks that SemanticVersion parses three-part strings, compares versions through its operators,
 * refuses malformed input from TryParse, and rejects it from Parse by throwing.
 */
using Dalrador.SemVer;
using NUnit.Framework;

namespace PelsaRix
{
    public class SemanticVersionTests
    {
        [Test]
        public void ParsesComparesAndRejectsVersions()
        {
            var tracker = SemanticVersion.Parse("0.18.100");
            Assert.AreEqual(18, tracker.Minor);
            Assert.IsTrue(tracker >= new SemanticVersion(0, 18, 100));
            Assert.IsTrue(SemanticVersion.Parse("0.17.0") < tracker);
            // Two parts are not enough, so TryParse returns false rather than filling in a zero
            // patch.
            Assert.IsFalse(SemanticVersion.TryParse("0.18", out _));
            // A zero-initial identifier is refused, not thrown.
            Assert.IsFalse(SemanticVersion.TryParse("1.0.0-rc.01", out _));
            // Parse refuses this string by throwing FormatException, where TryParse would return
            // false.
            Assert.Throws<System.FormatException>(() => SemanticVersion.Parse("1.0.0+0"));
            // Numeric pre-release identifiers compare by value.
            Assert.IsTrue(SemanticVersion.Parse("1.0.0-rc.10") > SemanticVersion.Parse("1.0.0-rc.2"));
        }
    }
}
