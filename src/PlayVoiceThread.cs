/*
 * Pairs a thread with an IP address string and has no behaviour of its own.
 */
using System.Threading;

namespace MobilePhoneSpeaker
{
    public class PlayVoiceThread
    {
        public Thread thread;
        public string IPaddress;      
    }
}
