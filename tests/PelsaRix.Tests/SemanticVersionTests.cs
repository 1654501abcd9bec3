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
            Assert.IsFalse(SemanticVersion.TryParse("0.18", out _));
        }
    }
}
