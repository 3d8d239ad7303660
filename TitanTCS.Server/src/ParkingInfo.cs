/*
 * Holds a named parking position in HA_sec and DEC_sec, zero and unnamed by default.
 */
namespace ASCOM.TitanTCS
{
    public class ParkingInfo
    {
        public int HA_sec, DEC_sec;
        public string Name;

        public ParkingInfo()
        {
            HA_sec = 0;
            DEC_sec = 0;
            Name = "";
        }
    }
}
