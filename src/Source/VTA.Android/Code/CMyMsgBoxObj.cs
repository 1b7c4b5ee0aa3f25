/*
 * Holds the text, caption, button set, error flag and result callback of one message box request,
 * so the request can be passed as a single unit.
 */
using System;
namespace VTA
{
    internal class CMyMsgBoxObj
    {
        public string m_Msg;
        public string m_Caption;
        public MyMsgBoxButtons m_Buttons;
        /// <summary>
        /// Receives the chosen MyMsgBoxResults value. The constructor stores it without a null
        /// check.
        /// </summary>
        public Action<MyMsgBoxResults> m_callbackMethod;
        public bool m_IsError;

        public CMyMsgBoxObj(string aMsg, string aCaption, MyMsgBoxButtons Buttons, Action<MyMsgBoxResults> callbackMethod, bool bIsError)
        {
            m_Msg = aMsg;
            m_Caption = aCaption;
            m_Buttons = Buttons;
            m_callbackMethod = callbackMethod;
            m_IsError = bIsError;
        }
    }
}
