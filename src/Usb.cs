/*
 * A shared flag, set by Program and the tests before USB playback.
 */
namespace MobilePhoneSpeaker
{
    class Usb
    {
        public static bool readyOnCellPhone;
    }
}
