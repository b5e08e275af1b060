// Stand-in for the game's own classes (the game can't be had here): the network and its routed
// RPCs between in-process peers, binary packages, the player, the console, menus, the message
// HUD and the item data the gear edits.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Stubs;
using UnityEngine;

public interface ISocket
{
    string GetHostName();
}

public sealed class ZNetPeer
{
    public long m_uid;
    public string m_playerName;
    public ISocket m_socket;
}

public class ZNet
{
    public static ZNet instance;
    internal readonly long m_uid;
    private readonly bool m_isServer;
    internal readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    // Host ids of the server's admins; the game keeps this list private.
    private readonly List<string> m_adminList = new List<string>();

    internal ZNet(long uid, bool isServer) { m_uid = uid; m_isServer = isServer; }

    public bool IsServer() { return m_isServer; }
    public static long GetUID() { return instance != null ? instance.m_uid : 0L; }
    public ZNetPeer GetPeer(long uid) { return m_peers.FirstOrDefault(p => p.m_uid == uid); }
}

// Routed RPCs: each peer has its own instance; a call is handed to the target peer's handler
// with that peer made the running one while it handles it.
public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    public const long Everybody = 0L;
    internal readonly Peer m_owner;
    private readonly Dictionary<string, Action<long, object[]>> m_functions = new Dictionary<string, Action<long, object[]>>();

    internal ZRoutedRpc(Peer owner) { m_owner = owner; }

    public void Register(string name, Action<long> f) { m_functions[name] = (s, a) => f(s); }
    public void Register<T>(string name, Action<long, T> f) { m_functions[name] = (s, a) => f(s, (T)a[0]); }
    public void Register<T, U>(string name, Action<long, T, U> f) { m_functions[name] = (s, a) => f(s, (T)a[0], (U)a[1]); }

    public long GetServerPeerID() { return Peer.All.Count > 0 ? Peer.All[0].Uid : 0L; }

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        foreach (Peer p in Peer.All.ToArray())
        {
            if (targetPeerID != Everybody && targetPeerID != p.Uid) continue;
            // Packages cross the wire as bytes, so each receiver reads its own copy.
            object[] args = parameters.Select(a => a is ZPackage z ? new ZPackage(z.GetArray()) : a).ToArray();
            p.Rpc.Handle(m_owner.Uid, methodName, args);
        }
    }

    private void Handle(long sender, string method, object[] args)
    {
        Action<long, object[]> f;
        if (!m_functions.TryGetValue(method, out f)) return;
        Peer before = Peer.Active;
        m_owner.Activate();
        try { f(sender, args); }
        finally { if (before != null) before.Activate(); }
    }
}

public class ZPackage
{
    private readonly MemoryStream m_stream;
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage() : this(new byte[0]) { }

    public ZPackage(byte[] data)
    {
        m_stream = new MemoryStream();
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public byte[] GetArray() { return m_stream.ToArray(); }
    public void Write(byte v) { m_writer.Write(v); }
    public void Write(int v) { m_writer.Write(v); }
    public void Write(long v) { m_writer.Write(v); }
    public void Write(string v) { m_writer.Write(v); }
    public byte ReadByte() { return m_reader.ReadByte(); }
    public int ReadInt() { return m_reader.ReadInt32(); }
    public long ReadLong() { return m_reader.ReadInt64(); }
    public string ReadString() { return m_reader.ReadString(); }
}

public class Player
{
    public static Player m_localPlayer;
    private readonly string m_name;
    internal Player(string name) { m_name = name; }
    public string GetPlayerName() { return m_name; }
}

public class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance;

    public void ShowMessage(MessageType type, string text)
    {
        Peer.Print((type == MessageType.Center ? "(center) " : "(top left) ") + text);
    }
}

public class Menu
{
    // No game menu opens here.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsVisible() { return false; }
}

public class Terminal
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);
    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    private static int s_inits;

    public class ConsoleEventArgs
    {
        public string[] Args;
        public Terminal Context;
    }

    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        private readonly ConsoleEvent m_action;

        public ConsoleCommand(string command, string description, ConsoleEvent action)
        {
            Command = command;
            Description = description;
            m_action = action;
            commands[command.ToLowerInvariant()] = this;
        }

        public void RunAction(ConsoleEventArgs args) { m_action(args); }
    }

    // The game sets up its commands here; plug-ins add theirs with a postfix.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void InitTerminal() { s_inits++; }

    public void AddString(string text) { Peer.Print(text); }

    // Runs a typed line: the first word names the command.
    public void TryRunCommand(string text)
    {
        string[] args = text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (args.Length == 0) return;
        ConsoleCommand cmd;
        if (!commands.TryGetValue(args[0].ToLowerInvariant(), out cmd))
        {
            AddString("Unknown command: " + args[0]);
            return;
        }
        cmd.RunAction(new ConsoleEventArgs { Args = args, Context = this });
    }
}

public class StatusEffect : ScriptableObject { }

public class PieceTable : MonoBehaviour
{
    public bool m_useCategories = true;
    public bool m_canRemovePieces = true;
}

public class HitData
{
    public struct DamageModPair { }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public SharedData m_shared = new SharedData();

        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public PieceTable m_buildPieces;
            public int m_value;
            public Sprite[] m_icons = new Sprite[0];
            public int m_variants;
            public List<HitData.DamageModPair> m_damageModifiers = new List<HitData.DamageModPair>();
            public float m_armor;
            public float m_armorPerLevel;
            public float m_weight = 1f;
            public StatusEffect m_equipStatusEffect;
            public int m_maxStackSize = 1;
            public bool m_teleportable = true;
        }
    }

    // The item data is serialized, so a copy of the prefab gets its own.
    internal override Component CopyComponent()
    {
        ItemDrop copy = (ItemDrop)base.CopyComponent();
        ItemData.SharedData s = (ItemData.SharedData)typeof(object).GetMethod("MemberwiseClone",
            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(m_itemData.m_shared, null);
        s.m_icons = (Sprite[])s.m_icons.Clone();
        s.m_damageModifiers = new List<HitData.DamageModPair>(s.m_damageModifiers);
        copy.m_itemData = new ItemData { m_shared = s };
        return copy;
    }
}
