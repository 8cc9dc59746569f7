using System;
using System.IO.Ports;
using System.Threading;
using System.Collections.Generic;
using System.Windows;

namespace Ud700Dali
{
	/// <summary>
	/// Detect & communicate with a UD700 DALI over the serial port.
	/// </summary>
	public class CommDali: Comm
	{
		// Serial messages
		const int MSG_MODULE_COM =				0x00;
		const int MSG_NAME_VERSION =			0x08;
		/// <summary>
		/// DALI sub-messages travel inside frames of this name. The sub-message code is the first
		/// payload byte.
		/// </summary>
		const int MSG_NAME_DALI =				0xd8;

		// Serial messages - DALI Module
		const int MSG_DALI_VERSION =			0x10;
		const int MSG_DALI_VERSION_RESP =		0x11;

		const int DALI_SUPPORT =				0x01;

		const int MSG_DALI_GET_MEMORY =			0x12;
		const int MSG_DALI_GET_MEMORY_RESP =	0x13;
		const int MSG_DALI_WRITE_MEMORY =		0x14;
		const int MSG_DALI_WRITE_MEMORY_RESP =	0x15;
		const int MSG_DALI_ERASE_MEMORY =		0x16;

		const int DALI_MSG_GET_PARAMS =			0x17;
		const int DALI_MSG_GET_PARAMS_RESP =	0x18;
		const int DALI_MSG_WRITE_PARAMS =		0x19;
		const int DALI_MSG_WRITE_PARAMS_RESP =	0x1A;
		const int DALI_MSG_RESET_PARAMS =		0x1B;
		const int DALI_MSG_RESET_PARAMS_RESP =	0x1C;

		// Version information
		public struct ModuleVersion
		{
			public int		Major;
			public int		Minor;
		}

		public struct Version
		{
			public Boolean		DaliSupport;
			public ModuleVersion	CommModule;
			public ModuleVersion[]	DimmerModules;
		}

		// Call-back delegates
		public delegate void BackgroundTask(CommDali comm, Dictionary<string,Object> result, Object param);

		#region Detecting ------------------------------------------------

		// Detection

		ChangeDetectState	detectCallback;

        /// <summary>
        /// Hands the port name to OpenRun, because the thread start takes no argument.
        /// </summary>
        String              TempPortName;

		/// <summary>
		/// Detect a "DALI Top 2014" on a port.
		/// </summary>
		/// <param name="callback">Method to call when communication has been detected</param>

		public void DetectPort(ChangeDetectState callback)
		{
			// The worker thread checks this field before every call-back, so StopDetect can
			// silence it at any time.
			detectCallback = callback;

			(new Thread(DetectRun)).Start();
		}

		/// <summary>
		/// Open communications on a given port.
		/// </summary>
		/// <param name="callback">Method to call when communication has been opened</param>
		/// <param name="portname">Name of port to open</param>

		public void OpenPort(ChangeDetectState callback, string portname)
		{
			detectCallback = callback;
            TempPortName = portname;

			(new Thread(OpenRun)).Start();
		}

		/// <summary>
		/// Clearing the call-back also ends a DetectRun scan at the next port, because its loop
		/// tests the same field.
		/// </summary>
		public void StopDetect()
		{
			// Disables any call-back
			detectCallback = null;
		}

		/// <summary>
        /// Thread run function for opening communications
		/// </summary>

        private void OpenRun()
		{
			SerialPort port = new SerialPort();

			try
			{
				try
				{
					port.PortName = TempPortName;

					SetPortParams(port);

					// This is the base-class overload that opens the configured SerialPort, not
					// the public method above.
					OpenResult openResult = OpenPort(port);

					if (openResult == OpenResult.OpenOk)
					{
						if (GetVersion() != null)
						{
							// Found!
							detectCallback?.Invoke(this, port.PortName, 100, true);
							detectCallback = null;

							// Nulling the local keeps the finally block from closing the port that
							// just answered.
							port = null;
							return;
						}
					}
				}
				catch (Exception)
				{
					Close();
				}

				// Open not ok.
				detectCallback?.Invoke(this, null, 100, false);
			}
			finally
			{
				if (port != null && port.IsOpen)
				{
					port.Close();
				}

				// Each call-back is invoked at most once per open attempt.
				detectCallback = null;
			}
        }

        /// <summary>
        /// Thread run function for detecting Dali Top 2014
        /// </summary>
                
        private void DetectRun()
        {
			SerialPort port = new SerialPort();
            int i = 0;
			string[] ports = getPortList();
            
            try
            {
                // Stops when every port has been tried or StopDetect has cleared the call-back.
                while (detectCallback != null && i < ports.Length)
				{
					try
					{                                         
						port.PortName = ports[i];

						SetPortParams(port);

						// Progress before trying port i. With 4 ports, i = 1 reports 100 * 1 /
						// 4 = 25. Multiplying first keeps integer division from giving 0.
						detectCallback?.Invoke(this, port.PortName, 100 * i / ports.Length, false);

                        OpenResult openResult = OpenPort(port);

                        if (openResult == OpenResult.OpenOk)
						{
                            if (GetVersion() != null)
							{
                                // Found!
                                detectCallback?.Invoke(this, port.PortName, 100, true);
                                detectCallback = null;

								Close();
								return;
                            }
                        }
					}
					catch (Exception)
					{
					}
					finally
					{
						// Runs for every port, whether it was found, failed or threw, so the next
						// one can be opened. A found port is also left closed and is reopened by
						// name for each transfer.
						Close();

						i++;
					}
				}
			}
			finally
			{
                // Not found
                // A call-back is still set here only when no port answered. The null port name
                // marks that case.
                detectCallback?.Invoke(this, null, 100, true);

				if (port != null && port.IsOpen)
				{
					port.Close();
				}

				detectCallback = null;
			}
		}

		#endregion

		#region DALI Messages --------------------------------------------

		void DaliMessage_Begin(int name)
		{
			// Frame header shared by all DALI messages. The sub-message code follows as the first
			// payload byte.
			Message_Begin(MSG_NAME_DALI, 0, 0);
			Message_Write((byte) name);
		}

		/// <summary>
		/// True only for a DALI-named frame whose first payload byte is msg_name. That byte is
		/// consumed, so later reads start at the reply data.
		/// </summary>
		bool DaliMessage_Receive(byte msg_name, int minsize)
		{
			if (!ReceiveMessage(MSG_NAME_DALI, 0, 0, minsize))
			{
				return (false);
			};

			return (ReadMessage() == msg_name);
		}

		/// <summary>
		/// Get version information
		/// </summary>
		/// <returns>Version record (null if not successful)</returns>

		public Version? GetVersion()
		{
			// Get module and name versions
			Message_Begin(MSG_NAME_VERSION, 0, 0);

			// The version reply must be at least 5 long. It carries the comm module version first.
			if (Message_Send() && ReceiveMessage(MSG_NAME_VERSION, 0, 0, 5))
			{
				// Fetch module information
				Version result = new Version();

				result.DaliSupport = false;
				result.CommModule.Major = ReadMessage();
				result.CommModule.Minor = ReadMessage();

				// If there's enough information, fetch dimmer module version information
				if (RecSize() >= 8)
				{
					result.DimmerModules = new ModuleVersion[2];

					for (int i = 0; i < result.DimmerModules.Length; i++)
					{
						result.DimmerModules[i].Major = ReadMessage();
						result.DimmerModules[i].Minor = ReadMessage();
					}
				}

				// Get DALI interface version
				DaliMessage_Begin(MSG_DALI_VERSION);

				// If this query fails, the result still stands, with DaliSupport false and the
				// comm module version from the first reply. If it succeeds, the DALI interface
				// version replaces that version.
				if (Message_Send() && DaliMessage_Receive(MSG_DALI_VERSION_RESP, 4))
				{
					result.DaliSupport = (ReadMessage() & DALI_SUPPORT) == DALI_SUPPORT;
					result.CommModule.Major = ReadMessage();
					result.CommModule.Minor = ReadMessage();
				}

				return (result);
			}

			return (null);
		}

		/// <summary>
		/// Get page of DALI simulator memory.
		/// </summary>
		/// <param name="page">Page number to read</param>
		/// <returns>Page data, or <c>null</c> if request failed</returns>

		byte[]	MemoryMessage(int page, int message)
		{
			// Get and erase share this request, and both expect a GET_MEMORY reply.
			DaliMessage_Begin(message);
			Message_Write((byte) page);

			// The returned array holds whatever follows the reply code, so its length comes from
			// the device, not from a fixed page size.
			if (Message_Send() && DaliMessage_Receive(MSG_DALI_GET_MEMORY_RESP, 3))
			{
				// Result available
				byte[] result = new byte[RecLeft()];

				for (int i = 0; i < result.Length; i++)
				{
					result[i] = ReadMessage();
				}

				return (result);
			}

			return (null);
		}

		public byte[]	GetMemory(int page)
		{
			return(MemoryMessage(page, MSG_DALI_GET_MEMORY));
		}

		public byte[]	EraseMemory(int page)
		{
			return(MemoryMessage(page, MSG_DALI_ERASE_MEMORY));
		}

		/// <summary>
		/// Sends no channel byte. Success means only that the matching reply code came back.
		/// </summary>
		bool	ResetParams()
		{
			DaliMessage_Begin(DALI_MSG_RESET_PARAMS);

			if (Message_Send() && DaliMessage_Receive(DALI_MSG_RESET_PARAMS_RESP, 3))
			{
				return(true);
			}

			return (false);
		}

		public ChannelData GetParams(int channel)
		{
			DaliMessage_Begin(DALI_MSG_GET_PARAMS);
			Message_Write((byte) channel);

			if (Message_Send() && DaliMessage_Receive(DALI_MSG_GET_PARAMS_RESP, 3))
			{
				ChannelData result = new ChannelData();

				// ChannelData reads its fields from the rest of this reply.
				result.Load(this);

				return (result);
			}
	
			return (null);
		}

		public bool SetParams(int channel, ChannelData data)
		{
			DaliMessage_Begin(DALI_MSG_WRITE_PARAMS);
			Message_Write((byte) channel);
			// Store appends the fields to the message being built, so it must run between
			// DaliMessage_Begin and Message_Send.
			data.Store(this);

			if (Message_Send() && DaliMessage_Receive(DALI_MSG_WRITE_PARAMS_RESP, 3))
			{
				return (true);
			}
	
			return (false);
		}

		public bool WriteMemory(int page, int offset, byte[] data, int size)
		{
			DaliMessage_Begin(MSG_DALI_WRITE_MEMORY);
			Message_Write((byte) page);
			// Page and offset travel as single bytes, so values above 255 keep only their low 8
			// bits. size must not exceed data.Length.
			Message_Write((byte) offset);

			for (int i = 0; i < size; i++)
			{
				Message_Write(data[i]);
			}

			if (Message_Send() && DaliMessage_Receive(MSG_DALI_WRITE_MEMORY_RESP, 3))
			{
				return (true);
			}

			return (false);
		}

		#endregion

		#region Background Tasks -----------------------------------------

		/// <summary>
		/// Run a background task, while handling all communications.
		/// Displays a communications message dialog during the transaction.
		/// </summary>
		/// <param name="code">The task to run, in the background</param>
		/// <param name="comm_port">Port name to use for communication</param>
		/// <param name="param">User-specific task parameter (can be null)</param>
		/// <returns>User-readable key/value pairs</returns>

		public Dictionary<string, object>	StartBackground(BackgroundTask code, string comm_port, object param)
		{
			CommMessage dialog = new CommMessage();

			// The transfer runs on a worker thread while the modal dialog blocks the UI thread.
			// The worker closes the dialog when it is done.
			Thread t = new Thread(() =>
			{
				BackgroundRun(dialog, code, comm_port, param);
			});
			
			t.Start();

			// Show dialog
			dialog.ShowDialog();

			// ShowDialog has returned, closed either by the worker or by Cancel. The port is then
			// closed here, which ends a transfer still running, and the worker is waited for
			// before its Result is read.
			try
			{
				Close();
			}
			catch (Exception)
			{
				// Ignore any errors; already reported via result
			}

			t.Join();

			Dictionary<string, object> result = dialog.Result;

			// An empty result means the task stored nothing, as after Cancel or an exception in
			// BackgroundRun, so a generic error is added.
			if (result.Count == 0)
			{
				result["error"] = Application.Current.FindResource("Comm_Error");
			}

			return (dialog.Result);
		}

		/// <summary>
		/// Background run function; handles all the communications for the UI thread.
		/// </summary>
		/// <param name="dialog">Dialog to close when done</param>
		/// <param name="code">Code to invoke</param>
		/// <param name="comm_port">Port to open</param>
		/// <param name="param">Parameter to pass to worker function</param>

		private void BackgroundRun(CommMessage dialog, BackgroundTask code, string comm_port, object param)
		{
			try
			{
				SerialPort port = new SerialPort();

				port.PortName = comm_port;

				SetPortParams(port);

				if (OpenPort(port) == OpenResult.OpenOk)
				{
					// The task writes its keys straight into the dialog's Result.
					code(this, dialog.Result, param);
				}
				else
				{
					dialog.Result["error"] = Application.Current.FindResource("Port_Open_Error");
				}
			}
			catch (Exception)
			{
			}

			// The dialog belongs to the UI thread, so it is closed through its dispatcher
			// rather than from this thread, also after an exception.
			dialog.cancelButton.Dispatcher.BeginInvoke(new Action(() =>
			{
				dialog.Close();
			}));
		}

		public Dictionary<string, object>	LoadData(string comm_port)
		{
			return (StartBackground(LoadData_Task, comm_port, null));
		}

		private void LoadData_Task(CommDali comm, Dictionary<string, Object> result, Object param)
		{
			// All three reads must succeed. Otherwise only an error key is returned.
			byte[] mem0 = comm.GetMemory(0);
			ChannelData ch0 = GetParams(0);
			ChannelData ch1 = GetParams(1);

			if (mem0 != null && ch0 != null && ch1 != null)
			{
				result["mem0"] = mem0;
				result["ch0"] = ch0;
				result["ch1"] = ch1;

				return;
			}

			result["error"] = Application.Current.FindResource("Comm_Error");
		}

		public Dictionary<string, object>	StoreMemPage0(string comm_port, byte[] data)
		{
			return (StartBackground(StoreMemPage0_Task, comm_port, data));
		}

		private void StoreMemPage0_Task(CommDali comm, Dictionary<string, Object> result, Object param)
		{
			byte[] data = param as byte[];

			// Writes at most the first 33 bytes of page 0, starting at offset 0.
			if (comm.WriteMemory(0, 0, data, Math.Min(33, data.Length)))
			{
				result.Add("ok", true);
				return;
			}

			result.Add("error", App.Current.FindResource("Comm_Error"));
		}

		public Dictionary<string, object>	StoreData(string comm_port, byte[] data, ChannelData ch0, ChannelData ch1)
		{
			return (StartBackground(StoreData_Task, comm_port, new Object[] { data, ch0, ch1 }));
		}

		private void StoreData_Task(CommDali comm, Dictionary<string, Object> result, Object param)
		{
			// The array order is fixed by StoreData: page data, channel 0, channel 1.
			Object[] parms = param as Object[];
			byte[] data = parms[0] as byte[];
			ChannelData ch0 = parms[1] as ChannelData;
			ChannelData ch1 = parms[2] as ChannelData;

			// Stops at the first failed write. Writes already done stay on the device.
			if (comm.WriteMemory(0, 0, data, Math.Min(33, data.Length)) && comm.SetParams(0, ch0) && comm.SetParams(1, ch1))
			{
				result.Add("ok", true);
				return;
			}

			result.Add("error", App.Current.FindResource("Comm_Error"));
		}

		public Dictionary<string, object>	EraseMemPage0(string comm_port)
		{
			return (StartBackground(EraseMemPage0_Task, comm_port, null));
		}

		private void EraseMemPage0_Task(CommDali comm, Dictionary<string, Object> result, Object param)
		{
			// The erase reply carries the page contents, which are returned as mem0.
			byte[] mem0 = comm.EraseMemory(0);

			if (mem0 != null)
			{
				result["mem0"] = mem0;
				return;
			}

			result["error"] = Application.Current.FindResource("Comm_Error");
		}

		public Dictionary<string, object>	ResetAll(string comm_port)
		{
			return (StartBackground(ResetAll_Task, comm_port, null));
		}

		private void ResetAll_Task(CommDali comm, Dictionary<string, Object> result, Object param)
		{
			// Steps run in order and stop at the first failure: erase page 0, reset parameters,
			// then read back both channels. Earlier steps stay applied on the device.
			byte[] mem0 = comm.EraseMemory(0);

			if (mem0 != null)
			{
				if (comm.ResetParams())
				{
					ChannelData ch0 = comm.GetParams(0);

					if (ch0 != null)
					{
						ChannelData ch1 = comm.GetParams(1);

						if (ch1 != null)
						{
							result["mem0"] = mem0;
							result["ch0"] = ch0;
							result["ch1"] = ch1;

							return;
						}
					}
				}
			}

			result["error"] = Application.Current.FindResource("Comm_Error");
		}

		#endregion
	}
}
