/*
 * Reports whether the primary Bluetooth radio can be used. It returns false when there is no
 * primary radio or its mode is PowerOff, logging which case applies, and true for any other mode.
 */
using InTheHand.Net.Bluetooth;

namespace EV3.Bluetooth
{
    public class Radio
    {
        private const string tag = "BTRadio";
        private const int ctx = (int)(LoggerContext.Bluetooth | LoggerContext.LowLevel);

        public static bool IsRadioEnabled
        {
            get
            {
                var test_br = BluetoothRadio.PrimaryRadio;
                if (test_br == null)
                {
                    Logger.D(ctx, tag, @"[EV3.Bluetooth.Radio.IsRadioEnabled] No Radio!");
                    return false;
                }

                // Every mode other than PowerOff counts as enabled.
                var mode_ = test_br.Mode;
                if (mode_ == RadioMode.PowerOff)
                {
                    Logger.D(ctx, tag, @"[EV3.Bluetooth.Radio.IsRadioEnabled] Radio is powered off!");
                    return false;
                }

                return true;
            }
        }
    }
}
