/*
 * Enumerates fifteen chat command kinds; None is first, so a default ChatCommandKind value is
 * None.
 */
namespace TerraChat.Chat
{
    public enum ChatCommandKind
    {
        None,
        Local,
        Channel,
        PrivateMessage,
        Who,
        MuteChannel,
        UnmuteChannel,
        Admin,
        LinkDiscord,
        DiscordInvite,
        UnlinkDiscord,
        Rank,
        UseName,
        Help,
        Error
    }
}
