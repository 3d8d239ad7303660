/*
 * Links driver pipe clients to shared mount connections. A listening ServerPipe waits; each time a
 * client connects, it is sent the auth code and a fresh listening pipe is created. A PortAssign
 * message maps the pipe to a port name, opening a TcsContext on that port's first use, and later
 * command messages on the pipe are forwarded to that context with any response written back. Three
 * maps hold the state: port to context, tag to pipe, and pipe to port. When a port's last pipe
 * lets go, its context is closed; when a context closes, UnregisterPipeBySerialClosed closes every
 * pipe mapped to its port.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Pipes;

namespace ASCOM.TitanTCS
{
    /// <summary>
    /// 
    /// Server Data Transaction with TitanTCS Driver via Pipe,
    /// and with USB.
    /// This passes string only.
    /// Method :
    ///  Server멤버변수 => 이게 현재 설계상에서는 오직하나만 쓰여야하는데 => multiple 클라이언트가 하나의 포트를 공유하는 개념이라서.
    ///  => 그렇게 되면 클라이언트와 서버의 터미네이션 개념을 따로 가져가서, 마침표 개념이 필요가 없을 것 같다.
    /// </summary>
    public class ServerPool
    {
        /// <summary>
        /// Maps a port name to its open context. A name containing '.' was opened through the
        /// dotted branch of AddSerial, and any other name as a serial port at 115200 baud. Entries
        /// are added only after Open succeeds.
        /// </summary>
        private Dictionary<string, TcsContext> dictSerial = new Dictionary<string, TcsContext>();
        /// <summary>
        /// Keys are the tags "SEQ:1", "SEQ:2" and so on, made by CreateServerPipe.
        /// </summary>
        private ConcurrentDictionary<string, ServerPipe> dictPipe = new ConcurrentDictionary<string, ServerPipe>();     // a pipe is removed on its reader's thread
        /// <summary>
        /// Maps each pipe to its assigned port. Several pipes may hold the same port, and a port
        /// whose last pipe is removed from here is closed by UnregisterSerial.
        /// </summary>
        private Dictionary<ServerPipe, string> dictPipePort = new Dictionary<ServerPipe, string>();

        /// <summary>
        /// Raised before each new pipe is made, so the first pipe gets tag SEQ:1.
        /// </summary>
        private int pipeSeqNo = 0;


        private string PipeName = "";
        private string PipeAuthCode = "";
        private bool isAscom;
        private FileLogger fl;

        public event EventHandler<PipeEventArgs> DataReceived;
        public event EventHandler<EventArgs> Connected;
        public event EventHandler<EventArgs> Closed;
        /// <summary>
        /// SerialCreated fires on the new context before Open is tried. SerialAdded fires only
        /// after a successful Open, and before the context is stored in dictSerial.
        /// </summary>
        public event EventHandler<EventArgs> SerialCreated;
        public event EventHandler<EventArgs> SerialAdded;


        /// <summary>
        /// The first listening pipe is created here, so the pool accepts a client as soon as it is
        /// constructed.
        /// </summary>
        public ServerPool(FileLogger fl, bool isAscom, string pipeName, string authCode)
        {
            this.fl = fl;
            fl.WriteLine(LogType.API, "ServerPool:ServerPool({0}, {1}, {2})",  isAscom, pipeName, authCode);
            this.isAscom = isAscom;
            PipeName = pipeName;
            PipeAuthCode = authCode;

            CreateServerPipe();
        }

        // close all pipes and ports
        public void CloseAll()
        {
            fl.WriteLine(LogType.API, "ServerPool:CloseAll()");
            try
            {
                // Enumerating the ConcurrentDictionary does not throw if a pipe is removed from it
                // while this loop runs.
                if (dictPipe != null)
                    foreach (var p in dictPipe)
                        p.Value.Close();
            }
            catch (Exception exc)
            {
                fl.WriteLine(LogType.API, "Exception : {0}", exc.ToString());
            }

            try
            {
                if (dictSerial != null)
                    foreach (var p in new List<KeyValuePair<string, TcsContext>>(dictSerial))
                    {
                        p.Value.Close();
                        p.Value.Dispose();

                        dictSerial.Remove(p.Key);
                    }
            }
            catch (Exception exc)
            {
                fl.WriteLine(LogType.API, "Exception : {0}", exc.ToString());
            }
        }


        /// <summary>
        /// The port is read before PortDeassign erases it. With pipes A and B both on COM3,
        /// unregistering A leaves COM3 open because B still maps it; unregistering B then closes
        /// and removes COM3. A pipe with no port yields "" and closes nothing.
        /// </summary>
        private void UnregisterSerial(ServerPipe pipe)   // server
        {
            fl.WriteLine(LogType.API, "ServerPool:UnregisterSerial({0})", pipe);
            try
            {
                string port = QueryPipePort(pipe);

                PortDeassign(pipe);

                // close abandoned serial port
                if (port.Length > 0 && !dictPipePort.ContainsValue(port))
                    RemoveSerial(port);
            }
            catch (Exception exc)
            {
                fl.WriteLine(LogType.API, "Exception : {0}", exc.ToString());
            }
        }

        // server
        public TcsContext AddSerial(string port)
        {
            fl.WriteLine(LogType.API, "ServerPool:AddSerial({0})", port);
            // An empty name opens nothing and returns null, the value callers treat as failure.
            if (port == string.Empty)
                return null;

            TcsContext serial;

            try
            {
                // close serial port if already exist.
                if (!dictSerial.ContainsKey(port))
                {
                    serial = new TcsContext(fl);

                    // register event : TcsSerial to ASCOM
                    SerialCreated?.Invoke(serial, EventArgs.Empty);

                    // connect serial port
                    if (port.Contains("."))
                    {
                        // Names containing '.' come here, with the first Open argument true and
                        // speed 0; any other name takes the serial branch at 115200 baud.
                        if (serial.Open(true, port, 0))
                        {
                            // register event : TcsSerial to ASCOM
                            SerialAdded?.Invoke(serial, EventArgs.Empty);

                            // add to dictionary
                            dictSerial.Add(port, serial);
                            return serial;
                        }
                    }
                    else
                    {
                        if (serial.Open(false, port, 115200))
                        {
                            // register event : TcsSerial to ASCOM
                            SerialAdded?.Invoke(serial, EventArgs.Empty);

                            // add to dictionary
                            dictSerial.Add(port, serial);
                            return serial;
                        }
                    }

                    // A failed Open in either branch reaches here: the context is disposed, never
                    // stored, and null is returned.
                    serial.Dispose();
                }
                else
                {
                    // A call for a port already in dictSerial closes and removes it, then returns
                    // null. GetSerial calls AddSerial only for missing ports, so it never takes
                    // this branch.
                    RemoveSerial(port);
                }
            }
            catch (Exception exc)
            {
                fl.WriteLine(LogType.API, "Exception : {0}", exc.ToString());
            }

            return null;
        }

        // server
        public void RemoveSerial(string port)
        {
            fl.WriteLine(LogType.API, "ServerPool:RemoveSerial({0})", port);
            try
            {
                if (!dictSerial.ContainsKey(port))
                    return;

                var serial = dictSerial[port];

                if (serial != null)
                {
                    // Close runs only on an open context, but Dispose and removal happen either
                    // way, so a context that has lost its link is still cleared.
                    if (serial.IsOpen())
                        serial.Close();
                    serial.Dispose();
                }

                dictSerial.Remove(port);
            }
            catch (Exception exc)
            {
                fl.WriteLine(LogType.API, "Exception : {0}", exc.ToString());
            }
        }

        /// <summary>
        /// Returns the stored context, or opens one on first request, so the first PortAssign for a
        /// port is what opens it. Empty names and failed opens give null.
        /// </summary>
        public TcsContext GetSerial(string port)
        {
            fl.WriteLine(LogType.API, "ServerPool:GetSerial({0})", port);
            try
            {
                if (port == string.Empty)
                    return null;

                if (!dictSerial.ContainsKey(port))
                    return AddSerial(port);
                else
                    return dictSerial[port];
            }
            catch (Exception exc)
            {
                fl.WriteLine(LogType.API, "Exception : {0}", exc.ToString());
            }
            return null;
        }

        public void PortAssign(ServerPipe pipe, string port)
        {
            fl.WriteLine(LogType.API, "ServerPool:PortAssign({0}, {1})", pipe, port);
            try
            {
                // Reassigning replaces the pipe's old port without closing it. DataReceivedEvent
                // calls UnregisterSerial first, so an abandoned port still gets closed.
                if (dictPipePort.ContainsKey(pipe))
                    dictPipePort[pipe] = port;
                else
                    dictPipePort.Add(pipe, port);
            }
            catch (Exception exc)
            {
                fl.WriteLine(LogType.API, "Exception : {0}", exc.ToString());
            }
        }

        public bool PortDeassign(ServerPipe pipe)
        {
            fl.WriteLine(LogType.API, "ServerPool:PortDeassign({0})", pipe);
            try
            {
                if (dictPipePort.ContainsKey(pipe))
                {
                    dictPipePort.Remove(pipe);
                    return true;
                }
            }
            catch (Exception exc)
            {
                fl.WriteLine(LogType.API, "Exception : {0}", exc.ToString());
            }
            return false;
        }

        public string QueryPipePort(ServerPipe pipe)
        {
            fl.WriteLine(LogType.API, "ServerPool:QueryPipePort({0})", pipe);
            try
            {
                if (dictPipePort.ContainsKey(pipe))
                    return dictPipePort[pipe];
            }
            catch (Exception exc)
            {
                fl.WriteLine(LogType.API, "Exception : {0}", exc.ToString());
            }
            // "" means no port is assigned, and callers compare against it rather than null.
            return "";
        }

        // AddSerial, RemoveSerial CreateServerPipe
        public void UnregisterPipeBySerialClosed(string port)
        {
            // Runs when a context closes: each pipe mapped to the port is unregistered, then
            // closed and dropped from dictPipe. Because UnregisterSerial calls RemoveSerial once
            // the last mapping goes, the closed context is also removed from dictSerial.
            fl.WriteLine(LogType.API, "ServerPool:UnregisterPipeBySerialClosed({0})", port);
            try
            {
                if (!dictPipePort.ContainsValue(port))
                    return;

                // A copy is walked because UnregisterSerial removes entries from dictPipePort
                // during the loop.
                foreach (var p in new List<KeyValuePair<ServerPipe, string>>(dictPipePort))
                {
                    if (p.Value == port)
                    {
                        UnregisterSerial(p.Key);

                        // close pipe

                        foreach (var item in dictPipe)
                        {
                            // dictPipe is keyed by tag, so the pipe is found by value, and break
                            // stops at the first match.
                            if (item.Value == p.Key)
                            {
                                item.Value.Close();
                                dictPipe.TryRemove(item.Key, out _);
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                fl.WriteLine(LogType.API, "Exception : {0}", exc.ToString());
            }
        }

        public void CreateServerPipe()   // client and server
        {
            fl.WriteLine(LogType.API, "ServerPool:CreateServerPipe()");
            try
            {
                pipeSeqNo++;

                // create tag
                string tag = string.Format("SEQ:{0}", pipeSeqNo);
                // Each pipe gets a unique tag, which PipeClosedEvent later uses to remove it from
                // dictPipe.
                ServerPipe pipe = new ServerPipe(fl, isAscom, tag, PipeName,
                    p => p.StartPacketReaderAsync()       //ServerPipe.StartPacketReaderAsync delegate caller call this after pipe is connected
                );
                dictPipe.TryAdd(tag, pipe);

                // register delegates to be called from BasicPipe obj
                pipe.Connected += ConnectedEvent;  //ServerPool.ConnectedEvent delegate handler calls this after pipe is connected.
                pipe.PipeClosed += PipeClosedEvent;  //ServerPool.PipeClosedEvent delegate handler calls this after pipe is closed.
                pipe.DataReceived += DataReceivedEvent;   //ServerPool.DataReceivedEvent delegate handler calls this when packet is valid. 
            }
            catch (Exception exc)
            {
                fl.WriteLine(LogType.API, "Exception : {0}", exc.ToString());
            }
        }

        /// <summary>
        /// True when the pattern occurs within the first three characters. For ":S00#:MS5000#",
        /// pattern "S00" is found at index 1 and matches, while "MS5000" is at index 6 and does
        /// not.
        /// </summary>
        private bool IsMatchedCommand(string command, string pattern)
        {
            // in acase of ":S00#:MS5000#"
            if (command.Contains(pattern) && command.IndexOf(pattern) <= 2)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Returns the text before the last delimiter when that text has at least minLen
        /// characters, and empty otherwise. "12:34#" with '#' and minLen 1 gives "12:34". A
        /// delimiter that is missing or at index 0 gives empty, and a zero delimiter leaves the
        /// result empty.
        /// </summary>
        private string GetToken(string sInput, char delimeter, int minLen)
        {
            fl.WriteLine(LogType.API, "TcsContext:GetToken({0}, {1}, {2})", sInput, delimeter, minLen);
            string csub = "";

            if (delimeter > 0)
            {
                int i = sInput.LastIndexOf(delimeter);
                if (i <= 0)
                    return string.Empty;

                csub = sInput.Substring(0, i);
            }

            // we must not parse some messages!!!
            if (csub.Length >= minLen)
                return csub;
            else
                return string.Empty;
        }

        /// <summary>
        /// 
        /// (- when client sends command with '#' ... this function is called)
        /// - Server Requested : PortAssign, PortAssignAck, Echo, Disconnect, serial command
        /// - Client Requested : 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void DataReceivedEvent(object sender, PipeEventArgs e)
        {
            fl.WriteLine(LogType.API, "ServerPool:DataReceivedEvent({0}, {1})", sender, e);
            var hdr = e.Hdr;
            var str = e.String;

            ServerPipe pipe = (ServerPipe)sender;
            if (pipe == null)
                return;

            // Subscribers see every message before dispatch, including echoes and PortAssign.
            DataReceived?.Invoke(sender, e);

            switch (hdr.Type)
            {
                // On Startup, Driver tries to connect the port specified after sending PortAssign.
                case msgType.PortAssign:
                    {
                        // The pipe's previous mapping is dropped first, so a port it no longer
                        // uses is closed if no other pipe holds it.
                        UnregisterSerial(pipe);

                        if (GetSerial(str) != null)
                            PortAssign(pipe, str);

                        // GetSerial is asked again: after a successful open it returns the stored
                        // context, and after a failure it tries to open once more. Either way the
                        // ack carries the request's SeqNo, with the port name on success or an
                        // error text.
                        if (GetSerial(str) != null)
                            pipe.WriteString(msgType.PortAssignAck, hdr.SeqNo, str);
                        else
                            pipe.WriteString(msgType.PortAssignAck, hdr.SeqNo, "Serial Open Error!");
                    }
                    break;

                case msgType.Echo:
                    {
                        pipe.WriteString(msgType.EchoReply, hdr.SeqNo, str);  // echo back received data
                    }
                    break;

                case msgType.EchoReply:      // we dont have anything to do
                    break;

                case msgType.Disconnect:        // pipe connection closed by client => close the server side also.
                    {
                        pipe.Close();
                    }
                    break;

                default:                        // send it to the usb serial
                    {

                        // serverPipe -> portname -> serialPort
                        string port = QueryPipePort(pipe);
                        // A pipe with no assigned port, or whose port cannot be opened, gets no
                        // reply at all.
                        if (port == string.Empty)
                            break;
                        var serial = GetSerial(port);
                        if (serial == null)
                            break;


                        if (!serial.IsOpen())
                        {
                            // A context that has lost its link makes the pipe send Disconnect with
                            // the request's SeqNo, then close.
                            pipe.WriteString(msgType.Disconnect, hdr.SeqNo, "Serial Disconnected!");
                            pipe.Close();
                            break;
                        }

                        // Only Command and CommandWithResponse act here; any other type is dropped
                        // without a reply.
                        switch (hdr.Type)
                        {
                            case msgType.Command:
                                serial.SendCommand(str);  // <--- forwards that command to a serial device.
                                break;

                            case msgType.CommandWithResponse:
                                {
                                    string response = "";
                                    string pErrMsg = "";
                                    // Response carries the reply text with the request's SeqNo; on
                                    // failure, ResponseNotGood is sent with an empty body.
                                    if (serial.SendCommandWithResponse(str, ref pErrMsg, ref response, '#', 1, ""))
                                        pipe.WriteString(msgType.Response, hdr.SeqNo, response);
                                    else
                                        pipe.WriteString(msgType.ResponseNotGood, hdr.SeqNo, "");
                                }
                                break;
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// When the auth code is not empty, it is the first thing written to the new client, with
        /// SeqNo 0. Another pipe is then created to wait for the next client.
        /// </summary>
        private void ConnectedEvent(object sender, EventArgs e)         // event from ServerPipe when a client connects
        {
            fl.WriteLine(LogType.API, "ServerPool:ConnectedEvent({0}, {1})", sender, e);
            Connected?.Invoke(sender, e); // tell the driver message queue thread that connect set 

            if (PipeAuthCode != string.Empty)
                ((ServerPipe)sender).WriteString(msgType.AuthCode, 0, PipeAuthCode);

            CreateServerPipe();
        }

        /// <summary>
        /// Cleans up after a client leaves: its port mapping is released, closing the port if no
        /// other pipe holds it, and the pipe is removed by its tag.
        /// </summary>
        private void PipeClosedEvent(object sender, EventArgs e)       // event from BasicPipe, when disconnection occurs
        {
            fl.WriteLine(LogType.API, "ServerPool:PipeClosedEvent({0}, {1})", sender, e);
            var pipe = (ServerPipe)sender;
            var tag = pipe.Tag;
            Closed?.Invoke(sender, e);
            UnregisterSerial(pipe);
            dictPipe.TryRemove(tag, out _);
        }
    }
}
