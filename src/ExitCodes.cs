/*
 * Process exit codes, grouped by tens: local license state, server answers about the key,
 * transport and configuration failures, and key-change or release outcomes.
 */
namespace TallyDues.License
{
    internal static class ExitCodes
    {
        public const int Ok = 0, Usage = 2, Expired = 10, NoLicense = 11, ClockBack = 12, OtherMachine = 13;
        public const int InvalidKey = 20, KeyExpired = 21, Revoked = 22, Suspended = 23, KeyUsed = 24, RateLimited = 25;
        public const int Network = 30, BadResponse = 31, NotConfigured = 32;
        public const int NoChange = 40, SameKey = 41, TooManyTries = 42, OtherAccount = 43, ReleaseUnfinished = 44;
    }
}
