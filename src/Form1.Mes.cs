/*
 * Wraps the two MES calls for a part: ruzhan checks a serial number in at a station through
 * MesStart, and chuzhan checks it out through MesEnd2 with the channel's test data. Both need hMes
 * to be nonzero; otherwise they show a message box and return false with an empty text. Each
 * passes a StringBuilder and its length by ref as the reply buffer, then parses the reply as a
 * JSON object. ruzhan stores the reply's G_CHECKFLOWID in the shared static G_CHECKFLOWID, while
 * chuzhan sends whatever checkFlowId it is given. Dispose releases the form's components.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PluginManager;
using SLC1_N.Helper;
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;

namespace SLC1_N
{
    public partial class Form1 : Form
    {
        #region MES

        /// <summary>
        /// Returns true only when MesStart returns 0 and the reply's H_MSG equals exactly "MES
        /// response:"; any other H_MSG, including an empty one, returns false with that text. When
        /// MesStart returns nonzero, the raw reply text is returned instead of H_MSG.
        /// </summary>
        public static (bool normal, string msg) ruzhan(string SN, string ActionName, string toolName)
        {
            // Reply buffer capacity, 1024 * 100 = 102400 characters; it is passed by ref so the
            // MES call can change it.
            int _len = 1024 * 100;
            StringBuilder _sInfo = new StringBuilder(_len);
            if (hMes != 0)
            {
                string sInfo = "";
                string sOut = "";
                string G_RET_DATA = "";
                string NeedLoad = "";
                selnoviaLog.Instance.MESDebug($"入站前 SN:{SN} - ActionName:{ActionName} - toolName:{toolName} - sInfo:{_sInfo} - InfoLen:{_len}");
                if (MesStart(hMes, SN, ActionName, toolName, _sInfo, ref _len) == 0)
                {
                    selnoviaLog.Instance.MESDebug($"入站 OK:{SN} - sInfo:{_sInfo.ToString()}");
                    // The reply is JSON whose DATA field is itself a JSON string, so it is parsed
                    // a second time. A missing DATA gives an empty string, which parses to null
                    // and is read as an empty object.
                    JObject jobject = (JObject)JsonConvert.DeserializeObject(_sInfo.ToString());
                    sInfo = jobject.GetValue("DATA") == null ? "" : jobject.GetValue("DATA").ToString();
                    JObject oAllData = (JObject)JsonConvert.DeserializeObject(sInfo) ?? new JObject();
                    string csn = oAllData.GetValue("CSN") == null ? "" : oAllData.GetValue("CSN").ToString();
                    // Overwrites the shared G_CHECKFLOWID on every successful check-in; a reply
                    // without that field sets it to an empty string rather than keeping the
                    // previous value.
                    G_CHECKFLOWID = oAllData.GetValue("G_CHECKFLOWID") == null ? "" : oAllData.GetValue("G_CHECKFLOWID").ToString();
                    sOut = jobject.GetValue("H_MSG") == null ? "" : jobject.GetValue("H_MSG").ToString();
                    G_RET_DATA = jobject.GetValue("G_RET_DATA") == null ? "" : jobject.GetValue("G_RET_DATA").ToString();
                    NeedLoad = jobject.GetValue("NeedLoad") == null ? "" : jobject.GetValue("NeedLoad").ToString();
                    if (!string.IsNullOrEmpty(sOut) && sOut == "MES response:")
                    {
                        return (true, sOut);

                    }
                    else
                    {
                        return (false, sOut);
                    }

                }
                else
                {
                    selnoviaLog.Instance.MESDebug($"入站 NG:{SN} - sInfo:{_sInfo.ToString()}");
                    JObject jobject = (JObject)JsonConvert.DeserializeObject(_sInfo.ToString());
                    sOut = jobject.GetValue("H_MSG") == null ? "" : jobject.GetValue("H_MSG").ToString();
                    return (false, _sInfo.ToString());
                }
            }
            else
            {
                // No MES call is made without a handle, so the returned text is empty because the
                // buffer was never filled.
                MessageBox.Show("请初始化MES链接！");
                return (false, _sInfo.ToString());
            }

        }


        /// <summary>
        /// Succeeds only when MesEnd2 returns 0 and G_NEXTWS contains 过站成功 or 测试PASS. Otherwise it
        /// returns false with that field, or with the raw reply when MesEnd2 returns nonzero.
        /// </summary>
        public static (bool, string) chuzhan(int CH, string SN, string ActionName, string Tools, string checkFlowId, bool result)
        {
            int _len = 1024 * 100;
            StringBuilder _sInfo = new StringBuilder(_len);
            if (hMes != 0)
            {
                string _ErrorCode = "0";

                Dictionary<string, object> _res = new Dictionary<string, object>();
                if (result)
                {
                    _ErrorCode = "0";
                }
                else
                {
                    _ErrorCode = "NG";
                    // On a failed test the buffer is filled with the failure text before the call,
                    // so the same StringBuilder is both the text sent and the reply buffer.
                    _sInfo.Append("泄漏量超出设定范围");
                   
                }
                // Only channels 1 to 4 add Xlvall and Csvall; any other CH sends the record
                // without them. For example, CH 2 with labels "150" and "kPa" gives Xlvall
                // "150kPa".
                switch (CH)
                {
                    case 1:
                        _res["Xlvall"] = f1.lb_CH1_TestPressure.Text + f1.lb_CH1_PressureUnit.Text;
                        _res["Csvall"] = f1.LL28CH1client.readFloatF2(38);
                        break;
                    case 2:
                        _res["Xlvall"] = f1.lb_CH2_TestPressure.Text + f1.lb_CH2_PressureUnit.Text;
                        _res["Csvall"] = f1.LL28CH2client.readFloatF2(38);
                        break;
                    case 3:
                        _res["Xlvall"] = f1.lb_CH3_TestPressure.Text + f1.lb_CH3_PressureUnit.Text;
                        _res["Csvall"] = f1.LL28CH3client.readFloatF2(38);
                        break;
                    case 4:
                        _res["Xlvall"] = f1.lb_CH4_TestPressure.Text + f1.lb_CH4_PressureUnit.Text;
                        _res["Csvall"] = f1.LL28CH4client.readFloatF2(38);
                        break;
                }
                _res["G_OP_LINE"] = m_LINE;
                // Formatted with the current culture, so the layout of this text depends on the
                // machine's settings.
                _res["DateTime"] = System.DateTime.Now.ToString();
                _res["G_CHECKFLOWID"] = checkFlowId;
                // 添加工站自有数据 - 必输项
                string _allData = Newtonsoft.Json.JsonConvert.SerializeObject(_res);
                string _SNType = "1";
                selnoviaLog.Instance.MESDebug($"出站-通道{CH} MesEnd2：" + $"hMes:{hMes}-SN:{SN}-SNType:{_SNType}-ActionName:{ActionName}-toolName:{Tools}-ErrorCode:{_ErrorCode}-AllData:{_allData}-strdata:{_sInfo}-len:{_len}");
                if (MesEnd2(hMes, SN, _SNType, ActionName, Tools, _ErrorCode, _allData, _sInfo, ref _len) == 0)
                {
                    selnoviaLog.Instance.MESDebug($"出站-通道{CH} OK:{SN} - sInfo:{_sInfo.ToString()}");
                    JObject jobject = (JObject)JsonConvert.DeserializeObject(_sInfo.ToString());
                    string next_wsname = jobject.GetValue("G_NEXTWS") == null ? "" : jobject.GetValue("G_NEXTWS").ToString();
                    if (!string.IsNullOrEmpty(next_wsname) && (next_wsname.Contains("过站成功") || next_wsname.Contains("测试PASS")))
                    {
                        return (true, next_wsname);
                    }
                    else
                    {
                        return (false, next_wsname);
                    }
                }
                else
                {
                    selnoviaLog.Instance.MESDebug($"出站-通道{CH} NG:{SN} - sInfo:{_sInfo.ToString()}");
                    return (false, _sInfo.ToString());
                }
            }
            else
            {
                MessageBox.Show("请初始化MES链接！");
                return (false, _sInfo.ToString());
            }

        }
        #endregion

        protected override void Dispose(bool disposing)
        {
            // Components are released only on an explicit Dispose, not on the finalizer path where
            // disposing is false.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

    }
}
