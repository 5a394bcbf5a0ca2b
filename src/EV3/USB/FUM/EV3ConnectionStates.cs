namespace EV3.USB.FUM
{
	/// <summary>
	/// Connection states as the firmware upgrade sees them: the USB product ID of the brick (5 in
	/// normal mode, 6 in firmware-update mode), and the error code sent to the host when the
	/// upgrade cannot go on.
	/// </summary>
	enum EV3ConnectionStates
	{
		UNABLE = -1,
		IN_PID_MODE_NOT_SET_TO_FUM = 6
	}
}
