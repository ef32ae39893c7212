using SLC1_N;

namespace PluginManager
{
    /// <summary>
    /// The MES log: the same kind of line as mxlLog, into Log/MES_yyyy-MM-dd.log.
    /// </summary>
    public class selnoviaLog
    {
        public static readonly selnoviaLog Instance = new selnoviaLog();

        public void MESDebug(string message)
        {
            mxlLog.Write("MES_", "DEBUG", message);
        }
    }
}
