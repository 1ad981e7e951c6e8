/*
 * One reader found during enumeration, as listed to the page, with its address and product id.
 */
using System;

namespace FENLAFEN
{
    public class MTDeviceInformation
    {
        public String Id { get; set; }

        public String Name { get; set; }

        public String Address { get; set; }

        public UInt16 ProductId { get; set; }
    }
}
