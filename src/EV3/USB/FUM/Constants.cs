/*
 * Holds constants for a firmware update: weights for each phase of progress, and the ordered
 * states of its step sequence, with most phases split into prepare, send and receive steps.
 */
using System.Security.Cryptography;

// LMS2012 Constants

namespace EV3.USB.FUM {
	/// <summary>
	/// The weights add up to 99: 1 + 4 + 18 + 70 + 6.
	/// </summary>
	internal enum FWPercentages {
		START = 1,
		DOWNLOAD_FW_FROM_INTERNET = 4,
		ERASE_CHIP = 18,
		UPLOAD_TO_BRICK = 70,
		GET_CHECKSUM = 6,
	}

	/// <summary>
	/// No explicit values are given, so each state's number is its position, from
	/// INTERNET_DOWNLOAD_PREPARE = 0 up to ERROR = 20.
	/// </summary>
	internal enum ContinueStates {
		INTERNET_DOWNLOAD_PREPARE,
		INTERNET_DOWNLOAD,
		PREPARE_SET_TO_FUM,
		SET_TO_FUM,
		PREPARE_ERASE_CHIP_SEND,
		ERASE_CHIP_SEND,
		ERASE_CHIP_RECEIVE,
		BEGIN_DOWNLOAD_PREPARE,
		BEGIN_DOWNLOAD_SEND,
		BEGIN_DOWNLOAD_RECEIVE,
		DOWNLOAD_PREPARE,
		DOWNLOAD_CHUNK_SEND,
		DOWNLOAD_CHUNK_RECEIVE,
		GET_CHECKSUM_PREPARE,
		GET_CHECKSUM_SEND,
		GET_CHECKSUM_RECEIVE,
		START_APPLICATION_PREPARE,
		START_APPLICATION_SEND,
		START_APPLICATION_RECEIVE,
		DONE,
		ERROR,
	}
}
