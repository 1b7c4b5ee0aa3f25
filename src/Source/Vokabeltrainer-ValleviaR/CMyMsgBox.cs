/*
 * Shows alerts on the Xamarin.Forms main page one at a time, and queues any request that arrives
 * while an alert is open or before a main page exists. Show either passes the request to
 * ShowMyMsgBox or stores it in m_List. ShowMyMsgBox clears m_bCanShow and runs the alert on the UI
 * thread. When a button is pressed, HandleBtnClick runs the caller's callback, sets m_bCanShow
 * again and calls CkeckPendingMessages, which shows the oldest queued request.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;

namespace VTA
{
	public class CMyMsgBox
    {
        /// <summary>
        /// Requests waiting to be shown, oldest first; AddMsgToList appends them and
        /// CkeckPendingMessages takes them from index 0.
        /// </summary>
        List<CMyMsgBoxObj> m_List;
        /// <summary>
        /// False from the start of an alert until its button is handled or the display fails; while
        /// it is false, Show queues requests instead of displaying them.
        /// </summary>
        public bool m_bCanShow = true;

		private bool m_bIsActive = false;
		public bool IsActive
		{
			get => m_bIsActive;
		}

        public CMyMsgBox()
        {
            m_List = new List<CMyMsgBoxObj>();
        }

        ~CMyMsgBox()
        {
            try
            {
                if (m_List != null)
                    m_List.Clear();
                m_List = null;
                
            }
            catch (Exception er)
            {
                                App.HandleError(er);

            }
        }

        /// <summary>
        /// The callback's exception is caught so that the flag reset and the queue check still run
        /// and later messages are not held back.
        /// </summary>
        void HandleBtnClick(Action<MyMsgBoxResults> callbackMethod, MyMsgBoxResults aResult)
        {
            try
            { 
                callbackMethod?.Invoke(aResult);
            }
            catch (Exception er)
            {
                                App.HandleError(er);

            }
            m_bCanShow = true;
            CkeckPendingMessages();
        }

        /// <summary>
        /// m_bCanShow is cleared before the dispatch, so a Show call made before this alert appears
        /// is queued instead of opening a second alert.
        /// </summary>
        async void ShowMyMsgBox(string messageBoxText, string caption, MyMsgBoxButtons buttons, Action<MyMsgBoxResults> callbackMethod, bool bIsError)
        {
            try
            {
                m_bCanShow = false;
                Device.BeginInvokeOnMainThread(async () =>
                {
                    var okText = "OK";
                    var cancelText = "Abbrechen";
                    var yesText = "Ja";
                    var noText = "Nein";
                    string aButton1 = "";
                    string aButton2 = "";
                    // Flag order picks the texts: Yes overrides OK for the first button and Cancel
                    // overrides No for the second, while nButtonCount counts every set flag;
                    // Yes|No gives "Ja" and "Nein" with a count of 2.
                    var nButtonCount = 0;
                    if (buttons.HasFlag(MyMsgBoxButtons.OK))
                    {
                        aButton1 = okText;
                        nButtonCount++;
                    }
                    if (buttons.HasFlag(MyMsgBoxButtons.Yes))
                    {
                        aButton1 = yesText;
                        nButtonCount++;
                    }
                    if (buttons.HasFlag(MyMsgBoxButtons.No))
                    {
                        aButton2 = noText;
                        nButtonCount++;
                    }
                    if (buttons.HasFlag(MyMsgBoxButtons.Cancel))
                    {
                        aButton2 = cancelText;
                        nButtonCount++;
                    }
                    m_bCanShow = false;
                    try
                    {
                        // With exactly one flag set, the alert shows the OK text and reports OK
                        // whichever flag it is.
                        if (nButtonCount == 1)
                        {
                            await App.Current.MainPage.DisplayAlert(caption, messageBoxText, okText);
                            HandleBtnClick(callbackMethod, MyMsgBoxResults.OK);
                        }
                        else
                        {
                            // DisplayAlert returns true for the first button; the result is mapped
                            // back from the button text, so for Yes|Cancel a press on "Abbrechen"
                            // reports Cancel.
                            var shouldUpgrade = await App.Current.MainPage.DisplayAlert(caption, messageBoxText, aButton1, aButton2);
                            if (shouldUpgrade)
                                HandleBtnClick(callbackMethod, aButton1 == okText ? MyMsgBoxResults.OK : MyMsgBoxResults.Yes);
                            else
                                HandleBtnClick(callbackMethod, aButton2 == cancelText ? MyMsgBoxResults.Cancel : MyMsgBoxResults.No);
                            
                        }
                    }
                    catch { m_bCanShow = true; }
                });
            }
            catch (Exception er)
            {
                                App.HandleError(er);
                m_bCanShow = true;
            }
        }

        /// <summary>
        /// Returns false when the request was queued and true when it was passed on for display,
        /// including when an exception was caught.
        /// </summary>
        public bool Show(string messageBoxText, string caption, MyMsgBoxButtons buttons, Action<MyMsgBoxResults> callbackMethod, bool bIsError = false)
        {
            try
            {
                // Only HandleBtnClick triggers CkeckPendingMessages, so a request queued here
                // appears once some shown alert's button has been handled.
                if (!m_bCanShow || m_bIsActive || Application.Current.MainPage == null)
                {
                    AddMsgToList(messageBoxText, caption, buttons, callbackMethod, bIsError);
                    return false;
                }
                ShowMyMsgBox(messageBoxText, caption, buttons, callbackMethod, bIsError);
            }
            catch (Exception er)
            {
                                App.HandleError(er);

            }
            return true;
        }

        public bool Show(string messageBoxText, Action<MyMsgBoxResults> callbackMethod = null)
        {
            return Show(messageBoxText, App.GetAppName(), MyMsgBoxButtons.OK, callbackMethod);
        }

        private void AddMsgToList(string messageBoxText, string caption, MyMsgBoxButtons buttons, Action<MyMsgBoxResults> callbackMethod, bool bIsError)
        {
            try
            { 
                if (m_List != null)
                {
                    var aItem = new CMyMsgBoxObj(messageBoxText, caption, buttons, callbackMethod, bIsError);
                    m_List.Add(aItem);
                }
            }
            catch (Exception er)
            {
                                App.HandleError(er);

            }
        }

        /// <summary>
        /// ShowMyMsgBox clears m_bCanShow before the entry is removed, so requests arriving in
        /// between are queued behind the remaining ones.
        /// </summary>
        void CkeckPendingMessages()
        {
            try
            {
                if (m_List != null && m_List.Count > 0)
                {
                    ShowMyMsgBox(m_List[0].m_Msg, m_List[0].m_Caption, m_List[0].m_Buttons, m_List[0].m_callbackMethod, m_List[0].m_IsError);
                    m_List.RemoveAt(0);
                }
            }
            catch (Exception er)
            {
                                App.HandleError(er);

            }
        }

    }
}
