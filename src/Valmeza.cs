/*
 * Shared types: an infobar click delegate carrying a tag, proxy settings, and enums for Windows
 * WinTrust verification options.
 */
namespace Valmeza
{
    public delegate void InfobarClickedEvent(string tag);

    /// <summary>
    /// Values match the WinINet INTERNET_OPEN_TYPE constants, so they can be passed straight to
    /// InternetOpen.
    /// </summary>
    public enum InternetOpenType
    {
        PreConfig = 0,
        Direct = 1,
        Proxy = 3,
        PreConfigWithNoAutoProxy = 4
    }

    public struct InternetProxyInfo
    {
        public InternetOpenType AccessType;
        public string ProxyAddress;
        public string ProxyBypass;
    }

    /// <summary>
    /// These uint enums mirror fields of the WinTrust WINTRUST_DATA structure used with
    /// WinVerifyTrust, so their numeric values must not change.
    /// </summary>
    internal enum WinTrustDataUIContext : uint
    {
        Execute = 0,
        Install = 1
    }

    internal enum WinTrustDataChoice : uint
    {
        File = 1,
        Catalog = 2,
        Blob = 3,
        Signer = 4,
        Certificate = 5
    }

    internal enum WinTrustDataStateAction : uint
    {
        Ignore = 0x00000000,
        Verify = 0x00000001,
        Close = 0x00000002,
        AutoCache = 0x00000003,
        AutoCacheFlush = 0x00000004
    }

    internal enum WinTrustDataUIChoice : uint
    {
        All = 1,
        None = 2,
        NoBad = 3,
        NoGood = 4
    }

    internal enum WinTrustDataRevocationChecks : uint
    {
        None = 0x00000000,
        WholeChain = 0x00000001
    }
}
