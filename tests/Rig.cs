extern alias server;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using MountStandIn;
using server::ASCOM.TitanTCS;

// one pipe name and one TCP port for all tests
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// The mount stand-in and the server (through its own start), started once for all tests.
    /// </summary>
    static class Rig
    {
        public static readonly ServerPool Server;

        static Rig()
        {
            new Mount(0).Start();
            Server = Program.Start(new[] { "ascom", "Info", "True" });
        }

        public static void Start() { }

        public static bool Wait(Func<bool> done, int ms = 5000)
        {
            var watch = Stopwatch.StartNew();
            while (!done())
            {
                if (watch.ElapsedMilliseconds > ms)
                    return false;
                Thread.Sleep(20);
            }
            return true;
        }
    }

    /// <summary>
    /// A driver's side of the pipe (ClientPool, as ClientConnection uses it), with every message it gets.
    /// </summary>
    class PipeClient : IDisposable
    {
        public readonly ClientPool Pool;
        public ClientPipe Pipe;
        public bool Closed;
        readonly BlockingCollection<PipeEventArgs> received = new BlockingCollection<PipeEventArgs>();
        uint seq = 100;

        public PipeClient()
        {
            Rig.Start();
            Pool = new ClientPool(new FileLogger("TitanTCS.Tests", LogType.ALL, false), ".", TitanPipe.PipeName(), TitanPipe.AuthCode());
            Pool.Authenticated += (s, e) =>
            {
                Pipe = (ClientPipe)s;
                Pipe.DataReceived += (p, m) => received.Add(m);
            };
            Pool.PipeClosed += (s, e) => Closed = true;
            Pool.Connect();
            Rig.Wait(() => Pipe != null);
        }

        public PipeEventArgs Send(msgType type, string str)
        {
            Pipe.WriteString(type, ++seq, str);
            PipeEventArgs reply;
            received.TryTake(out reply, 5000);
            return reply;
        }

        public void Dispose()
        {
            Pool.Close();
        }
    }
}
