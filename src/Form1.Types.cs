/*
 * Declares Form1's nested helper types: a flag-with-text pair, a pair of time strings, two
 * callback delegate shapes and a seven-member enum.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace SLC1_N
{
    public partial class Form1 : Form
    {
        public struct RtValue
        {
            public bool result { get; set; }
            public string data { get; set; }


            public RtValue(bool Result, string Data)
            {
                result = Result;
                data = Data;
            }
        }


        public struct TestTime
        {
            public string startTime { get; set; }
            public string stopTime { get; set; }

            public TestTime(string startTime, string stopTime)
            {
                this.startTime = startTime;
                this.stopTime = stopTime;
            }
        }

        public delegate void MySignalHandler(int msg, bool mode);

        /// <summary>
        /// Native code calls this delegate with the cdecl convention; the StringBuilder is
        /// marshalled as a writable character buffer.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int MESBackFunc(StringBuilder data);

        /// <summary>
        /// Members take implicit values in declared order, so start is 0 and standby is 6.
        /// </summary>
        public enum yiqi
        {
            start,
            rst,
            prepare,
            test,
            finish,
            writedate,
            standby
        }
    }
}
