/*
 * Static utilities grouped in one class. They copy and compare raw memory between byte arrays and
 * Segment buffers, and convert between hex text, bytes and characters. They probe network
 * reachability, post an error report over HTTP, read a text entry from a zip archive and run an
 * IronPython script. They also set the calling thread's Windows execution state. Apart from the
 * shared Random instance and that per-thread execution state, which the Prevent methods set and
 * DenyPowerPreventions clears, the methods hold no state and can be called in any order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using Ionic.Zip;
using Ionic.Zlib;
using IronPython.Hosting;
using Microsoft.Scripting.Hosting;

namespace Common
{
	public static class Helper
	{
		#region Windows Power Options

		/// <summary>
		/// Flag values for SetThreadExecutionState, combined with | to ask that the system, the
		/// display or away mode stay active.
		/// </summary>
		[Flags]
		private enum EXECUTION_STATE : uint
		{
			ES_AWAYMODE_REQUIRED = 0x00000040,
			ES_CONTINUOUS = 0x80000000,
			ES_DISPLAY_REQUIRED = 0x00000002,
			ES_SYSTEM_REQUIRED = 0x00000001,
		}

		[DllImport("kernel32.dll", CharSet=CharSet.Auto, SetLastError=true)]
		private static extern EXECUTION_STATE SetThreadExecutionState(EXECUTION_STATE esFlags);

		#endregion // Windows Power Options

		#region Random

		/// <summary>
		/// One instance is created when the type initializes and handed out by GetRandom, so
		/// repeated callers share one sequence instead of seeding new generators.
		/// </summary>
		static private Random __Generator = new Random();

		#endregion // Random

		/// <summary> Copies data from byte array tosegment </summary>
		public static void CopyBytesToSegment(byte[] byteData, Segment data)
		{
			// Copies byteData.Length bytes to the unmanaged address in data.Data; the caller must
			// make sure the segment holds at least that many bytes.
			Marshal.Copy(byteData, 0, data.Data, byteData.Length);
		}

		/// <summary> Copies data from segment to byte array </summary>
		public static byte[] CopyBytesFromSegment(Segment data)
		{
			// A null segment yields an empty array rather than an exception.
			if (data == null)
			{
				return new byte[0];
			}
			byte[] byteArray = new byte[data.Size];
			Marshal.Copy(data.Data, byteArray, 0, (int)data.Size);
			return byteArray;
		}

		public static bool SectorsAreEqual(Segment block1, int sectorNo1, Segment block2, int sectorNo2)
		{
			// 512/8 = 64 reads of eight bytes cover one 512-byte sector, and sector n starts at
			// byte n*512, so sector 3 spans bytes 1536 to 2047. The first differing word returns
			// false.
			for (int i = 0; i < 512 / 8; ++i)
			{
				if (Marshal.ReadInt64(block1.Data, i * 8 + sectorNo1 * 512) !=
					Marshal.ReadInt64(block2.Data, i * 8 + sectorNo2 * 512))
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Same comparison as above, but the same sector index is read from both blocks.
		/// </summary>
		public static bool SectorsAreEqual(Segment block1, Segment block2, int sectorNo)
		{
			for (int i = 0; i < 512 / 8; ++i)
			{
				if (Marshal.ReadInt64(block1.Data, i * 8 + sectorNo * 512) !=
					Marshal.ReadInt64(block2.Data, i * 8 + sectorNo * 512))
				{
					return false;
				}
			}
			return true;
		}

		public static object BytesToStructure(byte[] byteData, Type structureType)
		{
			object obj = null;
			// Pins the array so the collector cannot move it while PtrToStructure reads from its
			// address; finally frees the handle even if marshalling throws.
			GCHandle handle = GCHandle.Alloc(byteData, GCHandleType.Pinned);
			try
			{
				obj = Marshal.PtrToStructure(handle.AddrOfPinnedObject(), structureType);
			}
			finally
			{
				handle.Free();
			}
			return obj;
		}

		public static Regex GetIpAddressRegex()
		{
			return new Regex(@"\b(?:\d{1,3}\.){3}\d{1,3}\b", RegexOptions.Compiled);
		}

		private const string TORVIRIX_WEBSITE_URL = "vendor.example";
		private const string GOOGLE_WEBSITE_URL = "google.com";

		public static bool CheckInternetConnection()
		{
			bool connectionAvailable = false;
			System.Net.NetworkInformation.Ping ping = new System.Net.NetworkInformation.Ping();

			try
			{
				// The second host is pinged only when the first reply is not Success. A
				// PingException from either ping skips the rest and leaves the result false.
				System.Net.NetworkInformation.PingReply r = ping.Send(TORVIRIX_WEBSITE_URL);

				if (r != null && r.Status == System.Net.NetworkInformation.IPStatus.Success)
				{
					connectionAvailable = true;
				}
				else 
				{
					System.Net.NetworkInformation.Ping ping2 = new System.Net.NetworkInformation.Ping();
					System.Net.NetworkInformation.PingReply r2 = ping2.Send(GOOGLE_WEBSITE_URL);
					if (r2 != null && r2.Status == System.Net.NetworkInformation.IPStatus.Success)
					{
						connectionAvailable = true;
					}
				}
			}
			catch (System.Net.NetworkInformation.PingException)
			{
			}

			return connectionAvailable;
		}

		/// <summary>
		/// Use the TcpClient connection state as source of truth
		/// </summary>
		/// <param name="ep">
		/// IPEndPoint
		/// </param>       
		/// <param name="timeoutMillis">
		/// Timeout in msec
		/// </param>        
		public static bool CheckTCPPortAvaliable(IPEndPoint ep, int timeoutMillis)
		{
			Contract.Requires<ArgumentNullException>(ep != null);
			Contract.Requires<ArgumentOutOfRangeException>(ep.Port > 0 && ep.Port < 65536);
			Contract.Requires<ArgumentOutOfRangeException>(timeoutMillis > 0);

			bool result = false;

			try
			{
				TcpClient tcpClient = new TcpClient();
				IAsyncResult asyncResult = tcpClient.BeginConnect(ep.Address, ep.Port, null, null);
				// It is set, so we can complete the connection to retrieve the result
				if (result = asyncResult.AsyncWaitHandle.WaitOne(timeoutMillis, false))
				{
					try
					{
						// Store the error (if any) from the completion of the connection
						tcpClient.EndConnect(asyncResult);
					}
					catch
					{
						// destination actively refused the connection. 
						result = false;
					}
					tcpClient.Close();
				}
				else
				{
					// It is not set, the connection must have 
					// timed out, so we close it.
					tcpClient.Close();
				}

				// Any exception in the block leaves result at its current value, so a failure
				// before the wait returns false.
				asyncResult.AsyncWaitHandle.Close();
			}
			catch
			{
			}

			return result;
		}

		public static List<byte> ConvertHexStringToByteArray(string hexText)
		{
			Contract.Requires<ArgumentNullException>(hexText != null);

			// Spaces are removed first, so "0A FF" becomes "0AFF" and parses to [0x0A, 0xFF]. An
			// odd length throws ArgumentException, and a non-hex pair makes byte.Parse throw
			// FormatException.
			hexText = hexText.Replace(" ", "");

			if (hexText.Length % 2 == 1)
			{
				throw new ArgumentException("hexText must be odd number");
			}

			List<byte> byteArray = new List<byte>();

			while (hexText.Length > 0)
			{
				string hexString = hexText.Substring(0, 2);
				hexText = hexText.Substring(2);

				byte value = byte.Parse(hexString, System.Globalization.NumberStyles.HexNumber);
				byteArray.Add(value);
			}

			return byteArray;
		}

		/// <summary>
		/// After removing spaces, the loop inserts the delimiter before every third character and
		/// skips past it. Example with " ": "0AFF1" becomes "0A FF1" at index 2, then "0A FF 1" at
		/// index 5, then stops at index 8.
		/// </summary>
		public static string FormatHexString(string hexText, string delimiter = " ")
		{
			Contract.Requires<ArgumentNullException>(hexText != null);

			// Remove spaces
			string ret = hexText.Replace(" ", "");

			// Insert spaces
			for (int i = 2; i < ret.Length; ret = ret.Insert(i, delimiter), i += 2 + delimiter.Length)
			{ }

			// Trim string
			ret.Trim();

			return ret;
		}

		public static string ConvertHexStringToHexByteString(string hexText)
		{
			Contract.Requires<ArgumentNullException>(hexText != null);

			List<byte> byteArray = ConvertHexStringToByteArray(hexText);

			string hexByteString = "";

			foreach (byte value in byteArray)
			{
				// Each byte becomes the char with the same code, so "41 42" gives "AB".
				hexByteString += (char)value;
			}

			return hexByteString;
		}

		public static string ConvertStringToHexByteString(string text, string delimiter = " ")
		{
			Contract.Requires<ArgumentNullException>(text != null);
			Contract.Requires<ArgumentNullException>(delimiter != null);

			string hexByteString = "";

			foreach (char c in text.ToCharArray())
			{
				// Casting to byte keeps only the low eight bits of each char. "AB" with " " builds
				// "41 42 ", and the trailing delimiter is removed below.
				hexByteString += ((byte)c).ToString("X2") + delimiter;
			}

			if (delimiter.Length > 0)
			{
				hexByteString = hexByteString.Remove(hexByteString.Length - delimiter.Length);
			}

			return hexByteString;
		}

		public static string GetNumericEnding(int number)
		{
			return GetNumericEnding((long)number);
		}

		public static string GetNumericEnding(long number)
		{
			// Only the last digit is checked: 1 and 21 give "", while 5 and 12 give "s".
			if (number % 10 == 1)
			{
				return "";
			}
			else
			{
				return "s";
			}
		}

		public static bool IsIPAddressValid(string ipAddress)
		{
			if (String.IsNullOrEmpty(ipAddress))
			{
				return false;
			}

			IPAddress ipAddr = null;
			// TryParse also accepts IPv6 forms, so this is not limited to dotted IPv4 text.
			return IPAddress.TryParse(ipAddress, out ipAddr);
		}

		public static string SendMail(string dataToSend, string url = "http://errors.example/cgi-bin/erp.py")
		{
			Contract.Requires<ArgumentNullException>(dataToSend != null);

			string ERPAnswer = "";
			try
			{
				WebRequest req = WebRequest.Create(url);
				req.Method = "POST";
				req.ContentType = "application/x-www-form-urlencoded";
				// The text is URL-escaped and sent as the form field err, encoded as UTF-8, with
				// ContentLength set to the encoded byte count.
				var postData = string.Format("err={0}", Uri.EscapeDataString(dataToSend));
				var encoding = new UTF8Encoding();
				var bytes = encoding.GetBytes(postData);
				req.ContentLength = bytes.Length;
				var newStream = req.GetRequestStream();
				newStream.Write(bytes, 0, bytes.Length);
				newStream.Close();
				WebResponse response = req.GetResponse();
				Stream stream = response.GetResponseStream();
				var reader = new StreamReader(stream);
				ERPAnswer = reader.ReadToEnd();
				response.Close();
				reader.Close();
			}
			catch (Exception)
			{ }
			// Returns the response body, or "" if creating, sending or reading throws.
			return ERPAnswer;
		}

		public static string ReadFileFromZip(string zipFilePath, string fileToRead)
		{
			Contract.Requires<ArgumentNullException>(!string.IsNullOrEmpty(zipFilePath));
			Contract.Requires<ArgumentNullException>(!string.IsNullOrEmpty(fileToRead));
			Contract.Requires<ArgumentNullException>(File.Exists(zipFilePath));

			string outStr = null;

			using (ZipFile zip = ZipFile.Read(zipFilePath)) 
			{
				foreach (ZipEntry zipEntry in zip) 
				{
					// Names must match exactly, including any folder prefix, and only the first
					// matching entry is read.
					if (zipEntry.FileName == fileToRead)
					{
						using (var reader = zipEntry.OpenReader())
						{
							byte[] buf = new byte[reader.Length];
							int done = 0, got;
							// Read may return fewer bytes than requested, so the loop continues
							// until the buffer is full or the stream ends.
							while (done < buf.Length && (got = reader.Read(buf, done, buf.Length - done)) > 0)
								done += got;
							outStr = System.Text.Encoding.ASCII.GetString(buf);
							break;
						}
					}
				}
			}

			// Null when no entry has the requested name; otherwise the entry's bytes decoded as
			// ASCII.
			return outStr;
		}

		public static Object RunPythonScript(Dictionary<string, Object> nameToValueMap, string resultVariableName, string scriptFile)
		{
			Contract.Requires<ArgumentNullException>(nameToValueMap != null);
			Contract.Requires<ArgumentNullException>(resultVariableName != null);
			Contract.Requires<ArgumentException>(!String.IsNullOrEmpty(scriptFile));

			// Each call creates a new engine and scope, so no variables carry over between
			// scripts.
			ScriptEngine pyEngine = Python.CreateEngine();
			ScriptSource pyScript = pyEngine.CreateScriptSourceFromFile(scriptFile);
			ScriptRuntime pyRuntime = pyEngine.Runtime;
			ScriptScope pyScope = pyRuntime.CreateScope();

			foreach (var name in nameToValueMap.Keys)
			{
				// An empty name throws, but variables already copied into the scope are left in
				// it.
				if (name.Equals(""))
				{
					throw new ArgumentException("One of parameter name is empty");
				}
				Object value = nameToValueMap[name];
				pyScope.SetVariable(name, value);
			}

			pyScript.Execute<string>(pyScope);

			// The script is expected to assign the variable named resultVariableName; its value is
			// read back as a string.
			return pyScope.GetVariable<string>(resultVariableName);
		}

        public static Random GetRandom()
        {
			return __Generator;
        }

		public static bool PreventSleepMode()
		{
			// SetThreadExecutionState returns the previous state, or 0 on failure; ES_CONTINUOUS
			// keeps the request in force for this thread until the next such call.
			EXECUTION_STATE result = SetThreadExecutionState(EXECUTION_STATE.ES_AWAYMODE_REQUIRED | EXECUTION_STATE.ES_CONTINUOUS | EXECUTION_STATE.ES_SYSTEM_REQUIRED);
			if ((uint)result == 0)
			{
				// If the away-mode request fails, the request is retried without away mode.
				return (SetThreadExecutionState(EXECUTION_STATE.ES_CONTINUOUS | EXECUTION_STATE.ES_SYSTEM_REQUIRED) == (EXECUTION_STATE)0) ? false : true;
			}
			return true;
		}

		public static bool PreventMonitorOff()
		{
			// Keeps the display on; the flags stay in force until DenyPowerPreventions is called
			// on the same thread.
			return (SetThreadExecutionState(EXECUTION_STATE.ES_CONTINUOUS | EXECUTION_STATE.ES_DISPLAY_REQUIRED) == (EXECUTION_STATE)0) ? false : true;
		}

		public static bool PreventSleepAndMonitor()
		{
			EXECUTION_STATE result = SetThreadExecutionState(EXECUTION_STATE.ES_AWAYMODE_REQUIRED | EXECUTION_STATE.ES_CONTINUOUS | EXECUTION_STATE.ES_DISPLAY_REQUIRED | EXECUTION_STATE.ES_SYSTEM_REQUIRED);
			if ((uint)result == 0)
			{
				return (SetThreadExecutionState(EXECUTION_STATE.ES_CONTINUOUS | EXECUTION_STATE.ES_DISPLAY_REQUIRED | EXECUTION_STATE.ES_SYSTEM_REQUIRED) == (EXECUTION_STATE)0) ? false : true;
			}
			return true;
		}

		public static bool DenyPowerPreventions()
		{
			// Passing ES_CONTINUOUS alone clears the system, display and away-mode requests set by
			// the methods above for this thread.
			return (SetThreadExecutionState(EXECUTION_STATE.ES_CONTINUOUS) == (EXECUTION_STATE)0) ? false : true;
		}
	}
}
