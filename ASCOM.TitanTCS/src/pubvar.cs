/*
 * Holds one shared static TcsInfo, set up through init.
 */
namespace ASCOM.TitanTCS
{
	internal class pubvar
	{
		public static TcsInfo info;

		public static void init()
		{ 
			info.Init();
		}
    }
}
