using System;
using System.Collections;
using System.IO;
using System.Reflection;
using Example;
using TorraRel;
using Xunit;

// The plug-in and the game share static state, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TorraRel.Tests
{
    // The example host around a fresh config folder, with the console output captured. The
    // server's static state is cleared first, as a new game process would have it.
    internal sealed class Game : IDisposable
    {
        internal readonly string Dir;
        internal readonly Host Host;
        private readonly StringWriter _out = new StringWriter();
        private readonly TextWriter _old = Console.Out;

        internal Game(string dir = null, Action<string> prepare = null)
        {
            Dir = dir ?? Path.Combine(Path.GetTempPath(), "torrarel-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Dir);
            if (prepare != null) prepare(Dir);
            Console.SetOut(_out);
            ((IList)Field("s_events").GetValue(null)).Clear();
            ((IDictionary)Field("s_lastAdd").GetValue(null)).Clear();
            Field("s_nextId").SetValue(null, 1);
            Field("s_lastDigest").SetValue(null, "");
            Field("s_started").SetValue(null, false);
            Field("s_unreadable").SetValue(null, false);
            Field("s_nextTick").SetValue(null, 0f);
            Ui.Open = false;
            Host = new Host(Dir, typeof(Plugin).Assembly.Location);
        }

        private static FieldInfo Field(string name)
        {
            return typeof(Plugin).Assembly.GetType("TorraRel.Server").GetField(name, BindingFlags.NonPublic | BindingFlags.Static);
        }

        internal string Output { get { return _out.ToString(); } }

        // Runs one input line and gives what it printed.
        internal string Run(string line)
        {
            int start = _out.GetStringBuilder().Length;
            Host.Line(line);
            return Output.Substring(start);
        }

        // Runs frames until the condition holds (a reply from another thread), or fails.
        internal void Until(Func<bool> done)
        {
            DateTime stop = DateTime.UtcNow.AddSeconds(10);
            while (!done())
            {
                Assert.True(DateTime.UtcNow < stop, "timed out");
                Host.Frames(1);
            }
        }

        internal static string Local(DateTime local)
        {
            return local.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture);
        }

        public void Dispose()
        {
            Host.Dispose();
            Console.SetOut(_old);
        }
    }
}
