/*
 * Implements IAppVersion with a semantic version that tests can set, which starts at 999.99.99,
 * and a fixed build number of 0.0.1.
 */
using PelsaRix;

namespace PelsaRix
{
    public class FakeVersion : IAppVersion
    {
        private string semVer = "999.99.99";
        public string SemanticVersion
        {
            get => semVer;
            set => semVer = value;
        }

        private string buildVersion = "0.0.1";
        public string BuildNumber => buildVersion;
    }
}
