using System;

namespace VelteVia
{
    /// <summary>
    /// A user as a terminal holds one: the card that identifies the user and the name it shows.
    /// </summary>
    public class clsUserInfo
    {
        public long CardID;
        public String Name;
    }
}
