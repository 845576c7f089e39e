// Stand-in for the hardware pedalboard's driver (a device) for a pedalboard that is not attached: it
// reports Attached false and pedal levels of 0, shows no text, lights no LED and never calls back.
namespace TORVORIX.PedalboardDriver
{
    /// <summary>
    /// Called when a pedal is pressed, with the two words the pedalboard reports.
    /// </summary>
    public delegate void KeypressCallbackDelegate(int i1, int i2);

    public class PedalboardDriver
    {
        public bool Attached
        {
            get { return false; }
        }

        public void SetText(int line, int pos, string text)
        {
        }

        public void SetLEDStatus(byte leds)
        {
        }

        public void SetKeypressCallback(KeypressCallbackDelegate callback)
        {
        }

        public void GetPedalLevels(out int pedal1, out int pedal2)
        {
            pedal1 = 0;
            pedal2 = 0;
        }
    }
}
