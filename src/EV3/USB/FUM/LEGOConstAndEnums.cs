/*
 * Maps the brick protocol's byte codes to names: command-type bytes, system file-transfer opcodes,
 * file-handling status replies, UI read and write subcodes, and recovery-mode commands for the
 * firmware update. The values are fixed wire codes and must not be renumbered.
 */
namespace EV3.USB.FUM
{
	enum InfoCommand
	{
		/// <summary>
		/// The codes are not contiguous, so no member can be derived from another by offset.
		/// </summary>
		ObjectStop = 0x00, ObjectStart = 0x04, GetStatus = 0x16, GetSpeed = 0x17
	};

	// FILE SYSTED OPCODES DEFINATIONS
	enum SystemCommand
	{
		/// <summary>
		/// The codes run from 0x92 to 0xA0 with gaps at 0x9B, 0x9D and 0x9E.
		/// </summary>
		IllegalCommand = 0x00, FileDownloadHeader = 0x92, FileDownloadBlock = 0x93,
		BeginUpload = 0x94, ContinueUpload = 0x95,
		BeginGetFile = 0x96, ContinueGetFile = 0x97,
		CloseHandle = 0x98, ListFiles = 0x99,
		ContinueListFiles = 0x9A, DeleteFile = 0x9C,
		BluetoothPin = 0x9F, EnterFirmwareUpdate = 0xA0
	};

	/// <summary>
	/// The codes run from 0 to 10 with no gaps, and Success is 0.
	/// </summary>
	enum FileHandlingStatus
	{
		Success = 0,
		UnknownHandle = 1,
		HandleNotReady = 2,
		CorruptFile = 3,
		NoHandlesAvailable = 4,
		NoPermission = 5,
		IllegalPath = 6,
		FileExits = 7,
		EndOfFile = 8,
		SizeError = 9,
		UnknownError = 10
	};

	/// <summary>
	/// The reply forms are 0x00 and 0x01, and adding 0x80 gives the no-reply forms. Responses take
	/// 0x02 to 0x05, with even values for direct and odd values for system.
	/// </summary>
	enum CommandType
	{
		DirectWithReply = 0x00, SystemWithReply = 0x01, DirectCommandResponse = 0x02,
		SystemCommandResponse = 0x03, DirectCommandResponseError = 0x04,
		SystemCommandResponseError = 0x05, DirectNoReply = 0x80,
		SystemNoReply = 0x81
	};

	enum UIReadCommand
	{
		/// <summary>
		/// The byte cast applies to this constant only; the enum's underlying type is still int.
		/// </summary>
		StyleCopZero = (byte)0x00, GetVBattery = 0x01, GetIBattery = 0x02, GetOSVersion = 0x03,
		GetEvent = 0x04, GetTBattery = 0x06, GetIMotor = 0x07, GetString = 0x08,
		GetHWVersion = 0x09, GetFWVersion = 0x0A, GetFWBuild = 0x0B, GetOSBuild = 0x0C,
		GetAddress = 0x0D, GetCode = 0x0E, Key = 0x0F, Button0 = 0x10, Button1 = 0x11,
		Button2 = 0x12, Button3 = 0x13, Button4 = 0x14, TextBoxRead = 0x15,
		GetVersion = 0x1A, GetPower = 0x1D, GetSDCardPresent = 0x1E, GetUsbStickPresent = 0x1F
	};

	/// <summary>
	/// Several codes match UIReadCommand values (0x08, 0x0D, 0x0E, 0x1A, 0x1D), so a raw value
	/// alone does not tell which enum it belongs to.
	/// </summary>
	enum UiWriteCommand
	{
		Invalid = 0x00, PutString = 0x08, Value8 = 0x09, Value16 = 0x0A, Value32 = 0x0B,
		ValueF = 0x0C, Address = 0x0D, Code = 0x0E, DownloadEnd = 0x0F, SetTestPin = 0x18,
		InitRun = 0x19, Version = 0x1a, Led = 0x1b, Power = 0x1d, GraphSample = 0x1e,
		Terminal = 0x1F
	};

	enum RecoveryCommand
	{
		/// <summary>
		/// Every member except None lies in 0xF0 to 0xF6.
		/// </summary>
		None = 0x00, BeginDownloadWithErase = 0xF0, BeginDownload = 0xF1, DownloadData = 0xF2,
		ChipErase = 0xF3, StartApp = 0xF4, GetChecksum = 0xF5, GetVersion = 0xF6
	};
}
