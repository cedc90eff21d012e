using System;
using System.Collections.Generic;

namespace VelteVia
{
    /// <summary>
    /// One message left on a terminal for each card of a group.
    /// </summary>
    public class clsGroupMessage
    {
        public String Message;
        public List<long> CardIDs = new List<long>();
    }
}
