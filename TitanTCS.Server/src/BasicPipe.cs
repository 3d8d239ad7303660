using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;

namespace ASCOM.TitanTCS
{
    /// <summary>
    /// Generic Header for each packet  +--------+--------+--------+--------+--------+--------+--------+--------+--------+
    /// size of the header struct is 8 bytes                        Packet Heder                          
    /// </summary>
    [Serializable]
    public struct PacketHdr
    {
        public byte sof;        // Start of Frame. Always 0xFE
        public msgType Type;    // Message Type.
        public short Length;    // Length of the data to follow.
        public uint SeqNo;      // Sequential Number of this packet

        public const int Bytes = 8;

        public PacketHdr(msgType type, int len, uint seq)       // uses by client
        {
            sof = 0xFE;
            Type = type;
            Length = (short)len;
            SeqNo = seq;
        }

        public bool isValid(int len, byte eof)       // uses by server
        {
            // Match Sentinel value for Frame Data
            if (sof != 0xFE)
                return false;
            if (eof != 0xFF)
                return false;

            int lenhdr = Marshal.SizeOf(typeof(PacketHdr));

            // Adjust so that both headers and bytes total together
            if (Length + (lenhdr + 1) != len)
                return false;

            return true;
        }
  
        public byte[] ToByteArray()
        {
            // BIG Endian.
            return new byte[] { sof, (byte)Type, (byte)(Length / 256), (byte)(Length % 256), 
                            (byte)((SeqNo >> 24) % 256), (byte)((SeqNo >> 16) % 256), (byte)((SeqNo >> 8) % 256), (byte)(SeqNo % 256),
            };
        }

        public static PacketHdr FromByteArray(byte[] b)
        {
            if (b.Length < Bytes)
                return new PacketHdr();

            PacketHdr csh = new PacketHdr();

            // BIG Endian.
            csh.sof = b[0];
            csh.Type = (msgType)b[1];

            csh.Length = b[2];
            csh.Length *= 256;
            csh.Length += b[3];

            csh.SeqNo = b[4];
            csh.SeqNo *= 256;
            csh.SeqNo += b[5];
            csh.SeqNo *= 256;
            csh.SeqNo += b[6];
            csh.SeqNo *= 256;
            csh.SeqNo += b[7];

            return csh;
        }
    }

    /// <summary>
    /// base class for ServerPipe abd ClientPipe
    /// </summary>
    public abstract class BasicPipe  // virtual class
    {
        // event handler
        public event EventHandler<PipeEventArgs> DataReceived;      // generated when packet is received and valid
        public event EventHandler<EventArgs> PipeClosed;            // generated when pipe is closed.

        // variables
        protected PipeStream pipeStream;        // holds stream type. upto implementation 
        protected Action<BasicPipe> asyncReaderStart;   // sort of callback function
        private Task lastWrite = Task.FromResult(0);
        internal FileLogger fl;

        public static int lenPacketHdr = PacketHdr.Bytes;

        public string Tag { get; }    // assigned at construction time
        public bool _IsConnected { get; set; } = false;    // to be assigned by implementaion
        /// <summary>
        /// data packet structure :  +--------+--------+--------+--------+--------+--------+--------+--------+--------+-n--+--------+
        ///                          |  sof   |  type  |         length  |           seqno                   |pdata   |   eof  |
        ///                          +--------<------------header-------<----------------------------------<-n--+--------+
        ///  sof = start of frame is 0xFE
        ///  eof = end of frame is 0xff
        ///  type = type of message : defined in tcsenum.cs 
        ///  length : possible 0 - 2048 :   note that it does not count sof and eof
        ///  seqno : sequence number : Defined by sender. Responsibility of sender.
        ///  pdata : data packet of variable length.
        /// </summary>
        public BasicPipe(FileLogger fl, string tag)   // tag is server = name+SEQNO, client=name+clientid
        {
            fl.WriteLine(LogType.API, "BasicPipe:BasicPipe({0})", tag);
            this.fl = fl;
            Tag = tag;
        }

        public void Close()
        {
            fl.WriteLine(LogType.API, "BasicPipe:Close()");
            try
            {
                if (pipeStream != null)
                {
                    try
                    {
                        pipeStream.WaitForPipeDrain();
                    }
                    catch (PlatformNotSupportedException)   // (Mono) wait for the last write instead
                    {
                        Task.WaitAny(new[] { lastWrite }, 1000);
                    }
                    pipeStream.Close();
                    pipeStream.Dispose();
                    pipeStream = null;
                }
            }
            catch (Exception exc)
            {
                pipeStream = null;
                fl.WriteLine(LogType.Error, "BasicPipe:Close() : ERROR: {0}", exc.Message);
            }
        }

        // if valid packete with correct length is received.
        public bool CheckPacket(ref byte[] bytes)   // whatever returns true is called and processed via DataReceived callback.
        {
            if (bytes.Length < lenPacketHdr + 1)
                return false;

            var hdr = PacketHdr.FromByteArray(bytes);
            return hdr.isValid(bytes.Length, bytes[bytes.Length - 1]);
        }

        /// <summary>
        /// Trigger to start async. componet 3 in component diagram for start of packet IO.
        /// </summary>
        public void StartPacketReaderAsync()   // generates DataReceived events when packet is valid
        {
            StartByteReaderAsync(b =>
            {
                if (b.Length >= lenPacketHdr + 1 && CheckPacket(ref b))
                {
                    var hdr = PacketHdr.FromByteArray(b);

                    var str = Encoding.Unicode.GetString(b, lenPacketHdr, b.Length - lenPacketHdr - 1).TrimEnd('\0');

                    DataReceived?.Invoke(this, new PipeEventArgs(hdr, str));
                }
            });
        }

        public void Flush()
        {
            if (pipeStream != null)
                pipeStream.Flush();
        }

        public Task WriteString(msgType type, uint seq, string str)
        {
            fl.WriteLine(LogType.API, "BasicPipe:WriteString({0}, {1}, {2})", type, seq, str);
            byte[] bytes = Encoding.Unicode.GetBytes(str);
            PacketHdr hdr = new PacketHdr(type, bytes.Length, seq);
            byte[] bHdr = hdr.ToByteArray();
            return WriteBytes(bHdr, bytes);
        }

        private Task WriteBytes(byte[] hdr, byte[] bytes)
        {
            if (pipeStream == null)
                return null;

            // construct sof etc.

            int lenNew = hdr.Length + bytes.Length + 1;
            byte[] bNew = new byte[lenNew];

            Array.Copy(hdr, 0, bNew, 0, hdr.Length);
            Array.Copy(bytes, 0, bNew, hdr.Length, bytes.Length);
            bNew[lenNew - 1] = 0xFF; //eof

            try
            {
                return lastWrite = pipeStream.WriteAsync(bNew, 0, bNew.Length);
            }
            catch (Exception exc)
            {
                fl.WriteLine(LogType.Error, "BasicPipe:WriteBytes() : ERROR: {0}", exc.Message);
                return null;
            }
        }

        protected void StartByteReaderAsync(Action<byte[]> packetReceived)     // packetReceived is function call back. sort of.
        {
            if (pipeStream == null)     // closed while handling the last packet
            {
                PipeClosed?.Invoke(this, EventArgs.Empty);
                return;
            }

            byte[] bHeader = new byte[lenPacketHdr];

            try
            {
                ReadFullAsync(pipeStream, bHeader, 0, lenPacketHdr).ContinueWith(t =>
                {
                    if (t.IsFaulted)    // the pipe was closed or broken while reading
                        fl.WriteLine(LogType.Error, "BasicPipe:StartByteReaderAsync() : ERROR: {0}", t.Exception.InnerException.Message);
                    var len = t.IsFaulted ? 0 : t.Result;
                    if (len < lenPacketHdr)       // closed or failed
                    {
                        PipeClosed?.Invoke(this, EventArgs.Empty);
                        return;
                    }

                    var hdr = PacketHdr.FromByteArray(bHeader);
                    var hdrLen = hdr.Length;

                    if (hdrLen >= 0)    // there should be 'hdrLen+1' of bytes to receive
                    {
                        byte[] data = new byte[lenPacketHdr + hdrLen + 1]; // bufsize is header + data length + eof

                        Array.Copy(bHeader, 0, data, 0, lenPacketHdr);  // first LenPacktHdr in data[] is header. 

                        if (pipeStream == null)
                            return;

                        ReadFullAsync(pipeStream, data, lenPacketHdr, hdrLen + 1).ContinueWith(t2 =>
                        {
                            if (t2.IsFaulted)
                                fl.WriteLine(LogType.Error, "BasicPipe:StartByteReaderAsync() : ERROR: {0}", t2.Exception.InnerException.Message);
                            len = t2.IsFaulted ? 0 : t2.Result;
                            if (len < hdrLen + 1)       // closed or failed
                            {
                                PipeClosed?.Invoke(this, EventArgs.Empty);
                                return;
                            }

                            // if packet is good, then tell the other side by DataReceived.
                            packetReceived(data);

                            StartByteReaderAsync(packetReceived);  // to wate for noxt packet
                        });
                    }
                });
            }
            catch (Exception exc)
            {
                fl.WriteLine(LogType.Error, "BasicPipe:StartByteReaderAsync() : ERROR: {0}", exc.Message);
            }
        }

        // reads until 'count' bytes are received or the stream ends; returns number of bytes read
        private static async Task<int> ReadFullAsync(PipeStream stream, byte[] buffer, int offset, int count)
        {
            int total = 0;
            while (total < count)
            {
                int n = await stream.ReadAsync(buffer, offset + total, count - total).ConfigureAwait(false);
                if (n == 0)
                    break;
                total += n;
            }
            return total;
        }
    }

    public class PipeEventArgs
    {
        public string String { get; protected set; } // strings received with packet reception

        public PacketHdr Hdr { get; protected set; } // variable members

        public byte cmdID { get; protected set; } // to be instantiated at server drv side.

        public PipeEventArgs(PacketHdr hdr, string str)
        {
            Hdr = hdr;
            String = str;
        }
    }

    public class SerialEventArgs
    {
        public string String { get; protected set; } // strings received from serial

        public SerialEventArgs(string str)
        {
            String = str;
        }
    }

    /// <summary>
    /// Client named Pipe
    /// </summary>
    public class ClientPipe : BasicPipe  // this one needs to be able to create multiple 
    {
        protected NamedPipeClientStream clientPipeStream;

        public ClientPipe(FileLogger fl, string tag, string serverName, string pipeName, Action<BasicPipe> asyncReaderStart)
            : base(fl, tag)
        {
            fl.WriteLine(LogType.API, "ClientPipe:ClientPipe({0},{1},{2})", tag, serverName, pipeName);
            // save arguments to local variables
            this.asyncReaderStart = asyncReaderStart;

            // create client side pipe with pipeName
            clientPipeStream = new NamedPipeClientStream(serverName, pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            pipeStream = clientPipeStream;
        }

        public void Connect()
        {
            fl.WriteLine(LogType.API, "ClientPipe:Connect()");
            try
            {
                clientPipeStream.Connect(2000);    // requested connection request to  pipe server.
            }
            catch (Exception exc)
            {
                fl.WriteLine(LogType.API, "ClientPipe:Connect() : Error : {0}", exc.ToString());
                throw;      // the pool drops a pipe that did not connect
            }

            // after connect
            asyncReaderStart(this);      // trigger to start async io.
        }
    }

   
    /// <summary>
    /// Client Data Transaction with Server via Pipe.
    /// This passes string only.
    /// </summary>
    public class ClientPool
    {
        private ConcurrentDictionary<string, ClientPipe> dictPipe = new ConcurrentDictionary<string, ClientPipe>();     // a pipe is removed on its reader's thread
        private Dictionary<uint, string> dictWaitResponse = new Dictionary<uint, string>();
        private Dictionary<uint, string> dictResponse = new Dictionary<uint, string>();

        private int pipeSeqNo = 0;

        private ClientPipe connectedClient;

        private readonly object lockResponse;

        public string ServerName { get; set; }
        public string PipeName { get; set; }
        private string AuthCode;
        private FileLogger fl;

        public event EventHandler<PipeEventArgs> DataReceived;
        public event EventHandler<EventArgs> PipeClosed;
        public event EventHandler<EventArgs> Authenticated;

        public ClientPool(FileLogger fl, string serverName, string pipeName, string authCode)
        {
            this.fl = fl;
            fl.WriteLine(LogType.API, "ClientPool:ClientPool({0}, {1}, {2})", serverName, pipeName, authCode);
            ServerName = serverName;
            PipeName = pipeName;
            AuthCode = authCode;
            lockResponse = new object();

            connectedClient = null;
        }

        public void AddWait(uint seqno, string str)
        {
            lock (lockResponse)
            {
                if (!dictWaitResponse.ContainsKey(seqno))
                    dictWaitResponse.Add(seqno, str);
                else
                    dictWaitResponse[seqno] = str;
            }
        }
        public bool IsWaiting(uint seqno)
        {
            bool b;
            lock (lockResponse)
            {
                b = dictWaitResponse.ContainsKey(seqno);
            }
            return b;
        }

        public void AddResponse(uint seqno, string str)
        {
            lock (lockResponse)
            {
                if (!dictResponse.ContainsKey(seqno))
                    dictResponse.Add(seqno, str);
                else
                    dictResponse[seqno] = str;
                dictWaitResponse.Remove(seqno);
            }
        }

        public bool HasResponse(uint seqno)
        {
            bool b;
            lock (lockResponse)
            {
                b = dictResponse.ContainsKey(seqno);
            }
            return b;
        }


        public string PopResponse(uint seqno)
        {
            string ret;

            lock (lockResponse)
            {
                if(dictResponse.ContainsKey(seqno))
                {
                    ret = dictResponse[seqno];
                    dictResponse.Remove(seqno);
                    return ret;
                }
            }
            return "";
        }

        // close pipe
        public void Close()
        {
            fl.WriteLine(LogType.API, "ClientPool:Close()");
            try
            {
                connectedClient = null;

                foreach (var p in dictPipe)
                    p.Value.Close();
            }
            catch
            {
                fl.WriteLine(LogType.API, "ClientPool:Close() : Exception");
            }
      }

        public bool _IsConnected
        {
            get
            {
                if (connectedClient == null)
                    return false;

                if (!dictPipe.Values.Contains(connectedClient))
                    return false;
                
                return true;
            }
        }


        public void Connect()
        {
            fl.WriteLine(LogType.API, "ClientPool:CreateClientPipe()");
            pipeSeqNo++;

            // create tag
            string tag = string.Format("{0}.{1}", PipeName, pipeSeqNo);
            ClientPipe pipe = new ClientPipe(fl, tag, ServerName, PipeName,
                p => p.StartPacketReaderAsync()       //BasicPipe.StartPacketReaderAsync delegate caller call this after pipe is connected
            );

            if (pipe != null)
            {
                dictPipe.TryAdd(tag, pipe);

                // register delegates to be called from BasicPipe obj
                pipe.PipeClosed += PipeClosedEvent;  //ClientPool.PipeClosedEvent delegate handler calls this after pipe is closed.
                pipe.DataReceived += DataReceivedEvent;     // C#. if event received from BasicPipe object, ClientPool.DataReceivedEvent is invoked

                try
                {
                    pipe.Connect();     // connection timeout is 2000mSec.

                    connectedClient = pipe;

                    fl.WriteLine(LogType.API, "ClientPool:PortAssign() : Connected!");
                }
                catch (Exception exc)
                {
                    // remove the object that does not now is disconnected.
                    dictPipe.TryRemove(tag, out _);
                    connectedClient = null;
                    fl.WriteLine(LogType.API, "ClientPool:PortAssign() : Connection Fail! : {0}", exc.ToString());
                }
            }
        }


        public bool WriteString(msgType type, uint seq,  string str)
        {
            if (dictPipe.Values.Contains(connectedClient))
            {
                if (connectedClient.WriteString(type, seq, str) == null)     // not written
                    return false;
                fl.WriteLine(LogType.Command, str);
                return true;
            }
            else
            {
                return false;
            }
        }

        private bool HasCacheProcess(string command, ClientPipe pipe)
        {
            fl.WriteLine(LogType.API, "ClientPool:HasCacheProcess({0}, {1})", command, pipe);
            return false;
        }

        /// <summary>
        /// Output of this is GUI display only
        /// </summary>
        private void DataReceivedEvent(object sender, PipeEventArgs e)
        {
            fl.WriteLine(LogType.API, "ClientPool:DataReceivedEvent({0}, {1})", sender, e);
            var hdr = e.Hdr;
            var str = e.String;
            fl.WriteLine(LogType.Info, "=> {0}, {1})", hdr.Type.ToString(), str);

            ClientPipe pipe = (ClientPipe)sender;
            if (pipe == null)
                return;

            var tag = pipe.Tag;

            if (!dictPipe.ContainsKey(tag)) // client port discconnected?
            {
                pipe.Close();
                return;
            }

            switch (hdr.Type)
            {
                case msgType.PortAssign:
                    break;

                case msgType.PortAssignAck:
                    {
                        // pass //Parse response obtained from server.
                        DataReceived?.Invoke(sender, e);
                    }
                    break;

                case msgType.AuthCode:
                    {
                        if (str != AuthCode)
                        {
                            pipe.Close();
                        }
                        else
                        {
                            Authenticated?.Invoke(sender, EventArgs.Empty);
                        }
                    }
                    break;

                case msgType.Echo:
                    {
                        pipe.WriteString(msgType.EchoReply, hdr.SeqNo, str);  // echo back received data
                    }
                    break;

                case msgType.EchoReply:      // we dont have anything to do
                    break;

                case msgType.Disconnect:        // pipe connection closed by server => close the client side also.
                    {
                        pipe.Close();
                    }
                    break;

                case msgType.Response:
                    {
                        if (IsWaiting(hdr.SeqNo))
                            AddResponse(hdr.SeqNo, str);

                        DataReceived?.Invoke(sender, e);
                    }
                    break;

                case msgType.ResponseNotGood:
                    {
                        if (IsWaiting(hdr.SeqNo))
                            AddResponse(hdr.SeqNo, "");

                        DataReceived?.Invoke(sender, e);
                    }
                    break;
                default:
                    fl.WriteLine(LogType.Info, "ClientPool:DataReceivedEvent() : Unknown Command : type={0}, command={1}", hdr.Type.ToString(), str);
                    DataReceived?.Invoke(sender, e);
                    break;
            }
        }

        private void PipeClosedEvent(object sender, EventArgs e)       // ClientPipe has BasicPipe class and BasicPipe has this event
        {
            fl.WriteLine(LogType.API, "ClientPool:PipeClosedEvent({0}, {1})", sender, e);
            var pipe = (ClientPipe)sender;
            if (pipe != null)
            {
                var tag = pipe.Tag;
                if (connectedClient == pipe)
                    connectedClient = null;

                dictPipe.TryRemove(tag, out _);
            }
            PipeClosed?.Invoke(sender, e);
        }
    }
}
