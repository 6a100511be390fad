using System;
using System.Text;
using Steamworks;
using TMPro;
using UnityEngine;

namespace TerraChat.Net
{
    internal sealed class SteamTicket : IDisposable
    {
        internal const string Identity = "terrachat";
        private const float TimeoutSeconds = 15f;
        private HAuthTicket handle = HAuthTicket.Invalid;
        private float requestedAt = -1f;
        private Callback<GetTicketForWebApiResponse_t> callback;
        internal string Ticket { get; private set; }
        internal bool Failed { get; private set; }
        internal bool Pending { get { return requestedAt >= 0f && Ticket == null && !Failed; } }

        internal void Request()
        {
            Cancel();
            Ticket = null;
            Failed = false;
            try
            {
                if (!SteamAPI.IsSteamRunning() || !SteamUser.BLoggedOn()) { Failed = true; return; }
                if (callback == null)
                    callback = Callback<GetTicketForWebApiResponse_t>.Create(OnTicket);
                handle = SteamUser.GetAuthTicketForWebApi(Identity);
                requestedAt = Time.realtimeSinceStartup;
                if (handle == HAuthTicket.Invalid) Failed = true;
            }
            catch (Exception exc)
            {
                TerraChatPlugin.Log.LogWarning("TerraChat Steam ticket unavailable: " + exc.Message);
                Failed = true;
            }
        }

        internal void Tick()
        {
            if (Pending && Time.realtimeSinceStartup - requestedAt > TimeoutSeconds) Failed = true;
        }

        private void OnTicket(GetTicketForWebApiResponse_t response)
        {
            if (response.m_hAuthTicket != handle) return;
            if (response.m_eResult != EResult.k_EResultOK || response.m_cubTicket <= 0)
            {
                TerraChatPlugin.Log.LogWarning("TerraChat Steam ticket request failed: " + response.m_eResult);
                Failed = true;
                return;
            }
            StringBuilder text = new StringBuilder(response.m_cubTicket * 2);
            for (int index = 0; index < response.m_cubTicket; index++)
                text.Append(response.m_rgubTicket[index].ToString("x2"));
            Ticket = text.ToString();
        }

        private void Cancel()
        {
            try { if (handle != HAuthTicket.Invalid) SteamUser.CancelAuthTicket(handle); }
            catch { }
            handle = HAuthTicket.Invalid;
            requestedAt = -1f;
        }

        public void Dispose()
        {
            Cancel();
            if (callback != null) { callback.Dispose(); callback = null; }
        }
    }
}
