/*
 * Wraps a single Steam Web API ticket request as polled state. Request starts the request and
 * registers OnTicket for the callback. The caller then calls Tick regularly, until Pending turns
 * false, to apply the timeout. OnTicket converts the ticket bytes to hex, while Cancel and Dispose
 * release the outstanding handle and the callback.
 */
using System;
using Steamworks;
using UnityEngine;

namespace TerraChat.Net
{
    // A Steam session ticket for the relay's Web API check, requested for the "terrachat" identity.
    // GetAuthTicketForWebApi sends the ticket back in a callback; Ticket is set when it lands,
    // Failed when Steam says no, is not running or does not answer in time.
    internal sealed class SteamTicket : IDisposable
    {
        internal const string Identity = "terrachat";
        private const float TimeoutSeconds = 15f;

        internal string Ticket { get; private set; }
        internal bool Failed { get; private set; }
        /// <summary>
        /// requestedAt of -1 means no request is in flight, so Pending is true only after Request
        /// has started one and before either Ticket or Failed is set.
        /// </summary>
        internal bool Pending { get { return requestedAt >= 0f && Ticket == null && !Failed; } }

        private Callback<GetTicketForWebApiResponse_t> callback;
        private HAuthTicket handle = HAuthTicket.Invalid;
        private float requestedAt = -1f;

        internal void Request()
        {
            // Cancel releases any earlier handle, so a repeated Request leaves at most one ticket
            // outstanding, and it resets requestedAt so Pending stays false until the new request
            // starts.
            Cancel();
            Ticket = null;
            Failed = false;
            try
            {
                if (!SteamAPI.IsSteamRunning() || !SteamUser.BLoggedOn())
                {
                    Failed = true;
                    return;
                }
                // The callback is created once and reused by later requests; Dispose is what
                // releases it.
                if (callback == null)
                    callback = Callback<GetTicketForWebApiResponse_t>.Create(OnTicket);
                handle = SteamUser.GetAuthTicketForWebApi(Identity);
                requestedAt = Time.realtimeSinceStartup;
                if (handle == HAuthTicket.Invalid)
                    Failed = true;
            }
            catch (Exception e)
            {
                TerraChatPlugin.Log.LogWarning("TerraChat Steam ticket unavailable: " + e.Message);
                Failed = true;
            }
        }

        // Steam sometimes never answers a ticket request; do not wait forever.
        internal void Tick()
        {
            if (Pending && Time.realtimeSinceStartup - requestedAt > TimeoutSeconds)
                Failed = true;
        }

        private void OnTicket(GetTicketForWebApiResponse_t response)
        {
            // Responses for a handle that Cancel has already replaced are ignored, so a stale
            // answer cannot overwrite a newer request.
            if (response.m_hAuthTicket != handle)
                return;
            if (response.m_eResult != EResult.k_EResultOK || response.m_cubTicket <= 0)
            {
                TerraChatPlugin.Log.LogWarning("TerraChat Steam ticket request failed: " + response.m_eResult);
                Failed = true;
                return;
            }
            // Each byte becomes two lowercase hex digits, so a 3-byte ticket 0x0A 0xFF 0x01
            // becomes the 6-character string "0aff01".
            var hex = new System.Text.StringBuilder(response.m_cubTicket * 2);
            for (var i = 0; i < response.m_cubTicket; i++)
                hex.Append(response.m_rgubTicket[i].ToString("x2"));
            Ticket = hex.ToString();
        }

        private void Cancel()
        {
            // Errors from cancelling are swallowed so that Dispose and Request always go on to
            // reset the fields.
            try { if (handle != HAuthTicket.Invalid) SteamUser.CancelAuthTicket(handle); } catch { }
            handle = HAuthTicket.Invalid;
            requestedAt = -1f;
        }

        public void Dispose()
        {
            Cancel();
            if (callback != null)
            {
                callback.Dispose();
                callback = null;
            }
        }
    }
}
