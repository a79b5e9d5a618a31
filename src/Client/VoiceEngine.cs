/*
 * Offers the voice chat surface the client drives: settings, device list, peers, listener and
 * source positions. The settable properties just hold what is assigned to them. The read-only
 * state always reports not connected, not transmitting, zero level and zero range; the lists come
 * back empty, Peer returns null, and the remaining methods do nothing.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using UnityEngine;
using WKRace.Protocol;

namespace WKRace.Client
{
    internal sealed class VoiceEngine : IDisposable
    {
        // Keyboard.Key.V.
        public const int DefaultPushToTalkKey = 86;

        /// <summary>
        /// The log callback is not kept.
        /// </summary>
        public VoiceEngine(Action<string> log)
        {
        }

        public bool Enabled { get; set; }
        public bool PushToTalk { get; set; }
        public int PushToTalkKey { get; set; }
        public float MicVolume { get; set; }
        public float OutputVolume { get; set; }
        public string Device { get; set; }
        public bool Connected { get { return false; } }
        public bool Transmitting { get { return false; } }
        public float MicLevel { get { return 0f; } }
        public int RangeMeters { get { return 0; } }

        /// <summary>
        /// A new empty list each call, so a caller may change it without affecting other callers.
        /// </summary>
        public static List<string> Devices()
        {
            return new List<string>();
        }

        public void SetMuted(IEnumerable<string> names)
        {
        }

        /// <summary>
        /// Always empty, so no one is ever shown as speaking.
        /// </summary>
        public List<ushort> Speaking()
        {
            return new List<ushort>();
        }

        /// <summary>
        /// Null for every id, so callers must handle a missing peer.
        /// </summary>
        public VoicePeer Peer(ushort id)
        {
            return null;
        }

        public void Connect(VoiceHello hello, string host)
        {
        }

        public void Disconnect()
        {
        }

        public void SetPeers(VoicePeers peers)
        {
        }

        public void SetListener(StateMessage s)
        {
        }

        public void SetSource(OpponentState s)
        {
        }

        public void ClearPositions()
        {
        }

        public void Dispose()
        {
        }
    }
}
