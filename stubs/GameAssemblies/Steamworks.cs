// Stand-in for Steamworks.NET (a sign-in service): Steam runs and is logged on; a web-API ticket
// request gets a new handle and is answered on the next SteamAPI.RunCallbacks with random bytes.
// Only a test sets SteamAPI.Available to false, which makes Steam not running.
using System;
using System.Collections.Generic;

namespace Steamworks
{
    /// <summary>
    /// Only success is defined, so each ticket response here reports success, unlike
    /// Steamworks.NET, whose EResult has many failure codes.
    /// </summary>
    public enum EResult { k_EResultOK = 1 }

    public struct HAuthTicket : IEquatable<HAuthTicket>
    {
        public static readonly HAuthTicket Invalid = new HAuthTicket(0);
        public uint m_HAuthTicket;
        public HAuthTicket(uint value) { m_HAuthTicket = value; }
        public bool Equals(HAuthTicket other) { return m_HAuthTicket == other.m_HAuthTicket; }
        public override bool Equals(object other) { return other is HAuthTicket h && Equals(h); }
        public override int GetHashCode() { return (int)m_HAuthTicket; }
        public static bool operator ==(HAuthTicket a, HAuthTicket b) { return a.Equals(b); }
        public static bool operator !=(HAuthTicket a, HAuthTicket b) { return !a.Equals(b); }
    }

    public struct GetTicketForWebApiResponse_t
    {
        public HAuthTicket m_hAuthTicket;
        public EResult m_eResult;
        public int m_cubTicket;
        public byte[] m_rgubTicket;
    }

    public static class SteamAPI
    {
        public static bool Available = true;
        internal static readonly Queue<Action> Pending = new Queue<Action>();
        /// <summary>
        /// Follows Available alone; Steamworks.NET checks whether the Steam client is running.
        /// </summary>
        public static bool IsSteamRunning() { return Available; }
        public static void RunCallbacks() { while (Pending.Count > 0) Pending.Dequeue()(); }
    }

    public static class SteamUser
    {
        private static readonly Random random = new Random();
        private static uint lastHandle;
        // Tickets handed out and not cancelled.
        public static readonly HashSet<HAuthTicket> Live = new HashSet<HAuthTicket>();

        /// <summary>
        /// Steamworks.NET reports whether the user is logged on to Steam's servers.
        /// </summary>
        public static bool BLoggedOn() { return SteamAPI.Available; }

        public static HAuthTicket GetAuthTicketForWebApi(string pchIdentity)
        {
            HAuthTicket handle = new HAuthTicket(++lastHandle);
            byte[] ticket = new byte[64];
            random.NextBytes(ticket);
            Live.Add(handle);
            SteamAPI.Pending.Enqueue(() => Callback<GetTicketForWebApiResponse_t>.Dispatch(new GetTicketForWebApiResponse_t
            {
                m_hAuthTicket = handle, m_eResult = EResult.k_EResultOK, m_cubTicket = ticket.Length, m_rgubTicket = ticket
            }));
            return handle;
        }

        /// <summary>
        /// Only drops the handle from Live; Steamworks.NET also has Steam invalidate the ticket.
        /// </summary>
        public static void CancelAuthTicket(HAuthTicket hAuthTicket) { Live.Remove(hAuthTicket); }
    }

    public sealed class Callback<T> : IDisposable
    {
        public delegate void DispatchDelegate(T param);
        private static readonly List<Callback<T>> registered = new List<Callback<T>>();
        private readonly DispatchDelegate func;

        private Callback(DispatchDelegate func) { this.func = func; }

        public static Callback<T> Create(DispatchDelegate func)
        {
            Callback<T> callback = new Callback<T>(func);
            registered.Add(callback);
            return callback;
        }

        internal static void Dispatch(T param) { foreach (Callback<T> c in registered.ToArray()) c.func(param); }

        public void Dispose() { registered.Remove(this); }
    }
}
