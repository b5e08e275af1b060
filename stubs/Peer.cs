// Stand-in for the game's network session, for the host (example/) to drive: a listen server with
// its local player, optional further players joined in the same process, and the switch between
// them. Everything a peer is shown goes to the console, named by the peer when there are several.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Stubs
{
    public sealed class Peer
    {
        public static readonly List<Peer> All = new List<Peer>();
        public static Peer Active { get; private set; }

        public string Name { get; }
        public long Uid { get { return Net.m_uid; } }
        internal ZNet Net { get; }
        internal ZRoutedRpc Rpc { get; }
        private readonly Player m_player;
        private readonly MessageHud m_hud = new MessageHud();

        private Peer(string name, long uid, bool server)
        {
            Name = name;
            Net = new ZNet(uid, server);
            Rpc = new ZRoutedRpc(this);
            m_player = new Player(name);
            Rpc.Register<int, string>("ShowMessage", (sender, type, text) => MessageHud.instance.ShowMessage((MessageHud.MessageType)type, text));
            All.Add(this);
        }

        // A listen server whose local player is its host (and so an admin).
        public static Peer StartServer(string playerName)
        {
            Stop();
            Peer p = new Peer(playerName, 1001L, true);
            p.Activate();
            return p;
        }

        // Another player joins the server from the given host id; it is not an admin.
        public static Peer Join(string playerName, string hostName)
        {
            Peer server = All[0];
            Peer p = new Peer(playerName, 1001L + 1000L * All.Count, false);
            server.Net.m_peers.Add(new ZNetPeer { m_uid = p.Uid, m_playerName = playerName, m_socket = new LoopbackSocket(hostName) });
            return p;
        }

        public static void Stop()
        {
            All.Clear();
            Active = null;
            ZNet.instance = null;
            ZRoutedRpc.instance = null;
            Player.m_localPlayer = null;
            MessageHud.instance = null;
        }

        // Makes this the peer whose game runs the frames and handles the calls.
        public void Activate()
        {
            Active = this;
            ZNet.instance = Net;
            ZRoutedRpc.instance = Rpc;
            Player.m_localPlayer = m_player;
            MessageHud.instance = m_hud;
        }

        public static void Print(string text)
        {
            Console.WriteLine(All.Count > 1 && Active != null ? "[" + Active.Name + "] " + text : text);
        }

        private sealed class LoopbackSocket : ISocket
        {
            private readonly string m_host;
            public LoopbackSocket(string host) { m_host = host; }
            public string GetHostName() { return m_host; }
        }
    }
}
