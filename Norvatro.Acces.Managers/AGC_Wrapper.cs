/*
 * Wraps the native AGC.dll gate-communication library behind one shared instance. Initialize loads
 * the library, keeps its module handle and registers OnDataReceived as the native callback. After
 * that, the gate methods pass straight to the DLL exports and only log the returned code. Incoming
 * buffers become trimmed text; binary gate-status messages are decoded and can trigger a
 * reconnect, and the text then goes to AGCDataReceived subscribers. Dispose closes communication
 * and frees the library, and DisposeWrapper clears the shared instance so a later Initialize
 * starts over.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Collections;

namespace Norvatro.Acces.Managers
{
	public class AGCWrapper : IDisposable
	{
		#region DLL imports
		#region Unmanaged

		[DllImport("kernel32.dll")]
		private static extern bool FreeLibrary(  IntPtr hModule );

		/// <summary>
		/// Initialize calls this with flags 8 and stores the returned handle, and throws when the
		/// handle is zero.
		/// </summary>
		[DllImport("kernel32.dll", EntryPoint="LoadLibraryEx", SetLastError=true, CharSet=CharSet.Auto)]
		private static extern IntPtr LoadLibraryEx(
			string fileName,
			// Must be NULL; reserved for future use.
			IntPtr dummy,
			// If this parameter is 0, the function is equivalent to LoadLibrary.
			int flags);
		#endregion

		#region DLL exports


		/// <summary>
		/// Takes the mode flags, the loaded module handle and the callback that the DLL invokes for
		/// each received buffer; initialize treats a return of 0 as success.
		/// </summary>
		[DllImport("AGC.dll", EntryPoint="InitCommuncation")]
		private static extern int InitCommunication(OperationMode mode, IntPtr handle, ReceivedDataCallback2 callback);

		[DllImport("AGC.dll", EntryPoint="CloseCommuncation")]
		private static extern int CloseCommunication(OperationMode mode);
			
		[DllImport("AGC.dll", EntryPoint="SetConnection")]
		private static extern int SetConnection( 
			int gate, 
			int reader, 
			string ipAdress);

		[DllImport("AGC.dll", EntryPoint="CloseConnection")]
		private static extern int CloseConnection( 
			int gate, 
			int reader, 
			string ipAdress);

		[DllImport("AGC.dll", EntryPoint="SendData")]
		private static extern int SendData( 
			int gate, 
			int reader, 
			string data,    //unused so far -> Leave empty
			int dataSize,   //unused so far -> Set to 0
			DataType dataType); //unused so far -> Use None

		[DllImport("AGC.dll", EntryPoint="SendDataIP")]
		private static extern int SendDataIP( 
			string ip, 
			string data,    //unused so far -> Leave empty
			int dataSize,   //unused so far -> Set to 0
			DataType dataType); //unused so far -> Use None

		[DllImport("AGC.dll", EntryPoint="SelectGateIP")]
		private static extern int SelectGateIP( 
			string ip);

	
		#endregion
		#endregion

		public enum GateState : int { Null = 0, UDP = 1, OK = 2, Lost = 4, Remove = 8, Forced = 10 }; 

		/// <summary>
		/// Records one connection attempt; OpenConnectionToGate enqueues a boxed copy of it in
		/// newlyConnectedGates.
		/// </summary>
		public struct gate
		{
			public int gateNb;
			public int reader;
			public string ipAdress;
		}

		#region member variables

		/// <summary>
		/// The Wrapper getter and Initialize can both create this instance, but only Initialize
		/// loads the DLL and sets handle.
		/// </summary>
		static AGCWrapper wrapper = null;
		IntPtr handle;
		ReceivedDataCallback _receivedData;
		/// <summary>
		/// Keeps the delegate passed to InitCommunication referenced for as long as the wrapper
		/// lives, so the garbage collector cannot reclaim a delegate the native side still calls.
		/// </summary>
		ReceivedDataCallback2 _nativeCallback;
		/// <summary>
		/// Gains one entry for each OpenConnectionToGate call, whether or not SetConnection
		/// succeeded, including the reconnects started from OnDataReceived. Nothing in this class
		/// removes entries.
		/// </summary>
		Queue newlyConnectedGates = new Queue();// contient les connection en cours
		#endregion

		#region properties


		/// <summary>
		/// Creates a bare instance when none exists, with handle zero and no callback registered.
		/// If this runs before Initialize, Initialize later finds an instance and skips loading the
		/// DLL, so Initialize must be called first.
		/// </summary>
		public static AGCWrapper Wrapper
		{
			get
			{
				if (wrapper == null)
				{
					wrapper = new AGCWrapper();	
				}
				return wrapper;
			}
		}

		/// <summary>
		/// Disposing and then clearing the shared instance lets a later Initialize load the library
		/// and register the callback again.
		/// </summary>
		public static void DisposeWrapper()
		{
			if (wrapper != null)
			{
				wrapper.Dispose();
				wrapper = null;
			}
		}


		#endregion

		#region constructors and initialization

		private AGCWrapper()
		{ 
			handle = IntPtr.Zero;
		}
		
		/// <summary>
		/// Does nothing when an instance already exists. Otherwise it sets handle before calling
		/// initialize, because initialize skips InitCommunication when the handle is zero.
		/// </summary>
		public static void Initialize()
		{ 
			if (wrapper == null)
			{
				wrapper = new AGCWrapper();	
				wrapper.handle = LoadLibraryEx("AGC.dll", IntPtr.Zero, 8);
				if (wrapper.handle == IntPtr.Zero)
				{
					throw(new System.Exception("Unable to load AGC.dll"));
				}
				wrapper.initialize();
			}			
		}

		#endregion

		// ouvre une communication avec la passerelle
		// open communication with gate
		public void OpenConnectionToGate(int gate, int reader, string ipAdress)
		{
			LoggerAcces.Current.LogDebug(" trying connect g: " +gate + " r: " + reader + " ip: " + ipAdress);
			// The return code is only logged, and the attempt below is queued whatever its value.
			int res = SetConnection(gate,reader,ipAdress);

			//je garde les connexion en cours
			gate g = new gate();
			g.gateNb = gate;
			g.reader = reader;
			g.ipAdress = ipAdress;
			this.newlyConnectedGates.Enqueue(g);
			LoggerAcces.Current.LogDebug("result: " + res);
		}

		public Queue NewlyConnectedGates
		{
			get
			{
				return newlyConnectedGates;
			}
		}

		public void selGate(string ip)
		{
			LoggerAcces.Current.LogDebug(" select gate : " + ip);
			int res = SelectGateIP(ip);
			LoggerAcces.Current.LogDebug("result: " + res);
		}

		// ferme le socket vers la passerelle
		// closes communication with gate
		public void  CloseConnectionToGate(int gate, int reader, string ipAdress)
		{
			LoggerAcces.Current.LogDebug(" disconnect g: " + gate + " r: " + reader + " ip: " + ipAdress);
			int res = CloseConnection(gate,reader,ipAdress);
			LoggerAcces.Current.LogDebug("result: " + res);
		}

		#region wrapper as target callback function 
		public delegate int ReceivedDataCallback(int gate, int reader,  string ipAdress,  string data, int bufferSize, DataType dataType);
		public delegate int ReceivedDataCallback2(int gate, int reader,  string ipAdress,  IntPtr data, int bufferSize, DataType dataType);

		#endregion

		#region dll imports
		private void initialize()
		{
			_nativeCallback = new ReceivedDataCallback2(OnDataReceived);
			// Any non-zero return, or a zero handle, is only logged as not running and raises no
			// error.
			if (handle != IntPtr.Zero && InitCommunication(OperationMode.Debug | OperationMode.Text | OperationMode.Bin | OperationMode.FeatureOEM,handle,_nativeCallback) == 0)
				LoggerAcces.Current.LogDebug("GCM-Server up and running!");
			else
				LoggerAcces.Current.LogDebug("GCM-Server NOT running!");
		}

        /// <summary>
        /// Each of the bufferSize bytes becomes one char, with zero bytes turned into spaces, and
        /// the result is trimmed, so the bytes 'A', 'B', 0, 0 give "AB". Gate-status messages are
        /// decoded next and may reconnect before subscribers get the text, and the method always
        /// returns 1.
        /// </summary>
        protected int OnDataReceived(int gate, int reader, string ipAdress, IntPtr pdata, int bufferSize, DataType dataType)
		{
            string data = string.Empty;
            StringBuilder sb = new StringBuilder(bufferSize);

            StringBuilder sbHex = new StringBuilder(bufferSize);

            for (int i = 0; i < bufferSize; i++)
            {
                Byte ByteRead = Marshal.ReadByte(pdata, i);
                if (ByteRead != 0)
                {
                    sb.Append((char)ByteRead);
                }
                else
                {
                    sb.Append(" ");
                }

                sbHex.Append(ByteRead.ToString("X2") + " ");
            }
            data = sb.ToString().Trim();


            if (LoggerAcces.Current.LogActifs)
            {
                StringBuilder sbTrace = new StringBuilder();
                sbTrace.Append(" agc wrapper data received ");
                sbTrace.Append(" g: " + gate);
                sbTrace.Append(" r: " + reader);
                sbTrace.Append(" ip: " + ipAdress);
                sbTrace.Append(" dataType " + dataType);
                sbTrace.Append(" buffer size: " + bufferSize);
                sbTrace.Append(" data length:" + data.Length);
                sbTrace.Append(System.Environment.NewLine);

                sbTrace.Append("'");
                sbTrace.Append(data);
                sbTrace.Append("'    ");
                sbTrace.Append(System.Environment.NewLine);

                LoggerAcces.Current.LogDebug(sbTrace.ToString());
            }

            if (((dataType & DataType.BinMessage) == DataType.BinMessage)
                && (dataType & DataType.GateStatus) == DataType.GateStatus)
			{
                LoggerAcces.Current.LogDebug("BinMessage - GateStatus");
                // Reads 4-byte ints at offsets 0, 4, 8 and 12, where the second and third are the
                // gate and the reader, and then an ANSI string at offset 16.
                int tmp1 = Marshal.ReadInt32(pdata);
                int g = Marshal.ReadInt32(pdata, Marshal.SizeOf(typeof(int)));
                int r = Marshal.ReadInt32(pdata, Marshal.SizeOf(typeof(int)) * 2);
                int tmp2 = Marshal.ReadInt32(pdata, Marshal.SizeOf(typeof(int)) * 3);

                IntPtr pos = new IntPtr(pdata.ToInt64() + Marshal.SizeOf(typeof(int)) * 4);
                String str = Marshal.PtrToStringAnsi(pos);

                // Steps 64 bytes past the start of the string, so the four IP bytes sit at offsets
                // 80 to 83 of the buffer and the state int at offset 84.
                pos = new IntPtr(pos.ToInt64() + 64);

                byte[] bIp = {Marshal.ReadByte(pos),
                Marshal.ReadByte(pos, 1),
                Marshal.ReadByte(pos, 2),
                Marshal.ReadByte(pos, 3)};


                GateState state = (GateState)Marshal.ReadInt32(pos, 4);

                if (LoggerAcces.Current.LogActifs)
                {
                    StringBuilder sbTrace = new StringBuilder();
                    sbTrace.Append(" gate status ");
                    sbTrace.Append(" tmp1 = ");
                    sbTrace.Append(tmp1);
                    sbTrace.Append(" g = ");
                    sbTrace.Append(g);
                    sbTrace.Append(" r = ");
                    sbTrace.Append(r);
                    sbTrace.Append(" tmp2 = ");
                    sbTrace.Append(tmp2);
                    sbTrace.Append(" str = ");
                    sbTrace.Append(str);
                    sbTrace.Append(" bIp = ");
                    foreach (Byte b in bIp)
                    {
                        sbTrace.Append(b + " ");
                    }
                    sbTrace.Append(" state = ");
                    sbTrace.Append(state.ToString());

                    sbTrace.Append(Environment.NewLine);
                    LoggerAcces.Current.LogDebug(sbTrace.ToString());
                }


                // Any state other than OK, Null and Lost included, reopens the connection using
                // the decoded gate and reader and the string read at offset 16 as the address.
                // This also adds a queue entry.
                if (state != GateState.OK)
				 //si plus en statut OK , je recommence la connexion 
                {
                    OpenConnectionToGate(g, r, str);
				}
			}

			// Subscribers receive the trimmed text, not the raw bytes, together with the original
			// bufferSize and dataType.
			if (_receivedData != null)
				_receivedData(gate, reader, ipAdress, data, bufferSize, dataType);

			return 1;
		}

		#endregion

		public event ReceivedDataCallback AGCDataReceived
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add {_receivedData += value;}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove {_receivedData -= value;}
		}

		#region IDisposable Members

		/// <summary>
		/// Acts only while a handle is held: it closes communication with mode None, frees the
		/// library and zeroes the handle, so a second call does nothing.
		/// </summary>
		public void Dispose()
		{
			if (handle != IntPtr.Zero)
			{
				CloseCommunication(OperationMode.None);
				FreeLibrary(handle);
				handle=IntPtr.Zero;
			}
			
		}

		#endregion
    }
}
