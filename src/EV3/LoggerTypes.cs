/*
 * Declares severity levels ordered from verbose (0) to fatal (5), bit-flag contexts that can be
 * OR-ed into a mask, and the minimal sink interface that receives each message with its level.
 */
namespace EV3 {
	public enum LoggerLevel {
		LoggerLevelVerbose = 0,
		LoggerLevelDebug = 1,
		LoggerLevelInfo = 2,
		LoggerLevelWarn = 3,
		LoggerLevelError = 4,
		LoggerLevelFatal = 5
	}

	public enum LoggerContext {
		App = (1 << 0),
		Interface = (1 << 1),
		Manager = (1 << 2),
		LowLevel = (1 << 3),
		Bluetooth = (1 << 4),
		USB = (1 << 5),

		/// <summary>
		/// Uses only the upper byte, so it overlaps none of the single-bit contexts above.
		/// </summary>
		Test = 0xFF00,

		All = 0xFFFF
	}

	// Interface definition
	namespace Interfaces {
		// the bare-bone interface
		public interface ILogWriter {
			void WriteMessage(string message, LoggerLevel level);
		}
	}
}
