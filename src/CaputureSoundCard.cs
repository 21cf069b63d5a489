/*
 * Pairs a capture SoundCard with the phone IP it sends to, for lookup and stopping.
 */
using System.Net.Sockets;

namespace MobilePhoneSpeaker
{
    public class CaputureSoundCard
    {
        public SoundCard soundCard;
        public string IPaddress;
    }
}
