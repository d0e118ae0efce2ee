using Netis.Core.Helpers;

namespace LanTalk.Client
{
    /// <summary>
    /// The client's setting keys. SingleInstance, RememberUser, UserName, UserPwd and AutoConnect
    /// live in section ApplicationSettings; the others in section Main.
    /// </summary>
    public enum ApplicationSettings
    {
        [StrEnum("SingleInstance")]
        SingleInstance,
        [StrEnum("RememberUser")]
        RememberUser,
        [StrEnum("UserName")]
        UserName,
        [StrEnum("UserPwd")]
        UserPwd,
        [StrEnum("AutoConnect")]
        AutoConnect,
        [StrEnum("MinimizeOnClose")]
        MinimizeOnClose,
        [StrEnum("MinimizeToTray")]
        MinimizeToTray,
        [StrEnum("MinimizeOnConnect")]
        MinimizeOnConnect,
        [StrEnum("ServerIp")]
        ServerIp,
        [StrEnum("ServerPort")]
        ServerPort
    }
}
