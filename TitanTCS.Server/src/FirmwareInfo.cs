/*
 * Holds product, version, date and time strings, each starting empty.
 */
namespace ASCOM.TitanTCS
{
    public class FirmwareInfo
    {
        public string Product = "", Version = "", Date = "", Time = "";
    }
}
