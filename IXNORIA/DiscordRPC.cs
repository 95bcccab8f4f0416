using System;
using DiscordRPC;
using DiscordRPC.Logging;

namespace IXNORIA
{
    public class DiscordRpcManager
    {
        private DiscordRpcClient client;
        private static string ApplicationId => "YOUR_DISCORD_APPLICATION_ID";

        public void Initialize()
        {
            try
            {
                if (client != null && client.IsInitialized) return;
                client = new DiscordRpcClient(ApplicationId) { SkipIdenticalPresence = true };
                client.Logger = new NullLogger();
                client.Initialize();
            }
            catch { try { client?.Dispose(); } catch { } client = null; return; }
        }

        public void SetStatus(string details, string state)
        {
            try
            {
                if (client == null || !client.IsInitialized) return;

                client.SetPresence(new RichPresence()
                {
                    Details = details ?? RuntimeText.RemoteCheatNotLoaded,
                    State = state ?? RuntimeText.DiscordStateInitializing,
                    Timestamps = Timestamps.Now,
                    Assets = new Assets()
                    {
                        LargeImageKey = RuntimeText.DiscordLargeAssetKey,
                        LargeImageText = RuntimeText.DiscordLargeImageText,
                        SmallImageKey = RuntimeText.DiscordSmallAssetKey,
                        SmallImageText = RuntimeText.DiscordSmallImageText
                    },
                    Buttons = new Button[]
                    {
                        new Button()
                        {
                            Label = RuntimeText.DiscordWebsiteButtonLabel,
                            Url = RuntimeText.WebsiteUrl
                        },
                        new Button()
                        {
                            Label = RuntimeText.DiscordGitHubButtonLabel,
                            Url = RuntimeText.GitHubUrl
                        }
                    }
                });
            }
            catch { }
        }

        public void Stop()
        {
            try
            {
                if (client != null)
                {
                    try { if (client.IsInitialized) client.ClearPresence(); } catch { }
                    client.Dispose();
                    client = null;
                }
            }
            catch { client = null; }
        }
    }
}
