// Stand-in for the native audio output library, which can't be had here: there is no audio
// output to wake.
namespace Wonderboom_FW_update
{
    public static class WaveLib
    {
        public static void WakeOutAudio()
        {
        }
    }
}
