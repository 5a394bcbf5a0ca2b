/*
 * Drives a USB link to an EV3 brick and runs a firmware upgrade over it as a polled state machine.
 * Connection wraps a UsbCommunication client: each incoming report is stored in one locked slot,
 * and WriteRead writes a command and, when its type byte asks for a reply, polls that slot until a
 * timeout and hands the data to a callback. StartFirmwareUpgrade must run first: it resets all
 * upgrade state and installs a callback that stores replies in _receivedFUMData, which the receive
 * states poll. ContinueFirmwareUpgrade then runs one state after another while each returns a wait
 * of zero; a positive wait reschedules the caller's recall method on a one-shot timer, and a rise
 * in progress is reported and returns to the caller instead. The states fetch the image from a
 * local file or a URL, switch the brick into update mode, erase, send 1018-byte chunks while
 * building a CRC, compare the brick's checksum and start the application, and a disconnect is
 * routed to OnFUMDeviceDisconnected.
 */
using Lego.Ev3.Core;
using Lego.Ev3.Desktop;
using Lego.Ev3.System;
using System;
using System.IO;
using System.Threading.Tasks;
using EV3.USB.FUM;
using System.Timers;

namespace EV3.USB
{

	/// <summary>
	/// Owns one Connection and one USBDiscoverer, both created in the constructor and exposed
	/// read-only.
	/// </summary>
	public class Manager
	{
		Connection connection;
		USBDiscoverer usbDiscoverer;

        public Connection DeviceConnection { get => connection;}
        public USBDiscoverer USBDiscoverer { get => usbDiscoverer;}

        public Manager()
		{
			connection = new Connection();
			usbDiscoverer = new USBDiscoverer();
		}

		public class Connection
		{
			public readonly string LatestMacAddress = "00:16:53:12:34:56";

			/// <summary>
			/// Picks the read timeout in GetMaxWaitTimeInMS: FastCall waits up to 1 s,
			/// LongLastingCall up to 3 min.
			/// </summary>
			public enum ReadWaitType
			{
				FastCall = 0,
				LongLastingCall
			}

            private delegate void OnDeviceDisconnected();
			public delegate void OnRecievedData(byte[] data);
			/// <summary>
			/// Receives reply data from Read when no shadowing callback is passed; Read invokes it
			/// without a null check.
			/// </summary>
			public OnRecievedData _onRecievedData;
			private OnDeviceDisconnected _onDeviceDisconnected;

			// FUM state member variables
			bool _isFirmwareUpgradeRunning = false;
			/// <summary>
			/// A wait of zero makes the ContinueFirmwareUpgrade loop run the next state at once
			/// instead of arming a timer.
			/// </summary>
			const int _defaultWaitInMs = 0;
			private int _bufferIndex;

			// Now updated only once per state for each state
			private OnRecievedData _shadowingReceiveCallback = null;


			// FUM related members
			private int _continueCalled;
			private int _percentage;
			private int _percentageLastSent;
			private int _percentageBaseline;
			private byte[] _firmwareBytes;
			/// <summary>
			/// Connection state reported by the caller on each ContinueFirmwareUpgrade call;
			/// SET_TO_FUM compares it against EV3ConnectionStates.IN_PID_MODE_NOT_SET_TO_FUM.
			/// </summary>
			private int _brickState;
			/// <summary>
			/// True while a request of the current state has been sent and its reply is still
			/// awaited, so repeated polls of a send state do not send again.
			/// </summary>
			private bool _isPendingCall;
			/// <summary>
			/// Retry counter shared by the states; each prepare state sets it back to 0 for the
			/// states that follow.
			/// </summary>
			private int _tryCount;
			// FUM Internet use state members
			private string _firmwareURL;
			private string _latestFirmwareVersion;
			// FUM downloading States
			System.Diagnostics.Stopwatch _stopWatch;
			long _imageSize;
			long _bytesDownloaded;
			long _bytesRemaining;
			uint _crc;
			long _progressBarChunkSize;
			long _processedChunks;
			byte[] _bytes_DL;
			/// <summary>
			/// Last reply seen during the upgrade, or null while none has arrived; the send helpers
			/// clear it before writing so a receive state never reads an earlier reply.
			/// </summary>
			private byte[] _receivedFUMData = null;
			/// <summary>
			/// Reflected polynomial used to build the table-driven CRC that is compared with the
			/// brick's checksum.
			/// </summary>
			private const uint _crc32Ieee = (0xEDB88320);
			uint[] _crcTable;
			private uint _expectedChecksum;
			// FUM GetCheckSum state
			byte[] _bytes_checkSum;
			// FUM Start Application
			byte[] _bytes_startApp;
			const string tag = "USB.Connection";
			const int ctx = (int)(LoggerContext.USB | LoggerContext.LowLevel);


			/// <summary>
			/// Holds the most recently created one-shot timer; RecallIn replaces the reference on
			/// each call.
			/// </summary>
			System.Timers.Timer _recursiveCallTimer;
			/// <summary>
			/// Recall method saved in SET_TO_FUM so that a disconnect while the brick switches mode
			/// can resume the state machine 5 s later.
			/// </summary>
			Action _RecallMethodWhenDisconnectedInFUMMode;
			Action<int> _OnSavedErrorHandler;
			/// <summary>
			/// Current upgrade state; the Goto helpers change it by stepping to the next or
			/// previous enum value.
			/// </summary>
			private ContinueStates _fw_state;

			/// <summary>
			/// Sends a command and waits up to 3 min for its reply, which goes to
			/// _shadowingReceiveCallback and so into _receivedFUMData; exceptions are only logged,
			/// so callers learn of failure only through missing data or a disconnect.
			/// </summary>
			private void WriteReadSpecialLongLastingCall(byte[] data)
			{
				try
				{
					_receivedFUMData = null;
					WriteRead(data, ReadWaitType.LongLastingCall, _shadowingReceiveCallback);
				}
				catch (Exception e)
				{
					Logger.E(ctx, tag, "[USB.Connection.WriteReadSpecialLongLastingCall] Exception: " + e.ToString());
				}
			}

			/// <summary>
			/// Same as the long-lasting variant but with the 1 s read timeout.
			/// </summary>
			private void WriteReadSpecial(byte[] data)
			{
				try
				{
					_receivedFUMData = null;
					WriteRead(data, ReadWaitType.FastCall, _shadowingReceiveCallback);
				}
				catch (Exception e)
				{
					Logger.E(ctx, tag, "[USB.Connection.WriteReadSpecial] Exception: " + e.ToString());
				}
			}

			/// <summary>
			/// Must be called before ContinueFirmwareUpgrade: it resets the state machine to
			/// INTERNET_DOWNLOAD_PREPARE and stores URL and version for INTERNET_DOWNLOAD.
			/// </summary>
			public void StartFirmwareUpgrade(string firmwareURL, string firmwareVersion, int connectionstate_pid, Action<int> OnError, Action<int> OnProgress)
			{
				_isFirmwareUpgradeRunning = true;
				Logger.D(ctx, tag, "[USB.Connection.FirmwareUpgrade] firmwareURL = " + firmwareURL + " '" + firmwareVersion + "'");

				Reset();
				_firmwareURL = firmwareURL;
				_latestFirmwareVersion = firmwareVersion;

				_brickState = connectionstate_pid;
				// Every reply read during the upgrade only lands in _receivedFUMData, and the
				// receive states poll that field instead of handling the data here.
				_shadowingReceiveCallback = (data) =>
				{
					_receivedFUMData = data;
				};

				OnProgress.Invoke(0);
			}

			/// <summary>
			/// Stepping by +1 assumes the states are declared in protocol order, the same order as
			/// the switch in ContinueFirmwareUpgrade; the state never moves past DONE.
			/// </summary>
			private ContinueStates GotoNextState()
			{
				if (_fw_state < ContinueStates.DONE)
					_fw_state = _fw_state + 1;
				return _fw_state;
			}
			/// <summary>
			/// Used by the receive states to go back to the matching send state for the next chunk
			/// or a retry; it never moves below the first state or out of ERROR.
			/// </summary>
			private ContinueStates GotoPrevState()
			{
				if (_fw_state != ContinueStates.INTERNET_DOWNLOAD_PREPARE && _fw_state != ContinueStates.ERROR)
					_fw_state = _fw_state - 1;
				return _fw_state;
			}
			private ContinueStates GotoDoneState()
			{
				_fw_state = ContinueStates.DONE;
				return _fw_state;
			}
			private ContinueStates GotoErrorState()
			{
				_fw_state = ContinueStates.ERROR;
				return _fw_state;
			}



			/// <summary>
			/// Runs RecallMethod once after ms milliseconds on a timer thread; AutoReset false
			/// keeps the timer from repeating, and each call creates a new timer.
			/// </summary>
			void RecallIn(long ms, Action RecallMethod)
			{
				_recursiveCallTimer = new Timer();
				_recursiveCallTimer.AutoReset = false;
				_recursiveCallTimer.Interval = ms;
				_recursiveCallTimer.Elapsed += (sender, e) => _recursiveCallTimer_Elapsed(sender, e, RecallMethod);
				_recursiveCallTimer.Enabled = true;
			}

			private void _recursiveCallTimer_Elapsed(object sender, ElapsedEventArgs e, Action RecallMethod)
			{
				RecallMethod();
			}

			/// <summary>
			/// Handles a disconnect during an upgrade: in SET_TO_FUM the brick is expected to drop
			/// off while changing mode, so the state machine is resumed after 5 s; in
			/// START_APPLICATION_SEND a restart with the new firmware counts as success; in any
			/// other state the upgrade ends with an UNABLE error.
			/// </summary>
			private void OnFUMDeviceDisconnected()
			{
				Logger.D(ctx, tag, "[USB.Connection.OnFUMDeviceDisconnected] " + _fw_state + " Is FU running = " + _isFirmwareUpgradeRunning);
				if (_isFirmwareUpgradeRunning)
				{
					if(_fw_state == ContinueStates.SET_TO_FUM)
					{
						Logger.D(ctx, tag, "[USB.Connection.OnFUMDeviceDisconnected] In FUM Mode");
						RecallIn(5000, _RecallMethodWhenDisconnectedInFUMMode);
						return;
					}
					if (_fw_state == ContinueStates.START_APPLICATION_SEND)
					{
						Logger.D(ctx, tag, "[USB.Connection.OnFUMDeviceDisconnected] Brick restarts with the new firmware");
						GotoDoneState();
						return;
					}
					// Otherwise ...

					Logger.D(ctx, tag, "[USB.Connection.OnFUMDeviceDisconnected] NOT In FUM Mode " + _fw_state);
					_isFirmwareUpgradeRunning = false;
					GotoErrorState();
					_OnSavedErrorHandler?.Invoke((int)EV3ConnectionStates.UNABLE);
				}
			}

			/// <summary>
			/// Runs consecutive states in one call while each returns a wait of zero. When progress
			/// has risen it reports it and returns without arming a timer; otherwise a positive
			/// wait arms RecallIn with recallMethod, which is expected to call this method again.
			/// ERROR reports UNABLE and stops, and any exception does the same.
			/// </summary>
			public void ContinueFirmwareUpgrade(int connectionstate_pid, Action<int> OnError, Action<int> OnProgress, Action recallMethod)
			{
				_brickState = connectionstate_pid;
				_OnSavedErrorHandler = OnError;
				try
				{
					int waitInMs;
					do
					{
						waitInMs = _defaultWaitInMs;
						_continueCalled++;
						switch (_fw_state)
						{
							case ContinueStates.INTERNET_DOWNLOAD_PREPARE:
								waitInMs = ContinueInState_INTERNET_DOWNLOAD_PREPARE();
								break;
							case ContinueStates.INTERNET_DOWNLOAD:
								waitInMs = ContinueInState_INTERNET_DOWNLOAD();
								break;
							case ContinueStates.PREPARE_SET_TO_FUM:
								waitInMs = ContinueInState_PREPARE_SET_TO_FUM();
								break;
							case ContinueStates.SET_TO_FUM:
								// Saved only here, so a disconnect can resume the upgrade only
								// after SET_TO_FUM has run at least once.
								_RecallMethodWhenDisconnectedInFUMMode = recallMethod;
								waitInMs = ContinueInState_SET_TO_FUM();
								break;
							case ContinueStates.PREPARE_ERASE_CHIP_SEND:
								waitInMs = ContinueInState_PREPARE_ERASE_CHIP_SEND();
								break;
							case ContinueStates.ERASE_CHIP_SEND:
								waitInMs = ContinueInState_ERASE_CHIP_SEND();
								break;
							case ContinueStates.ERASE_CHIP_RECEIVE:
								waitInMs = ContinueInState_ERASE_CHIP_RECEIVE();
								break;
							case ContinueStates.BEGIN_DOWNLOAD_PREPARE:
								waitInMs = ContinueInState_BEGIN_DOWNLOAD_PREPARE();
								break;
							case ContinueStates.BEGIN_DOWNLOAD_SEND:
								waitInMs = ContinueInState_BEGIN_DOWNLOAD_SEND();
								break;
							case ContinueStates.BEGIN_DOWNLOAD_RECEIVE:
								waitInMs = ContinueInState_BEGIN_DOWNLOAD_RECEIVE();
								break;
							case ContinueStates.DOWNLOAD_PREPARE:
								waitInMs = ContinueInState_DOWNLOAD_PREPARE();
								break;
							case ContinueStates.DOWNLOAD_CHUNK_SEND:
								waitInMs = ContinueInState_DOWNLOAD_CHUNK_SEND();
								break;
							case ContinueStates.DOWNLOAD_CHUNK_RECEIVE:
								waitInMs = ContinueInState_DOWNLOAD_CHUNK_RECEIVE();
								break;
							case ContinueStates.GET_CHECKSUM_PREPARE:
								waitInMs = ContinueInState_GET_CHECKSUM_PREPARE();
								break;
							case ContinueStates.GET_CHECKSUM_SEND:
								waitInMs = ContinueInState_GET_CHECKSUM_SEND();
								break;
							case ContinueStates.GET_CHECKSUM_RECEIVE:
								waitInMs = ContinueInState_GET_CHECKSUM_RECEIVE();
								break;
							case ContinueStates.START_APPLICATION_PREPARE:
								waitInMs = ContinueInState_START_APPLICATION_PREPARE();
								break;
							case ContinueStates.START_APPLICATION_SEND:
								waitInMs = ContinueInState_START_APPLICATION_SEND();
								break;
							case ContinueStates.START_APPLICATION_RECEIVE:
								waitInMs = ContinueInState_START_APPLICATION_RECEIVE();
								break;
							case ContinueStates.DONE:
								waitInMs = ContinueInState_DONE();
								_isFirmwareUpgradeRunning = false;
								break;
							case ContinueStates.ERROR:
								_isFirmwareUpgradeRunning = false;
								OnError.Invoke((int)EV3ConnectionStates.UNABLE);
								return;
						}
						// Example: with _percentageLastSent at 40 and a state that has just set
						// _percentage to 42, OnProgress gets 42 and the method returns at once,
						// even if the state asked for a wait.
						if (_percentage > _percentageLastSent)
						{
							Logger.D(ctx, tag, "[USB.Connection.ContinueFirmwareUpgrade] " + _percentage + "%");
							_percentageLastSent = _percentage;
							OnProgress.Invoke(_percentage);
							return;
						}
					} while (waitInMs <= 0);
					// Reached only with a positive wait and no new progress; the timer then calls
					// recallMethod.
					RecallIn(waitInMs, recallMethod);
				}
				catch (Exception e)
				{
					Logger.D(ctx, tag, "[USB.Connection.ContinueFirmwareUpgrade] Exception Caught: " + e.ToString());
					_isFirmwareUpgradeRunning = false;
					OnError.Invoke((int)EV3ConnectionStates.UNABLE);
				}
			}

			/// <summary>
			/// Removing before adding keeps OnFUMDeviceDisconnected subscribed exactly once however
			/// often an upgrade is started.
			/// </summary>
			private void Reset()
			{
				_onDeviceDisconnected -= OnFUMDeviceDisconnected;
				_onDeviceDisconnected += OnFUMDeviceDisconnected;
				_fw_state = ContinueStates.INTERNET_DOWNLOAD_PREPARE;
				_bufferIndex = 0;

				_continueCalled = 0;
				_percentage = 0;
				_percentageLastSent = 0;
				// Progress starts at the START share; each later phase adds its own FWPercentages
				// share to _percentageBaseline once the phase ends.
				_percentage = (int)FWPercentages.START;
				_percentageBaseline = (int)FWPercentages.START;
				_firmwareBytes = null;
				_isPendingCall = false;
				_tryCount = 0;
			}

			private void StopWatchStart()
			{
				_stopWatch = new System.Diagnostics.Stopwatch();
				_stopWatch.Start();
			}
			private long StopStopWatch()
			{
				_stopWatch.Stop();
				return _stopWatch.ElapsedMilliseconds;
			}

			/// <summary>
			/// Returns -1 before any StopWatchStart, so every "elapsed &gt; limit" test fails until
			/// a state has started the stopwatch.
			/// </summary>
			private long StopWathcElapsedTimeInMS()
			{
				if (_stopWatch == null) return -1;

				return _stopWatch.ElapsedMilliseconds;
			}

			private int ContinueInState_INTERNET_DOWNLOAD_PREPARE()
			{
				if (!IsConnected)
					GotoErrorState();

				GotoNextState();
				return 0;
			}

			/// <summary>
			/// Returns false and leaves res null when the file is missing; read errors from
			/// File.ReadAllBytes are passed on to the caller.
			/// </summary>
			private bool ReadFWFromFile(string filePath, out byte[] res)
			{
				res = null;
				Logger.D(ctx, tag, "[USB.Connection.ContinueInState_INTERNET_DOWNLOAD][ReadFWFromFile] First try to find local file =  " + filePath);

				if (File.Exists( filePath ))
				{
					Logger.D(ctx, tag, "[USB.Connection.ContinueInState_INTERNET_DOWNLOAD][ReadFWFromFile] Reading from local file =  " + filePath);
					res = File.ReadAllBytes(filePath);
				}
				else
				{
					return (false);
				}

				return (true);
			}

			/// <summary>
			/// Tries two relative paths, which resolve against the current working directory,
			/// before downloading from URL; the first file found wins.
			/// </summary>
			private byte[] GetLatestAvailableFirmware(string URL, string version)
			{
				// An empty or null version falls back to a fixed default, which only changes the
				// local file name looked up; the URL is used as given.
				string m_version = string.IsNullOrEmpty(version) ? "1.09" : version;

				string _fileName = "LME-EV3_Firmware_" + m_version + "_Global.bin";

				byte[] firmWareImg;

				// Dev machine
				if (ReadFWFromFile(@"ev3programming_Data\StreamingAssets\LocalServices\Firmware\" + _fileName , out firmWareImg))
				{
				}
				// deploy machine
				else if (ReadFWFromFile(@"EV3_Data\StreamingAssets\LocalServices\Firmware\" + _fileName, out firmWareImg))
				{
				}
				// web download
				else
				{
					Logger.D(ctx, tag, "[USB.Connection.ContinueInState_INTERNET_DOWNLOAD][GetLatestAvailableFirmware] Reading from web URL =  " + URL);
					// DownloadData throws on network or HTTP failure;
					// ContinueInState_INTERNET_DOWNLOAD catches that and moves to ERROR.
					using (System.Net.WebClient client = new System.Net.WebClient())
						firmWareImg = client.DownloadData(URL);
				}
				return (firmWareImg);
			}

			private int ContinueInState_INTERNET_DOWNLOAD()
			{
				if (!IsConnected)
					GotoErrorState();
				try
				{
					_firmwareBytes = GetLatestAvailableFirmware(_firmwareURL, _latestFirmwareVersion);

					Logger.D(ctx, tag, "[USB.Connection.ContinueInState_INTERNET_DOWNLOAD] Firmware Size =  " + _firmwareBytes.Length + " bytes");

					// Moves the baseline past the download share, so the later phases count their
					// progress from there.
					_percentageBaseline += (int)FWPercentages.DOWNLOAD_FW_FROM_INTERNET;
					GotoNextState();
				}
				catch(Exception e)
				{
					Logger.D(ctx, tag, "[USB.Connection.ContinueInState_INTERNET_DOWNLOAD] Exception Caught: " + e.ToString());
					GotoErrorState();
				}

				return _defaultWaitInMs;
			}

			private int ContinueInState_PREPARE_SET_TO_FUM()
			{
				if (!IsConnected)
					GotoErrorState();

				_isPendingCall = false;
				StopWatchStart();
				_tryCount = 0;
				GotoNextState();
				return _defaultWaitInMs;
			}
			/// <summary>
			/// Returns 100 ms in every case, so this state is polled every 100 ms. Outside the one
			/// brick state that advances at once, the update-mode command is resent every 3 s; once
			/// the try count passes 5 the upgrade fails. The command is SystemNoReply, so WriteRead
			/// only writes and does not read.
			/// </summary>
			private int ContinueInState_SET_TO_FUM()
			{
				if (_brickState == (int)EV3ConnectionStates.IN_PID_MODE_NOT_SET_TO_FUM)
				{
					if (!IsConnected)
						GotoErrorState();

					GotoNextState();
				}
				else
				{
					if (StopWathcElapsedTimeInMS() > 3000)
					{
						StopWatchStart();
						_tryCount++;
						_isPendingCall = false;
					}
					if (_tryCount > 5)
					{
						Logger.D(ctx, tag, "[USB.Connection.ContinueInState_SET_TO_FUM] tried to many times");
						GotoErrorState();
						return _defaultWaitInMs;
					}
					if (_isPendingCall == false)
					{
						if (!IsConnected)
							GotoErrorState();

						_isPendingCall = true;

						Logger.D(ctx, tag, "[USB.Connection.ContinueInState_SET_TO_FUM] Sending FUM message");

						// Packets are built in 1024-byte buffers: bytes 0 and 1 carry the length
						// little-endian, byte 4 the command type and byte 5 the opcode.
						var send_bytes = new byte[1024];
						send_bytes[0] = 0x04; send_bytes[4] = (byte)CommandType.SystemNoReply; send_bytes[5] = (byte)SystemCommand.EnterFirmwareUpdate;
						WriteReadSpecial(send_bytes);
					}
				}
				return 100;
			}


			/// <summary>
			/// The 2 s wait before the erase is sent is the only delay this state adds.
			/// </summary>
			private int ContinueInState_PREPARE_ERASE_CHIP_SEND()
			{
				if (!IsConnected)
					GotoErrorState();
				_isPendingCall = false;
				_receivedFUMData = null;
				GotoNextState();
				return 2000;
			}

			private int ContinueInState_ERASE_CHIP_SEND()
			{
				if (!IsConnected)
					GotoErrorState();
				if (_isPendingCall == false)
				{
					_isPendingCall = true;
					Logger.D(ctx, tag, "[USB.Connection.ContinueInState_ERASE_CHIP_SEND] Sending ERASE_CHIP message");

					var send_bytes = new byte[1024];
					send_bytes[0] = 0x04; send_bytes[4] = (byte)CommandType.SystemWithReply; send_bytes[5] = (byte)RecoveryCommand.ChipErase;
					// Run on a task because the read may block for up to 3 min; the receive state
					// polls _receivedFUMData meanwhile.
					Task.Run(() => WriteReadSpecialLongLastingCall(send_bytes));
					StopWatchStart();
				}
				GotoNextState();

				return 1000;
			}

			/// <summary>
			/// Polled every 1000 ms. Example: 27500 ms after the erase was sent, progress is the
			/// baseline plus half the ERASE_CHIP share, rounded down; after 55 s it stays put until
			/// the reply.
			/// </summary>
			private int ContinueInState_ERASE_CHIP_RECEIVE()
			{
				// 55 sec to erase chip, progress is estimated over that time
				// Giving margin we wait until 165 sec is up

				if (!IsConnected)
					GotoErrorState();

				long ms = StopWathcElapsedTimeInMS();
				// Update UI
				if (ms < 55000)
				{
					_percentage = (int)(_percentageBaseline + (ms * (int)FWPercentages.ERASE_CHIP / 55000));
				}
				if (_receivedFUMData != null)
				{
					Logger.D(ctx, tag, "[USB.Connection.ContinueInState_ERASE_CHIP_RECEIVE] - answer received");
					GotoNextState();
					return _defaultWaitInMs;
				}
				// Do not receive data in approx. 3 minutes, something wrong
				else if (ms > 165000)
				{
					Logger.D(ctx, tag, "[USB.Connection.ContinueInState_ERASE_CHIP_RECEIVE] - no answer received - timed out after approx. 3 min");
					GotoErrorState();
				}
				return 1000;
			}

			private int ContinueInState_BEGIN_DOWNLOAD_PREPARE()
			{
				Logger.D(ctx, tag, "[USB.Connection.ContinueInState_BEGIN_DOWNLOAD_PREPARE]");

				if (!IsConnected)
					GotoErrorState();

				_isPendingCall = false;
				_receivedFUMData = null;
				// Only here, after the erase has answered, does the baseline move past the erase
				// share.
				_percentageBaseline += (int)FWPercentages.ERASE_CHIP;

				_tryCount = 0;
				StopWatchStart();
				GotoNextState();

				return _defaultWaitInMs;
			}

			/// <summary>
			/// Sent synchronously with the 1 s read, so by the time BEGIN_DOWNLOAD_RECEIVE runs the
			/// read has already finished or timed out.
			/// </summary>
			private int ContinueInState_BEGIN_DOWNLOAD_SEND()
			{
				if (!IsConnected)
					GotoErrorState();

				if (_isPendingCall == false)
				{
					Logger.D(ctx, tag, "[USB.Connection.ContinueInState_BEGIN_DOWNLOAD_SEND]");
					_isPendingCall = true;
					byte[] send_bytes = new byte[1024];
					send_bytes[0] = 0x0C; send_bytes[4] = (byte)CommandType.SystemWithReply; send_bytes[5] = (byte)RecoveryCommand.BeginDownload;
					send_bytes[12] = 0xFA;
					WriteReadSpecial(send_bytes);
					StopWatchStart();
				}

				GotoNextState();
				return 100;
			}

			/// <summary>
			/// Waits 3 s for a reply before going back to the send state. The count is read before
			/// it is incremented, so retries happen while it is 0 to 5 and the seventh timeout
			/// leads to ERROR.
			/// </summary>
			private int ContinueInState_BEGIN_DOWNLOAD_RECEIVE()
			{
				if (!IsConnected)
					GotoErrorState();

				if (_receivedFUMData != null)
				{
					Logger.D(ctx, tag, "[USB.Connection.ContinueInState_BEGIN_DOWNLOAD_RECEIVE] - answer received");
					GotoNextState();
					return _defaultWaitInMs;
				}
				else if (StopWathcElapsedTimeInMS() > 3000)
				{
					if (_tryCount++ > 5)
					{
						Logger.D(ctx, tag, "[USB.Connection.ContinueInState_BEGIN_DOWNLOAD_RECEIVE] - Tried 5 times but failed");
						GotoErrorState();
					}
					else
					{
						Logger.D(ctx, tag, "[USB.Connection.ContinueInState_BEGIN_DOWNLOAD_RECEIVE] - Retry " + _tryCount);
						StopWatchStart();
						GotoPrevState();
					}
					_isPendingCall = false;
				}
				return 100;
			}


			// Thanks to 
			// http://www.w3.org/TR/PNG/
			// Search in CRC
			private uint[] InitializeCRCTable(uint polynomial)
			{
				// Builds the 256-entry lookup table: each byte value is shifted right 8 times,
				// XORing the polynomial whenever the bit shifted out is 1.
				uint[] table = new uint[256];
				uint tmp;

				for (int i = 0; i < 256; i++)
				{
					tmp = (uint)i;
					for (int by = 8; by > 0; by--)
					{
						if ((tmp & 1) == 1)
						{
							tmp = ((tmp >> 1) ^ polynomial);
						}
						else
						{
							tmp >>= 1;
						}
					}
					table[i] = tmp;
				}
				return (table);
			}

			/// <summary>
			/// Sets up the chunked download: counters cover the whole image, the CRC starts at 0,
			/// and the reusable packet buffer is preset for full 1018-byte chunks (length 0x03FE =
			/// 1022 = 1018 data bytes + 4).
			/// </summary>
			private int ContinueInState_DOWNLOAD_PREPARE()
			{
				// Restarts the remaining-size logging at a value above the first possible quotient
				// in DOWNLOAD_CHUNK_SEND.
				_lastDivTest = 17;

				_isPendingCall = false;
				_receivedFUMData = null;
				_imageSize = _firmwareBytes.Length;
				_bytesDownloaded = 0;
				_bytesRemaining = _imageSize;
				_crc = 0;
				_progressBarChunkSize = (_imageSize / 1018) / 55;
				_processedChunks = 0;
				_bytes_DL = new byte[1024];
				_bytes_DL[0] = 0xFE; _bytes_DL[1] = 0x03; _bytes_DL[2] = 0x01;
				_bytes_DL[4] = (byte)CommandType.SystemWithReply; _bytes_DL[5] = (byte)RecoveryCommand.DownloadData;
				// The table must exist before the first CalcCRC call in DOWNLOAD_CHUNK_SEND.
				_crcTable = InitializeCRCTable(_crc32Ieee);

				GotoNextState();
				return (_defaultWaitInMs);
			}

			/*
			* calculate a CRC checksum
			* using the 0xEDB88320 polynom CRC algorithm
			*/
			private uint CalcCRC(byte[] buffer, uint crc)
			{
				int len;
				len = buffer.Length;
				// The inversion on entry and exit lets the result of one chunk be passed in for
				// the next, so the whole image gets one running CRC; the first chunk starts from
				// 0, which becomes an all-ones register.
				crc = ~crc;
				for (int i = 0; i < len; i++)
				{
					// find index into crc32 table
					uint index = ((crc ^ buffer[i]) & 255);
					// lookup
					crc = (crc >> 8) ^ _crcTable[index];
				}
				return ~crc;
			}

			/// <summary>
			/// Sends one chunk per visit while no reply is pending, then moves to
			/// DOWNLOAD_CHUNK_RECEIVE, which comes back here for the next chunk.
			/// </summary>
			private int ContinueInState_DOWNLOAD_CHUNK_SEND()
			{
				if (!IsConnected)
					GotoErrorState();

				// Send one packet
				if (_isPendingCall == false)
				{
					_receivedFUMData = null;
					byte[] send_bytes;

					// Copy packet
					if (_bytesRemaining < 1018)
					{
						// last
						send_bytes = new byte[_bytesRemaining];
						System.Array.Copy(_firmwareBytes, _bytesDownloaded,
										send_bytes, 0, _bytesRemaining);
						// Length of the rest: counter, type, opcode and the remaining bytes
						_bytes_DL[0] = (byte)(_bytesRemaining + 4);
						// Example: 500 bytes left gives a length of 504, so byte 0 becomes 0xF8
						// and byte 1 becomes 0x01; full chunks keep the preset length.
						_bytes_DL[1] = (byte)((_bytesRemaining + 4) >> 8);
					}
					else
					{
						send_bytes = new byte[1018];
						System.Array.Copy(_firmwareBytes, _bytesDownloaded,
										  send_bytes, 0, 1018);
					}

					_bytes_DL.Fill<byte>(0, 6);
					// Byte 2 is the packet counter, raised once per chunk from its preset value.
					_bytes_DL[2]++; // ++count

					// Data starts after the 6-byte header, so a full chunk fills the 1024-byte
					// buffer exactly.
					System.Array.Copy(send_bytes, 0, _bytes_DL, 6, send_bytes.Length);

					// Kept per chunk; after the last chunk the running value becomes
					// _expectedChecksum for GET_CHECKSUM_RECEIVE.
					_crc = CalcCRC(send_bytes, _crc);

					_isPendingCall = true;
					// The buffer is reused for the next chunk only after its reply has arrived,
					// since the state comes back here only from DOWNLOAD_CHUNK_RECEIVE.
					Task.Run(() => WriteReadSpecial(_bytes_DL));
					StopWatchStart();

					if (_bytesRemaining < 1018)
					{
						_bytesDownloaded += _bytesRemaining;

						// Save expectedChecksum
						_expectedChecksum = _crc;
					}
					else
						_bytesDownloaded += 1018;
					_bytesRemaining = _imageSize - _bytesDownloaded;

					// Logs each time the remaining size drops below another multiple of 16,000,000
					// bytes; example: 20,000,000 remaining gives 1 and logs, and the next log
					// happens below 16,000,000.
					long _currDiv = _bytesRemaining / 16000000;
					if (_currDiv < _lastDivTest)
					{
						_lastDivTest = _currDiv;
						Logger.D(ctx, tag, "[USB.Connection.ContinueInState_DOWNLOAD_CHUNK_SEND] - " +
							"Downloaded=" + _bytesDownloaded + " Remaining=" + _bytesRemaining);
					}

					GotoNextState();
				}

				return _defaultWaitInMs;
			}

			long _lastDivTest = 17;

			/// <summary>
			/// Polled without delay; a reply raises progress and loops back to send the next chunk,
			/// or moves on after the last one, and no reply within 10 s of the send fails the
			/// upgrade.
			/// </summary>
			private int ContinueInState_DOWNLOAD_CHUNK_RECEIVE()
			{
				if (!IsConnected)
					GotoErrorState();

				// ms to complete for every isPendingCall
				long chunkTime = StopWathcElapsedTimeInMS();
				if (_receivedFUMData != null)
				{
					// Example: with half the image sent, progress is the baseline plus half the
					// UPLOAD_TO_BRICK share; the product is computed in long before dividing.
					_percentage = _percentageBaseline + (int)(((int)FWPercentages.UPLOAD_TO_BRICK * _bytesDownloaded) / _imageSize);

					if (_bytesRemaining > 0)
					{
						_processedChunks++;
						_isPendingCall = false;
						GotoPrevState();
					}
					else
					{
						GotoNextState();
						// all media download completed
					}
				}
				// Do not receive data in 10 sec, something wrong
				else if (chunkTime > (10 * 1000)) // 10 sec
				{
					Logger.D(ctx, tag, "[USB.Connection.ContinueInState_DOWNLOAD_CHUNK_RECEIVE] - no answer received - timed out after 10 sec.");
					GotoErrorState();
				}

				return _defaultWaitInMs;
			}

			/// <summary>
			/// Builds the checksum request once so resends reuse it, and moves the baseline past
			/// the upload share.
			/// </summary>
			private int ContinueInState_GET_CHECKSUM_PREPARE()
			{
				_isPendingCall = false;
				_bytes_checkSum = new byte[1024];
				_bytes_checkSum[0] = 0x0C; _bytes_checkSum[4] = (byte)CommandType.SystemWithReply; _bytes_checkSum[5] = (byte)RecoveryCommand.GetChecksum;
				_bytes_checkSum[12] = 0xFA;
				_tryCount = 0;
				StopWatchStart();
				_receivedFUMData = null;
				_percentageBaseline += (int)FWPercentages.UPLOAD_TO_BRICK;

				GotoNextState();
				return _defaultWaitInMs;
			}

			/// <summary>
			/// The first visit always sends; later visits resend once no request is pending, which
			/// a 30 s timeout forces. The sixth send attempt leads to ERROR.
			/// </summary>
			private int ContinueInState_GET_CHECKSUM_SEND()
			{
				if (!IsConnected)
					GotoErrorState();

				if (StopWathcElapsedTimeInMS() > 30 * 1000)
				{
					// Timed out
					_isPendingCall = false;
				}

				if (_tryCount == 0 || (!_isPendingCall))
				{
					Logger.D(ctx, tag, "[USB.Connection.ContinueInState_GET_CHECKSUM_SEND] #" + _tryCount + " time elapsed = " + StopWathcElapsedTimeInMS() + " ms");

					_tryCount++;
					if (_tryCount > 5)
						GotoErrorState();
					else
					{
						StopWatchStart();
						_isPendingCall = true;
						Logger.D(ctx, tag, "[USB.Connection.ContinueInState_GET_CHECKSUM_SEND] USB sending using Task");
						Task.Run(() => WriteReadSpecialLongLastingCall(_bytes_checkSum));

						GotoNextState();
					}
				}
				return _defaultWaitInMs;
			}


			/// <summary>
			/// Compares the brick's checksum with the CRC of all chunks sent; a mismatch fails the
			/// upgrade. Without an answer within 20 s it goes back to resend, up to 5 times.
			/// </summary>
			private int ContinueInState_GET_CHECKSUM_RECEIVE()
			{
				if (!IsConnected)
					GotoErrorState();
				if (_receivedFUMData != null)
				{
					Logger.D(ctx, tag, "[USB.Connection.ContinueInState_GET_CHECKSUM_RECEIVE] - answer received");
					long maxChecksumTimeInMs = 8000;
					long ms = StopWathcElapsedTimeInMS();

					// Update UI
					if (ms < maxChecksumTimeInMs)
					{
						// Updated only when the reply arrives, so progress moves once in
						// proportion to how long the checksum took, up to 8 s.
						_percentage = (int)(_percentageBaseline + (ms * (int)FWPercentages.GET_CHECKSUM / maxChecksumTimeInMs));
					}

					// The checksum is read as a little-endian 32-bit value starting at byte 7 of
					// the reply; a reply shorter than 11 bytes throws, which
					// ContinueFirmwareUpgrade turns into an UNABLE error.
					uint check = BitConverter.ToUInt32(_receivedFUMData, 7);

					if (_expectedChecksum == check)
					{
						Logger.D(ctx, tag, "[USB.Connection.ContinueInState_GET_CHECKSUM_RECEIVE] Checksum retrieval successful:  exp = " + _expectedChecksum + " rec =" + check);

						GotoNextState();
					}
					else
					{
						Logger.D(ctx, tag, "[USB.Connection.ContinueInState_GET_CHECKSUM_RECEIVE]  Checksum retrieval successful, but not the expected checksum: " + _expectedChecksum + " rec =" + check);
						GotoErrorState();
					}
				}
				// Do not receive data in 20 sec, something wrong
				else if (StopWathcElapsedTimeInMS() > (20 * 1000))
				{
					if (_tryCount < 5)
					{
						Logger.D(ctx, tag, "[USB.Connection.ContinueInState_GET_CHECKSUM_RECEIVE] Timed out, will try to resend " + _tryCount);
						_tryCount++;
						GotoPrevState();
					}
					else
					{
						Logger.D(ctx, tag, "[USB.Connection.ContinueInState_GET_CHECKSUM_RECEIVE] Timed out (again). we have failed misrable 5 times and been timed out on last try. Give up! " + _tryCount);
						GotoErrorState();
					}
				}
				return 1000;
			}


			/// <summary>
			/// Builds the start request once and resets the retry count and stopwatch for the send
			/// and receive states.
			/// </summary>
			private int ContinueInState_START_APPLICATION_PREPARE()
			{
				_isPendingCall = false;
				_bytes_startApp = new byte[1024];
				_bytes_startApp[0] = 0x04; _bytes_startApp[4] = (byte)CommandType.SystemWithReply; _bytes_startApp[5] = (byte)RecoveryCommand.StartApp;
				_receivedFUMData = null;
				_tryCount = 0;
				StopWatchStart();
				GotoNextState();
				return _defaultWaitInMs;
			}
			/// <summary>
			/// Sends on the first visit or when 10 s have passed since the last send. The send
			/// blocks for up to 3 min on the read, and the state then always moves on to
			/// START_APPLICATION_RECEIVE.
			/// </summary>
			private int ContinueInState_START_APPLICATION_SEND()
			{
				if (!IsConnected)
					GotoErrorState();

				Logger.D(ctx, tag, "[USB.Connection.ContinueInState_START_APPLICATION_SEND]");

				if (_tryCount == 0 || (StopWathcElapsedTimeInMS() > 10 * 1000))
				{
					_isPendingCall = false;
				}

				if (_isPendingCall == false)
				{
					_tryCount++;
					StopWatchStart();
					try
					{
						WriteReadSpecialLongLastingCall(_bytes_startApp);
					}
					catch (IOException)
					{
						GotoDoneState();
						Logger.D(ctx, tag, "[USB.Connection.ContinueInState_START_APPLICATION_SEND]  Got Disconnected, most likely Restarting app on brick ....");
					}
				}

				GotoNextState();
				return _defaultWaitInMs;
			}

			/// <summary>
			/// Any reply, including the empty one Read passes on after a disconnect, counts as
			/// success; otherwise it goes back to send, up to 5 times.
			/// </summary>
			private int ContinueInState_START_APPLICATION_RECEIVE()
			{
				Logger.D(ctx, tag, "[USB.Connection.ContinueInState_START_APPLICATION_RECEIVE]");

				if (_receivedFUMData != null)
				{

					GotoDoneState();
					Logger.D(ctx, tag, "[USB.Connection.ContinueInState_START_APPLICATION_RECEIVE]  Starting App on EV3 Brick ....");
				}
				else if (_tryCount < 5)
				{
					Logger.D(ctx, tag, "[USB.Connection.ContinueInState_START_APPLICATION_RECEIVE] Timed out, will try to resend " + _tryCount);
					_tryCount++;
					GotoPrevState();
				}
				else
				{
					Logger.D(ctx, tag, "[USB.Connection.ContinueInState_START_APPLICATION_RECEIVE] Timed out (again). we have failed misrable 5 times and been timed out on last try. Give up! " + _tryCount);
					GotoErrorState();
				}
				return _defaultWaitInMs;
			}

			/// <summary>
			/// Sets progress to 100 so the check in ContinueFirmwareUpgrade reports completion on
			/// this pass.
			/// </summary>
			private int ContinueInState_DONE()
			{
				Logger.D(ctx, tag, "[USB.Connection.ContinueInState_DONE] We are done!");
				_percentageLastSent = 99; // to send the true 100% percentage in while loop
				_percentage = 100;
				return _defaultWaitInMs;
			}

			private int ContinueInState_ERROR()
			{
				return _defaultWaitInMs;
			}

			private UsbCommunication _usb_client;

			/// <summary>
			/// The client is stored before ConnectAsync completes, so IsConnected is already true
			/// while connecting; on failure the client is dropped and the error is only logged.
			/// </summary>
			public async void ConnectDevice()
			{
				try
				{
					Logger.D(ctx, tag, "[USB.Connection] USB Connect Device");
					var logAdapter = new Usb_Client_LoggerAdapter();
					_usb_client = new UsbCommunication(OnLowLevelReadError, logAdapter);
					_usb_client.ReportReceived += UsbConnection_ReportReceived;
					await _usb_client.ConnectAsync();
				}
				catch (Exception e)
				{
					_usb_client = null;
					Logger.D(ctx, tag, "[ConnectDevice] failed " + e.ToString());
				}
			}

			void OnLowLevelReadError(string msg)
			{
			}
			/// <summary>
			/// Guards the single slot that UsbConnection_ReportReceived fills and Read empties; a
			/// newer report overwrites one that was not read yet.
			/// </summary>
			object recDataLock = new object();
			private byte[] recData;
			private void onInternalRecievedData(byte[] data)
			{

				lock (recDataLock)
				{
					recData = data;
				}
			}

			/// <summary>
			/// The integrity check only logs; the report is stored either way.
			/// </summary>
			private void UsbConnection_ReportReceived(object sender, Lego.Ev3.Core.ReportReceivedEventArgs e)
			{
				DataIntegrityCheck(e.Report);
				onInternalRecievedData(e.Report);
			}

			/// <summary>
			/// Drops the client, which ends any Read loop on its next pass, then tells subscribers;
			/// during an upgrade that is OnFUMDeviceDisconnected.
			/// </summary>
			public void DisconnectDevice()
			{
				try
				{
					Logger.D(ctx, tag, "[DisconnectDevice]");
					if (_usb_client != null)
					{
						try
						{
							_usb_client?.Disconnect();
						}
						catch { }
						// Release device for another application, this sometimes fails
						_usb_client = null;
					}
					if (_onDeviceDisconnected != null)
					{
						Logger.D(ctx, tag, "[DisconnectDevice] Informing observers: " + _onDeviceDisconnected?.ToString());
						_onDeviceDisconnected?.Invoke();
					}
					else
						Logger.D(ctx, tag, "[DisconnectDevice] Informing observers: Cannot be done. Callback is NULL");
				}
				catch (Exception e)
				{
					Logger.E(ctx, tag, "[DisconnectDevice] Exception caught: " + e.ToString());
                }
			}

			// Check that it is the real "connection"
			public bool IsConnected {
				// Only checks that a client object exists, not that the device answers.
				get {
					if (_usb_client == null) return false;
					return true;
				}
			}

            /// <summary>
            /// Write errors are treated as a disconnect, so they also reach the upgrade's
            /// disconnect handler.
            /// </summary>
            private async void WriteAsync(byte[] cmd)
            {
				if (_usb_client == null) return;
                try
                {
                    await _usb_client.WriteAsync(cmd);
                }
                catch (Exception e)
                {
                    Logger.E(ctx, tag, "[WriteAsync] failed (Will disconnect)" + e.ToString());
					// Communication error can be regarded as a disconnection
					DisconnectDevice();
                }
            }

            private void Write(byte[] cmd)
			{
				if (_usb_client == null) return;
				try
				{
					_usb_client.Write(cmd);
				}
				catch (Exception e)
				{
					Logger.E(ctx, tag, "[Write] failed (Will disconnect)" + e.ToString());
					// Communication error can be regarded as a disconnection
					DisconnectDevice();
				}
			}

			/// <summary>
			/// Bytes 0 and 1 hold the size little-endian, counting everything after them. Example:
			/// a 7-byte report passes when byte 0 is 5 and byte 1 is 0.
			/// </summary>
			private bool DataIntegrityCheck(byte[] dataFromBrick)
			{
				if (dataFromBrick == null || dataFromBrick.Length < 3)
				{
					Logger.E(ctx, tag, "[DataIntegrityCheck] Failure");
					return false;
				}

				ushort expectedResultingSize = (ushort)(dataFromBrick[0] | (dataFromBrick[1] << 8));
				if (dataFromBrick.Length - 2 != expectedResultingSize)
				{
					Logger.E(ctx, tag, "[DataIntegrityCheck] Failure - size wrong. Should have been " + expectedResultingSize + " but is " + (dataFromBrick.Length - 2));
					return false;
				}

				return true;
			}

			private int GetMaxWaitTimeInMS(ReadWaitType expectedCallTime)
			{
				int maxWaitInMs = 0;
				switch (expectedCallTime)
				{
					case ReadWaitType.FastCall:			maxWaitInMs = 1 * 1000;
						break;
					case ReadWaitType.LongLastingCall:	maxWaitInMs = 3 * 60 * 1000;
						break;
				}
				return maxWaitInMs;
			}

			int _readCount;
			/// <summary>
			/// Polls the receive slot every 10 ms: 100 passes for FastCall, about 1 s, and 18000
			/// for LongLastingCall, about 3 min. It returns false on timeout, and when the client
			/// disappears it delivers an empty array so waiting receive states see an answer.
			/// </summary>
			private bool Read(ReadWaitType expectedCallTime = ReadWaitType.FastCall, OnRecievedData shadowingReceivedCallback = null)
			{
				if (_usb_client == null) return false;

				bool receivedSomething = false;
				byte[] receivedFromTheBrick = null;
				int maxWaitInMs = GetMaxWaitTimeInMS(expectedCallTime);

				int n;
				for (n = 0; n < (maxWaitInMs / 10); n++)
				{
					// Added to break the lock if disconnected 
					if (_usb_client == null)
					{
						Logger.E(ctx, tag, "[Read] usb_client detected to NULL, will bail Read " + _readCount++);
						byte[] data = new byte[0];
						if (shadowingReceivedCallback != null)
						{
							shadowingReceivedCallback.Invoke(data);
						}
						else
						{
							_onRecievedData.Invoke(data);
						}
						return false;
					}

					lock (recDataLock)
					{
						if (recData != null)
						{
							receivedFromTheBrick = recData;
							recData = null;
							receivedSomething = true;
							break;
						}
					}
					System.Threading.Thread.Sleep(10);
				}
				if (receivedSomething)
				{
					if (shadowingReceivedCallback != null)
					{
						shadowingReceivedCallback(receivedFromTheBrick);
					}
					else
					{
						_onRecievedData(receivedFromTheBrick);
					}
					return true;
				}
				Logger.E(ctx, tag, "[Read] Timeout " + _readCount++);
				return false;
			}

			/// <summary>
			/// Byte 4 holds the command type; commands shorter than 5 bytes and the two no-reply
			/// types get no read.
			/// </summary>
			private bool IsReplyExpected(byte[] cmd)
			{
				if (cmd.Length < 5) return false;

				int type = cmd[4];
				if (type == (int)CommandType.DirectNoReply || type == (int)CommandType.SystemNoReply)
				{
					return false;
				}
				return true;
			}

			/// <summary>
			/// Blocks the calling thread for the write and, if a reply is expected, for the whole
			/// Read wait.
			/// </summary>
			public void WriteRead(byte[] cmd, ReadWaitType expectedCallTime = ReadWaitType.FastCall, OnRecievedData shadowingReceivedCallback = null)
			{
				if (_usb_client == null) return;
				Write(cmd);

				if (IsReplyExpected(cmd))
				{
					// Added to break the lock if disconnected 
					if (_usb_client == null) return;

					// Special handling (Major design issue here)
					Read(expectedCallTime, shadowingReceivedCallback);
				}
			}

		}

		// class specialy for the eV3 desktop usb layer logging
		class Usb_Client_LoggerAdapter : Lego.Ev3.Desktop.ILog
		{
			/// <summary>
			/// Lets the USB library log through Logger under its own tag: Debug goes to Logger.D
			/// and Error to Logger.E.
			/// </summary>
			const string tag = "USB.Connection.usb_client";
			const int ctx = (int)(LoggerContext.USB | LoggerContext.LowLevel);
			public void Debug(string msg)
			{
				Logger.D(ctx, tag, msg);
			}

			public void Error(string msg)
			{
				Logger.E(ctx, tag, msg);
			}
		}
	}
}
