using System;
using System.Threading;

namespace ASCOM.TitanTCS
{
    /// <summary>
    /// Server start, as Telescope.LaunchServerApp runs it : TitanTCS.Server.exe ascom LogType True|False
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (s, e) =>
            {
                e.Cancel = true;
                stop.Set();
            };

            ServerPool pool = Start(args);
            stop.WaitOne();
            pool.CloseAll();
        }

        /// <summary>
        /// Serves drivers on the pipe; each mount link it opens is polled, logs the mount's messages,
        /// and drops its pipes when it closes.
        /// </summary>
        public static ServerPool Start(string[] args)
        {
            bool isAscom = args.Length > 0 && args[0] == "ascom";
            LogType logType = args.Length > 1 ? MyUtil.LogTypeFromString(args[1]) : LogType.Info;
            bool useConsole = false;
            if (args.Length > 2)
                bool.TryParse(args[2], out useConsole);

            var fl = new FileLogger("TitanTCS.Server", logType, useConsole);
            fl.WriteLine(LogType.Info, "Program:Start({0})", string.Join(" ", args));

            var pool = new ServerPool(fl, isAscom, TitanPipe.PipeName(), TitanPipe.AuthCode());
            pool.SerialAdded += (sender, e) =>
            {
                var serial = (TcsContext)sender;
                string port = serial.PortName();
                var polling = new Timer(s => serial.ReadPolling(), null, 200, 200);

                serial.LogMessage += (s, m) => fl.WriteLine(LogType.Info, "Mount {0} : {1}", port, m.String);
                serial.Closed += (s, c) =>
                {
                    polling.Dispose();
                    pool.UnregisterPipeBySerialClosed(port);
                };
            };
            return pool;
        }
    }
}
