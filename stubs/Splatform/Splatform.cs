// Stand-in for Valheim's Splatform platform layer (no platform here): a platform user id, and the local user of the one platform.
namespace Splatform
{
    public readonly struct PlatformUserID : System.IEquatable<PlatformUserID>
    {
        public readonly string m_platform, m_userID;
        public PlatformUserID(string platform, string userID) { m_platform = platform; m_userID = userID; }
        public bool Equals(PlatformUserID other) => m_platform == other.m_platform && m_userID == other.m_userID;
        public override bool Equals(object obj) => obj is PlatformUserID o && Equals(o);
        public override int GetHashCode() => (m_platform + "_" + m_userID).GetHashCode();
        public override string ToString() => string.IsNullOrEmpty(m_userID) ? "" : m_platform + "_" + m_userID;
    }

    public class PlatformUser
    {
        /// <summary>
        /// This stub starts every local user on one fixed id, unlike Valheim's platform layer,
        /// which gives the signed-in account's id.
        /// </summary>
        public PlatformUserID PlatformUserID { get; set; } = new PlatformUserID("Steam", "1");
    }

    public class DistributionPlatform
    {
        public PlatformUser LocalUser { get; } = new PlatformUser();
    }

    public static class PlatformManager
    {
        public static DistributionPlatform DistributionPlatform { get; } = new DistributionPlatform();
    }
}
