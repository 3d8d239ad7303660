/*
 * Keeps one link to the TCS, either a serial port or a TCP socket to port 4030, and gives both the
 * same open, read, write, timeout and status calls. The isWifi flag is set by whichever Open
 * method ran last, and each later call uses it to pick which handle to touch. Both Open methods
 * call Close first, so any earlier link of either kind is released before the new one is made.
 * While the chosen handle is null, the other methods return false, -1 or an empty string, or do
 * nothing.
 */
using System;
using System.Windows.Forms;

namespace ASCOM.TitanTCS {
    public class TcsNetwork {
        private FileLogger fl;

        bool isWifi = false;

        System.IO.Ports.SerialPort _serial = null;   // connection if by serial
        System.Net.Sockets.Socket _socket = null;   // connection if by wifi
        string _ipAddr = "";
        /// <summary>
        /// One receive buffer is shared by every socket read, so a single ReadExisting call returns
        /// at most 1024 bytes and longer pending data arrives over several calls.
        /// </summary>
        byte[] bytesBuff = new byte[1024];

        public TcsNetwork(FileLogger fl) {
            this.fl = fl;
        }

        public bool IsOpen() {
            if (isWifi) {
                if (_socket == null) return false;
                else return _socket.Connected;
            } else {
                if (_serial == null) return false;
                else return _serial.IsOpen;
            }
        }

        public void OpenWifi(string ipAddr) {
            Close();
            isWifi = true;
            _ipAddr = ipAddr;
            System.Net.IPEndPoint ipa = new System.Net.IPEndPoint(System.Net.IPAddress.Parse(ipAddr), 4030);
            _socket = new System.Net.Sockets.Socket(System.Net.Sockets.AddressFamily.InterNetwork, System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp);
            _socket.Connect(ipa);
            // The socket is made non-blocking after connecting, so a Receive with no data pending
            // throws instead of waiting; ReadExisting catches and logs this and returns an empty
            // string.
            _socket.Blocking = false;
        }

        public void OpenSerial(string portname, int bps) {
            Close();
            isWifi = false;
            _serial = new System.IO.Ports.SerialPort();
            _serial.PortName = portname;        // as "COM1"
            _serial.BaudRate = bps;
            _serial.Parity = System.IO.Ports.Parity.None;
            _serial.DataBits = 8;
            _serial.StopBits = System.IO.Ports.StopBits.One;
            _serial.Handshake = System.IO.Ports.Handshake.None;
            // A 10 ms read timeout keeps serial reads from stalling the caller for long.
            _serial.ReadTimeout = 10;
            _serial.WriteTimeout = 500;
            _serial.Open();
        }

        public void Close() {
            if (_serial != null) {
                _serial.Close();
                _serial.Dispose();
                _serial = null;
            }
            if (_socket != null) {
                _socket.Close();
                _socket = null;
            }
        }

        /// <summary>
        /// Only the handle of the current mode is disposed; after Close both fields are null, so
        /// this then does nothing.
        /// </summary>
        public void Dispose() {
            if (isWifi) {
                if (_socket != null) _socket.Dispose();
            } else {
                if (_serial != null) _serial.Dispose();
            }
        }

        /// <summary>
        /// Returns -1 when there is no handle, so callers can tell "not connected" apart from "0
        /// bytes waiting".
        /// </summary>
        public int BytesToRead() {
            if (isWifi) {
                if (_socket == null) return -1;
                else return _socket.Available;
            } else {
                if (_serial == null) return -1;
                else return _serial.BytesToRead;
            }
        }

        public string ReadExisting() {
            if (isWifi) {
                if (_socket == null) return "";
                try {
                    int available = _socket.Receive(bytesBuff, 0, 1024, System.Net.Sockets.SocketFlags.None);
                    if (available > 0) {
                        // Only the first available bytes are decoded, so older bytes left in the
                        // shared buffer are ignored.
                        string str = System.Text.Encoding.UTF8.GetString(bytesBuff, 0, available);
                        return str;
                    }
                } catch (Exception ex) {
                    fl.WriteLine(LogType.API, "ReadExisting() Exception : {0}", ex.ToString());
                }
            } else {
                if (_serial == null) return "";
                try {
                    return _serial.ReadExisting();
                } catch (Exception ex) {
                    fl.WriteLine(LogType.API, "ReadExisting() Exception : {0}", ex.ToString());
                }
            }
            // Reached when a receive returned 0 bytes or when either path threw.
            return "";
        }

        public void Write(string text) {
            if (isWifi) {
                if (_socket == null) return;
                try {
                    var bytes = System.Text.Encoding.UTF8.GetBytes(text);
                    _socket.Send(bytes, 0, bytes.Length, System.Net.Sockets.SocketFlags.None);
                } catch {
                    // The socket is closed but the field still holds it, and the exception is
                    // rethrown so the caller sees the failed send.
                    _socket.Close();
                    throw;
                }
            } else {
                if (_serial == null) return;
                _serial.Write(text);
            }
        }

        /// <summary>
        /// In socket mode the value sets both the receive and send timeouts; in serial mode it sets
        /// only the read timeout.
        /// </summary>
        public void ReadTimeout(int to) {
            if (isWifi) {
                if (_socket == null) return;
                _socket.ReceiveTimeout = to;
                _socket.SendTimeout = to;
            } else {
                if (_serial == null) return;
                _serial.ReadTimeout = to;
            }
        }

        public string PortName() {
            if (isWifi) {
                if (_socket == null) return ("");
                else return (_ipAddr);
            } else {
                if (_serial == null) return ("");
                else return (_serial.PortName);
            }
        }

    }
}
