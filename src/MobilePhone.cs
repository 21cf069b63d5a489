/*
 * Holds the two download locations for the Android companion app: a direct package link and a
 * Google Play listing.
 */
namespace MobilePhoneSpeaker
{
    class MobilePhone
    {
        public const string androidVersionLocalUrl = "http://downloads.example/download/apk/mspeaker.apk";
        public const string androidVersionGooglePlayUrl = "https://play.google.com/store/apps/details?id=com.quadenex.mobilespeaker";
    }
}
