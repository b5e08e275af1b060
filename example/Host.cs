using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using Jotunn.Managers;
using Stubs;
using UnityEngine;

namespace Example
{
    // The game's part around the plug-in: loads it as the mod loader does, starts a listen server
    // with the local admin player, runs frames and turns input lines into console commands, keys
    // and panel actions.
    public sealed class Host : IDisposable
    {
        public GameObject Loader { get; }
        public BaseUnityPlugin Plugin { get; }
        private readonly Terminal _console = new Terminal();
        private string _shown = "";

        public Host(string configDir, string pluginPath = null)
        {
            Paths.ConfigPath = Path.GetFullPath(configDir);
            Directory.CreateDirectory(Paths.ConfigPath);
            SystemInfo.graphicsDeviceType = UnityEngine.Rendering.GraphicsDeviceType.OpenGLCore;
            Vanilla.Add();
            Assembly asm = Assembly.LoadFrom(pluginPath ?? Path.Combine(AppContext.BaseDirectory, "TorraRel.dll"));
            Type type = asm.GetTypes().First(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null);
            Loader = new GameObject("BepInEx_Manager");
            Plugin = (BaseUnityPlugin)Loader.AddComponent(type);
            PrefabManager.RaiseVanillaPrefabsAvailable();
            Peer.StartServer("Host");
            Terminal.InitTerminal();
            Frames(1);
        }

        // Each frame: Update, then one GUI pass; game time moves on by step seconds.
        public void Frames(int count, float step = 0.1f)
        {
            for (int i = 0; i < count; i++)
            {
                Time.time += step;
                Loader.SendMessage("Update");
                Input.EndFrame();
                GUI.BeginPass();
                Loader.SendMessage("OnGUI");
                GUI.EndPass();
                // A frame takes real time too, so replies from other threads can arrive.
                System.Threading.Thread.Sleep(5);
            }
        }

        public string Screen { get { return GUI.Drawn; } }

        // One input line: a host action, or else a console command.
        public void Line(string line)
        {
            string[] w = line.Trim().Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0) return;
            switch (w[0])
            {
                case "key":
                    Input.Press((KeyCode)Enum.Parse(typeof(KeyCode), w[1], true));
                    break;
                case "type":
                    GUI.Type(w[1], w.Length > 2 ? w[2] : "");
                    break;
                case "click":
                    GUI.Click(line.Trim().Substring(6).Trim());
                    break;
                case "wait":
                    Frames((int)Math.Ceiling(float.Parse(w[1], System.Globalization.CultureInfo.InvariantCulture)), 1f);
                    break;
                case "join":
                    Peer.Join(w[1], w[1].ToLowerInvariant() + "-host");
                    Peer.Print(w[1] + " joined.");
                    break;
                case "as":
                    Peer.All.First(p => p.Name.Equals(w[1], StringComparison.OrdinalIgnoreCase)).Activate();
                    break;
                case "set":
                    string[] kv = line.Trim().Split(new[] { ' ' }, 4, StringSplitOptions.RemoveEmptyEntries);
                    Plugin.Config[kv[1], kv[2]].SetSerializedValue(kv.Length > 3 ? kv[3] : "");
                    break;
                default:
                    _console.TryRunCommand(line);
                    break;
            }
            Frames(1);
        }

        // What the GUI drew, when it changed since the last time.
        public string NewScreen()
        {
            if (Screen == _shown) return null;
            _shown = Screen;
            return _shown;
        }

        public void Dispose()
        {
            UnityEngine.Object.Destroy(Loader);
            Peer.Stop();
        }
    }
}
