// Stand-in for Jotunn's NetworkCompatibility attribute: which peers must have the mod, and how closely their versions must match.
namespace Jotunn.Utils
{
    public partial class NetworkCompatibility
    {
        public NetworkCompatibility(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
            EnforceModOnClients = enforceModOnClients;
            EnforceSameVersion = enforceSameVersion;
        }

        public CompatibilityLevel EnforceModOnClients { get; }

        public VersionStrictness EnforceSameVersion { get; }
    }
}
