/*
 * Capability flags reported by a service; a new instance, with every flag false, is the default.
 */
namespace FENLAFEN
{
    public class MTDeviceFeatures
    {
        public bool MSR { get; set; }

        public bool Contact { get; set; }

        public bool Contactless { get; set; }

        public bool MSRPowerSaver { get; set; }

        public bool BatteryBackedClock { get; set; }
    }
}
