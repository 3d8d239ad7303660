namespace ASCOM.TitanTCS
{
    /// <summary>
    /// The pipe between the server and its drivers, and the code the server sends first on it.
    /// </summary>
    public static class TitanPipe
    {
        public static string PipeName()
        {
            return "TitanTCS.Pipe";
        }

        public static string AuthCode()
        {
            return "TitanTCS.Auth";
        }
    }
}
