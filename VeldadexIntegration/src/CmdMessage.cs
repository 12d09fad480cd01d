using System;

namespace Veldadex.Integration
{
    public class CmdMessage
    {
        private object _params;

        public CmdMessage()
        {
            // A new message stays valid for one hour from local creation time.
            Expires = DateTime.Now.AddHours(1);
        }

        public object Params
        {
            get => _params;
            set
            {
                _params = value;
                // Setting Params also sets MessageType to the value's full type name; a null value
                // leaves MessageType as it is.
                MessageType = _params?.GetType().FullName ?? MessageType;
            }
        }

        public string MessageType { get; set; }
        public DateTime Expires { get; set; }

        public int Station { get; set; }
        public int Tag { get; set; }

        public bool IsExpired => Expires.CompareTo(DateTime.Now) < 0;
    }
}
