/*
 * Declares the auto-login outcomes and the three states an update check can report.
 */
using System.Net.Http;
using Brinevan;

namespace Brinevan
{
    public enum AutoLoginResult
    {
        ServerList,
        AgreementRequired
    }
}

namespace TalroNo
{
    internal enum UpdateAvailability
    {
        Unknown,
        Current,
        Outdated
    }
}
