/*
 * Connects to a pipe server through a ClientPool, asks it to open a named serial port, and
 * exchanges text commands whose replies are matched by sequence number. Open connects the pipe.
 * When the pool reports authentication, AuthenticatedEvent sends the port name. DataReceivedEvent
 * sets SerialConnected to 1 if the server echoes that name back, or to -1 otherwise.
 * SerialConnected is shared state read by _IsConnected: 0 means pending, 1 means ready, and -1
 * means closed or refused. SendCommandWithResponse runs one exchange at a time: it writes with a
 * fresh sequence number, polls for the reply and cuts the token before the last delimiter, and the
 * Query methods parse that token.
 */
using System;
using System.Globalization;
using System.Threading;

namespace ASCOM.TitanTCS
{
	public class ClientConnection
	{
		#region Global Variables

		/// <summary>
		/// Used only to format values as D:M:S in log lines.
		/// </summary>
		ASCOM.Utilities.Util utilities = new ASCOM.Utilities.Util();

		private ClientPool pipeClient = null;
		/// <summary>
		/// Tri-state: 0 while waiting for the port acknowledgement, 1 once the server confirmed the
		/// port, -1 after refusal, pipe closure or Close.
		/// </summary>
		private int SerialConnected { get; set; } = 0;
		private Timer PollingTimer = null;
		/// <summary>
		/// Last sequence number handed out by WriteString; 0 is reserved, so it is never returned
		/// for a successful write.
		/// </summary>
		private uint SeqNo = 0;
		/// <summary>
		/// Number of 1 ms polling rounds in WaitResponse, so the wait lasts at least about one
		/// second.
		/// </summary>
		private int ResponseTimeout = 1000;

		/// <summary>
		/// Held across send, wait and token extraction so that concurrent callers cannot interleave
		/// their request/response pairs.
		/// </summary>
		private readonly object lockResponse;
		/// <summary>
		/// Port name sent in PortAssign and compared against the server's acknowledgement.
		/// </summary>
		string comPort = "";
		FileLogger fl;
		#endregion  Global Variables

		#region ClassFunctions

		public ClientConnection( FileLogger fl )
		{
			this.fl = fl;
			fl.WriteLine(LogType.DEBUG, "ClientConnection::ClientConnection({0}, {1}, {2}, {3})", comPort, ".", TitanPipe.PipeName(), "****");
			pipeClient = new ClientPool( fl, ".", TitanPipe.PipeName(), TitanPipe.AuthCode() );
			// Handlers are attached here, before Open calls Connect, so the authentication and
			// acknowledgement events are not missed.
			pipeClient.DataReceived += DataReceivedEvent;
			pipeClient.PipeClosed += PipeClosedEvent;
			pipeClient.Authenticated += AuthenticatedEvent;

			lockResponse = new object();
			comPort = "";
		}

		private uint WriteString(msgType type, string str)
		{
			fl.WriteLine(LogType.DEBUG, "ClientConnection::WriteString({0}, {1})", type, str);
			if ( pipeClient != null ) {
				SeqNo++;
				// Wraparound case: after uint.MaxValue the increment yields 0, which is bumped to
				// 1.
				if (SeqNo == 0) SeqNo = 1; // (0 is not valid value)
				if (pipeClient.WriteString( type, SeqNo, str ))
				{
					return SeqNo;
				}
			}
			// 0 tells callers the write did not happen, either because there is no pool or because
			// its write failed.
			return 0;
		}

		private void DataReceivedEvent(Object sender, PipeEventArgs e)
		{
			fl.WriteLine(LogType.DEBUG, "ClientConnection::DataReceivedEvent({0}, {1})", sender, e);
			PacketHdr Hdr = e.Hdr;
			string str = e.String;
			// Only PortAssignAck changes state here.
			if (Hdr.Type == msgType.PortAssignAck)
			{
	            // If no errors, then we have a confirmation that the sever is able
                // to open the serial port we are connecting to.
				if (str == comPort)
					SerialConnected = 1;
				else {
					// A mismatched name counts as a refusal; setting -1 also ends Open's wait loop
					// early, and Open then returns false.
					SerialConnected = -1;
					Close();
				}
			}
		}

		private void PipeClosedEvent(Object sender, EventArgs e)
		{
			fl.WriteLine(LogType.DEBUG, "ClientConnection::PipeClosedEvent({0}, {1})", sender, e);
			// Any pipe closure forces _IsConnected to report false from now on.
			SerialConnected = -1;
		}

		private void AuthenticatedEvent(object sender, EventArgs e)
		{
			fl.WriteLine(LogType.DEBUG, "ClientConnection::AuthenticatedEvent({0}, {1})", sender, e);
			// The direct cast throws if sender is another type; the null check only covers a null
			// sender.
			ClientPipe cp = (ClientPipe)sender;
			if (cp == null) return;
            // Tell the client which serial port we want to connect to
			cp.WriteString( msgType.PortAssign, 0, comPort );
		}

		public bool Open(string PortName, int bps)
		{
			fl.WriteLine(LogType.DEBUG, "ClientConnection::Open({0}, {1})", PortName, bps);
			// Close comes first so an earlier session is dropped. comPort is then set before
			// Connect so AuthenticatedEvent sends the new name.
			Close();
			comPort = PortName;
			try
			{
                // Reset after Close (which set -1) so that the loop below waits for the
                // acknowledgement.
                SerialConnected = 0;
                // Connects to the pipe server
				pipeClient.Connect();
				// Polls up to 2000 times with 2 ms sleeps, at least 4 s in all, and leaves as soon
				// as the ack handler or the closure handler changes SerialConnected.
				for( int i = 0; i < 2000; i++) {
					if( SerialConnected != 0) break; 
					Thread.Sleep(2);
				}
				// Reaching here only means nothing threw; the return value from _IsConnected
				// decides the outcome, e.g. false if the loop ran out with SerialConnected still
				// 0.
				fl.WriteLine(LogType.DEBUG, " => Success!");
			}
			catch (Exception ex)
			{
				Close();
				fl.WriteLine(LogType.DEBUG, " => Fail! : {0}", ex.ToString());
			}

			return _IsConnected;
		}

		public void Close()
		{
			fl.WriteLine(LogType.DEBUG, "ClientConnection::Close()");

			if (PollingTimer != null)
			{
				PollingTimer.Dispose();
				PollingTimer = null;
			}
			// Marks the serial link as closed even when the pipe itself was not connected.
			SerialConnected = -1;
			// If there is a connection to the pipe server, close it
			if (pipeClient._IsConnected) pipeClient.Close();
		}

		#region Support Code

		public uint SendCommand( msgType type, string outString )
		{
			fl.WriteLine(LogType.DEBUG, "ClientConnection::SendCommand({0}, {1})", type, outString);
			try
			{
				// Returns the sequence number so the caller can wait for the reply, or 0 on
				// failure; an exception also closes the whole connection.
				uint NewSeqNo = WriteString( type, outString );
				if ( NewSeqNo > 0 ) 
				{
					fl.WriteLine(LogType.DEBUG, " => Success!");
					// The wait is registered only after a successful write, keyed by the new
					// sequence number.
					pipeClient.AddWait( NewSeqNo, outString );
					return NewSeqNo;
				}
			}
			catch (Exception ex)
			{
				fl.WriteLine(LogType.DEBUG, " => Fail! : {0}", ex.ToString());
				Close();
			}
			return 0;
		}

		public bool _IsConnected
		{
			get
			{
				// True only when the pipe is connected and SerialConnected is positive.
				bool result = pipeClient._IsConnected;

				if( result ) {
					if( SerialConnected < 0 )
						result = false;
					else if ( SerialConnected == 0 ) {
						result = false;  // this happens sometimes just after connecting
						fl.WriteLine(LogType.DEBUG, "ClientConnection::_IsConnected() : SerialConnected ??? => {0}", SerialConnected);
					}
				}
				fl.WriteLine(LogType.DEBUG, "ClientConnection::_IsConnected() => {0}", result);
				return result;
			}
		}

		public bool SendCommandWithResponse(string message, ref string sToken, ref string sInput, char delimeter, int minLen)
		{
			fl.WriteLine(LogType.DEBUG, "ClientConnection::SendCommandWithResponse({0}, {1}, {2}, {3}, {4})", message, sToken, sInput, delimeter, minLen);
			bool result = false;
			var timer = new ElapseTick();
			fl.WriteLine(LogType.elapse, "1 : start ");
			lock (lockResponse)
			{
				try
				{
					fl.WriteLine(LogType.elapse, "2 : {0}ms  ", timer.ms2);
					uint Seq = SendCommand( msgType.CommandWithResponse, message );
					fl.WriteLine(LogType.elapse, "3 : {0}ms  ", timer.ms2);
					// Short-circuit: WaitResponse runs only for a valid sequence number, and
					// GetToken only after a reply arrived.
					if ((Seq > 0) && WaitResponse(Seq) )
					{
						fl.WriteLine(LogType.elapse, "4 : {0}ms  ", timer.ms2);
						result = GetToken(Seq, ref sToken, ref sInput, delimeter, minLen);
						fl.WriteLine(LogType.elapse, "5 : {0}ms  ", timer.ms2);
					}
				}
				catch (Exception ex)
				{
					// Any exception tears down the connection; result stays false.
					Close();
					fl.WriteLine(LogType.Info, "ClientConnection::SendCommandWithResponse({0}, {1}, {2}, {3}, {4}) => Fail!", message, sToken, sInput, delimeter, minLen);
					fl.WriteLine(LogType.Info, "  {0}", ex.ToString());
				}
			}
			fl.WriteLine(LogType.DEBUG, "6 : {0}ms, Tot : {1}ms  ", timer.ms2, timer.ms);
			return result;
		}

		private bool WaitResponse( uint SeqNo )
		{
			fl.WriteLine(LogType.DEBUG, "ClientConnection::WaitResponse({0})", SeqNo);
			// Not connected means no reply can arrive, so polling is skipped.
			if ( !_IsConnected ) return false;
			for (int i = 0; i < ResponseTimeout; i++) {
				if ( pipeClient.HasResponse( SeqNo ) ) {
					fl.WriteLine(LogType.DEBUG, " => true");
					return true;
				}
				Thread.Sleep(1);
			}
			fl.WriteLine(LogType.DEBUG, " => false");
			return false;
		}

		private bool GetToken(uint SeqNo, ref string sToken, ref string sInput, char delimeter, int minLen)
    	{
			fl.WriteLine(LogType.DEBUG, "ClientConnection::GetToken({0}, {1}, {2}, {3}, {4})", SeqNo, sToken, sInput, delimeter, minLen);
			sInput = pipeClient.PopResponse( SeqNo );
			fl.WriteLine(LogType.response, sInput);
      		// A delimiter of '\0' skips extraction, and sToken keeps whatever value the caller
      		// passed in.
      		if( delimeter > 0 )
			{
				// Example: "+37:58:22#00" with '#' gives index 9 and token "+37:58:22"; a missing
				// delimiter (-1) or one at position 0 fails.
				int len = sInput.LastIndexOf(delimeter);
				if (len <= 0)
				{
					fl.WriteLine(LogType.DEBUG, " => true ({0}, {1}, {2}, {3}, {4})", SeqNo, sToken, sInput, delimeter, minLen);
					return false;
				}
				sToken = sInput.Substring(0, len);
      		}
      		// Rejects tokens shorter than minLen, e.g. a token of 4 characters when 5 are
      		// required.
      		if (sToken.Length < minLen)
      		{
				fl.WriteLine(LogType.DEBUG, " => false ({0}, {1}, {2}, {3}, {4})", SeqNo, sToken, sInput, delimeter, minLen);
				return false;
			}
			fl.WriteLine(LogType.DEBUG, " => true ({0}, {1}, {2}, {3}, {4})", SeqNo, sToken, sInput, delimeter, minLen);
			return true;
		}

		#endregion   Support Code

		#endregion ClassFunctions

		#region  Interface Functions

		#region  Query 
		/// <summary>
		/// Sends "#:GD#" and needs a token of at least 5 characters; the parsed value is divided by
		/// 3600, and result is changed only when parsing succeeds.
		/// </summary>
		public bool Query_Declination( ref double result )
		{ // i.e. "+37:58:22#00"
			var time = new ElapseTick();
			bool res = false;
			string sToken = "";
			string sInput = "";
			if (SendCommandWithResponse("#:GD#", ref sToken, ref sInput, '#', 5) ){
				double deg = MyUtil.GetDecVal_DMS(sToken, ref res) / 3600.0;
				if (res) result = deg;
			}
			fl.WriteLine(LogType.DEBUG, "ClientConnection::Query_Declination() '{0}' => {1}, {2} ms, result {3}"
				, sInput, utilities.DegreesToDMS(result, ":", ":", ""), time.ms, res.ToString());

			return res;
		}
		public bool Query_RightAscension( ref double result )
		{  // i.e. "00:17:04#00";
			var time = new ElapseTick();
			bool res = false;
			string sToken = "";
			string sInput = "";
			// Same pattern as declination: the token must have at least 5 characters, the parsed
			// value is divided by 3600, and result is written only on success.
			if (SendCommandWithResponse("#:GR#", ref sToken, ref sInput, '#', 5)) {
				double deg = MyUtil.GetRaVal_HMS(sToken, ref res) / 3600.0;
				if (res) result = deg;
			}
			fl.WriteLine(LogType.DEBUG, "ClientConnection::Query_RightAscension Get - '{0}' => {1}, {2} ms, result {3}"
				, sInput, utilities.DegreesToDMS(result, ":", ":", ""), time.ms, res.ToString());

			return res;
		}
		public bool Query_Longitude(ref double result)
		{
			var time = new ElapseTick();
			bool res = false;
			string sToken = "";
			string sInput = "";
			if (SendCommandWithResponse("#:Gg1#", ref sToken, ref sInput, '#', 7))
			{
				// The integer is divided by 3600.0, so the fraction is kept; the token must be at
				// least 7 characters long.
				int decimaldegrees = MyUtil.GetDegreeFromString(sToken, ref res);
				if (res) result = decimaldegrees / 3600.0;
			}
			fl.WriteLine(LogType.DEBUG, "ClientConnection::Query_Longitude() Get - '{0}' => {1}, {2} ms, result {3}"
				, sInput, utilities.DegreesToDMS(result, ":", ":", ""), time.ms, res.ToString());

			return res;
		}
		public bool Query_Latitude(ref double result)
		{
			var time = new ElapseTick();
			bool res = false;
			string sToken = "";
			string sInput = "";
			if (SendCommandWithResponse("#:Gt1#", ref sToken, ref sInput, '#', 7))
			{ 
				int decimaldegrees = MyUtil.GetDegreeFromString(sToken, ref res);
				if (res) result = decimaldegrees / 3600.0;
				// Logged only when a reply arrived, unlike the other queries.
				fl.WriteLine(LogType.DEBUG, "ClientConnection::Query_Latitude() Get - '{0}' => {1}, {2} ms, result {3}"
					, sInput, utilities.DegreesToDMS(result, ":", ":", ""), time.ms, res.ToString());
			}

			return res;
		}
		public bool Query_TimeZone(ref double result)
		{
			fl.WriteLine(LogType.DEBUG, "ClientConnection::Query_TimeZone()");
			var time = new ElapseTick();
			bool res = false;
			string sToken = "";
			string sInput = "";
			if (SendCommandWithResponse("#:GG#", ref sToken, ref sInput, '#', 1))
			{
				// Invariant culture makes '.' the decimal separator whatever the PC locale; a
				// non-numeric token throws out of this method, since this line is outside
				// SendCommandWithResponse's try.
				result = Convert.ToDouble( sToken, CultureInfo.InvariantCulture);
				res = true;
				fl.WriteLine(LogType.DEBUG, "ClientConnection::Query_TimeZone() Get - '{0}' => {1}, {2} ms, result {3}"
					, sInput, result,  time.ms, res.ToString());
			}

			return res;
		}
		public bool Query_String( string command, ref string result)
		{

			fl.WriteLine(LogType.DEBUG, "ClientConnection::Query_String()");
			var time = new ElapseTick();
			bool res = false;
			string sToken = "";
			string sInput = "";
			// Any command is accepted; a success means the reply held '#' past its first character
			// and the text before the last '#' is non-empty.
			if (SendCommandWithResponse(command, ref sToken, ref sInput, '#', 1))
			{
				result = sToken;
				res = true;
				fl.WriteLine(LogType.DEBUG, "ClientConnection::Query_String() Get - '{0}' => {1}, {2} ms, result {3}"
					, sInput, result, time.ms, res.ToString());
			}

			return res;
		}
		#endregion Query

	#endregion Interface Functions
	}
}
