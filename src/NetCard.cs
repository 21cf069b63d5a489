/*
 * Plain data holder for a network adapter's address, description and name; GetSendMsg reads only
 * Ipaddress from it.
 */
namespace MobilePhoneSpeaker
{
    class NetCard
    {
        private string _ipaddress;
        private string _desc;
        private string _name;
        public string Ipaddress
        {
            get { return _ipaddress; }
            set { _ipaddress = value; }
        }
        public string Desc
        {
            get { return _desc; }
            set { _desc = value; }
        }
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }
    }
}
