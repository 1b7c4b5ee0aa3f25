// Stand-in for the Android device: the phone that runs the app. It starts the app the way Android does (creates
// the [Activity(MainLauncher = true)] activity: OnCreate, OnStart; the activity's FormsPlatform shows MainPage), runs
// its UI on one main thread, takes the user's input as commands and answers with what the screen shows and what the
// device did (speech, audio, opened links, mails, alerts, file choosers, crashes). Program.Main and the tests both
// drive the app through this class.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Android.App;
using Activity = Android.App.Activity;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using AView = Android.Views.View;
using FormsApplication = Xamarin.Forms.Application;

namespace Launcher
{
    public sealed class Phone : IDisposable
    {
        /// <summary>An alert or action sheet waiting for the user's answer.</summary>
        private sealed class Dialog
        {
            public string Title;
            public string Message;
            public string Accept;
            public string Cancel;
            public string Destruction;
            public string[] Buttons;
            public TaskCompletionSource<bool> AlertAnswer;
            public TaskCompletionSource<string> SheetAnswer;

            public IEnumerable<string> AllButtons =>
                (Buttons ?? Array.Empty<string>()).Concat(new[] { Destruction, Accept, Cancel }).Where(b => b != null);
        }

        private const int IdleMs = 150;
        private const int SettleCapMs = 10000;
        private const int StartCapMs = 30000;
        private const int TapCapMs = 1000;    // a tap's finger is up again before the app's long press (1.5 s) even when the app is busy

        private readonly MainThread m_Main;
        private readonly List<string> m_Events = new List<string>();
        private readonly List<Dialog> m_Dialogs = new List<Dialog>();
        private readonly LogListener m_Log;
        private FormsAppCompatActivity m_Activity;
        private Screen m_Screen;
        private bool m_bDisposed;

        private Phone()
        {
            m_Main = new MainThread(ex => AddEvent("[crash] " + Describe(ex, 6)));
            m_Log = new LogListener(this);
        }

        #region Start / stop
        /// <summary>
        /// Switches the phone on and starts the app. <paramref name="sDataDir"/> becomes the app's files folder (VTA_DATA_DIR);
        /// <paramref name="sServer"/> (VTA_SERVER) and <paramref name="sStoreFile"/> (VTA_STORE_FILE) are passed on when given.
        /// </summary>
        public static Phone Start(string sDataDir = null, string sServer = null, string sStoreFile = null)
        {
            if (sDataDir != null)
            {
                Directory.CreateDirectory(sDataDir);
                Environment.SetEnvironmentVariable("VTA_DATA_DIR", Path.GetFullPath(sDataDir));
            }
            if (sServer != null)
            {
                Environment.SetEnvironmentVariable("VTA_SERVER", sServer);
            }
            if (sStoreFile != null)
            {
                Environment.SetEnvironmentVariable("VTA_STORE_FILE", sStoreFile);
            }

            Phone aPhone = new Phone();
            aPhone.Connect();
            try
            {
                Type aActivityType = FindLauncherActivity();
                aPhone.m_Main.Invoke(() => aPhone.m_Activity = (FormsAppCompatActivity)ActivityThread.Launch(aActivityType));
                aPhone.Settle(StartCapMs);
                aPhone.StartOutput = aPhone.Output(null);
            }
            catch
            {
                aPhone.Dispose();
                throw;
            }
            return aPhone;
        }

        /// <summary>What the phone showed after the start (device events and the screen).</summary>
        public string StartOutput { get; private set; }

        /// <summary>True after the app was closed (back on its first page, or quit).</summary>
        public bool IsClosed { get; private set; }

        /// <summary>The running app.</summary>
        public FormsApplication App => m_Activity?.FormsApplication;

        /// <summary>The activity the app runs in.</summary>
        public Activity Activity => m_Activity;

        /// <summary>The activity named MainLauncher in the manifest ([Activity] attributes) of the installed app (the assemblies beside the Launcher).</summary>
        private static Type FindLauncherActivity()
        {
            foreach (string sFile in Directory.GetFiles(AppContext.BaseDirectory, "*.dll"))
            {
                try
                {
                    Assembly.Load(AssemblyName.GetAssemblyName(sFile));
                }
                catch (Exception)
                {
                    // not a managed assembly
                }
            }
            foreach (Assembly aAssembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (aAssembly.IsDynamic || !aAssembly.GetReferencedAssemblies().Any(a => a.Name == typeof(Activity).Assembly.GetName().Name))
                {
                    continue;
                }
                Type[] aTypes;
                try
                {
                    aTypes = aAssembly.GetTypes();
                }
                catch (ReflectionTypeLoadException e)
                {
                    aTypes = e.Types.Where(t => t != null).ToArray();
                }
                Type aFound = aTypes.FirstOrDefault(t => typeof(Activity).IsAssignableFrom(t) && t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
                if (aFound != null)
                {
                    return aFound;
                }
            }
            throw new InvalidOperationException("no [Activity(MainLauncher = true)] class found beside the Launcher");
        }

        /// <summary>Hooks the device into the stand-ins: main thread, idiom, dialogs, links, speech, audio, mail, log.</summary>
        private void Connect()
        {
            // The device kind is fixed to phone here, while a real device reports its own idiom.
            Device.Idiom = TargetIdiom.Phone;
            // an app's work goes to its own phone's main thread: what an app of an earlier phone still posts (its timers) is dropped there
            Device.MainThreadDispatcher = a => (MainThread.Owner ?? m_Main).Post(_ => a(), null);
            Device.IsInvokeRequiredHook = () => !m_Main.IsCurrent;
            Device.OpenUriHandler = uri => AddEvent("[open] " + uri);
            Page.AlertHandler = OnAlert;
            Page.ActionSheetHandler = OnActionSheet;
            Xamarin.Essentials.TextToSpeech.Spoken += OnSpoken;
            Plugin.SimpleAudioPlayer.CrossSimpleAudioPlayer.Played += OnPlayed;
            Xamarin.Essentials.Email.Composed += OnComposed;
            Trace.Listeners.Add(m_Log);
        }

        private void Disconnect()
        {
            Trace.Listeners.Remove(m_Log);
            Xamarin.Essentials.Email.Composed -= OnComposed;
            Plugin.SimpleAudioPlayer.CrossSimpleAudioPlayer.Played -= OnPlayed;
            Xamarin.Essentials.TextToSpeech.Spoken -= OnSpoken;
            Page.AlertHandler = null;
            Page.ActionSheetHandler = null;
            Device.OpenUriHandler = null;
            Device.IsInvokeRequiredHook = null;
            // work the old app still posts (its timers) is dropped
            Device.MainThreadDispatcher = a => { };
        }

        /// <summary>Sends the app to the background (OnStop: the app's OnSleep saves its data) and switches the phone off.</summary>
        public void Dispose()
        {
            if (m_bDisposed)
            {
                return;
            }
            m_bDisposed = true;
            try
            {
                if (m_Activity != null && !IsClosed)
                {
                    m_Main.Invoke(() => ActivityThread.Stop(m_Activity));
                    Settle(SettleCapMs);
                }
            }
            catch (Exception ex)
            {
                AddEvent("[crash] " + Describe(ex, 6));
            }
            IsClosed = true;
            Disconnect();
            m_Main.Stop();
        }
        #endregion

        #region Commands
        /// <summary>Runs one command line (tap, hold, type, pick, toggle, back, answer, file, wait, quit) and returns what the phone shows then.</summary>
        public string Run(string sCommand)
        {
            string sResult;
            try
            {
                sResult = Execute((sCommand ?? "").Trim());
            }
            catch (Exception ex)
            {
                sResult = "error: " + Describe(ex, 3);
            }
            if (!m_bDisposed)
            {
                Settle(SettleCapMs);
            }
            return Output(sResult);
        }

        private string Execute(string sLine)
        {
            if (sLine.Length == 0)
            {
                return null;
            }
            int nSpace = sLine.IndexOf(' ');
            string sVerb = (nSpace < 0 ? sLine : sLine.Substring(0, nSpace)).ToLowerInvariant();
            string sArgs = nSpace < 0 ? "" : sLine.Substring(nSpace + 1).Trim();
            if (sVerb == "quit")
            {
                Dispose();
                return "phone switched off";
            }
            if (IsClosed)
            {
                return "the app is closed (quit to end)";
            }
            switch (sVerb)
            {
                case "tap":
                    return Tap(sArgs, false);
                case "hold":
                    return Tap(sArgs, true);
                case "type":
                    return TypeText(sArgs);
                case "pick":
                    return Pick(sArgs);
                case "toggle":
                    return Toggle(sArgs);
                case "back":
                    return Back();
                case "answer":
                    return Answer(sArgs);
                case "file":
                    return ChooseFile(sArgs);
                case "wait":
                    if (!int.TryParse(sArgs, NumberStyles.Integer, CultureInfo.InvariantCulture, out int nMs) || nMs < 0)
                    {
                        return "usage: wait <ms>";
                    }
                    System.Threading.Thread.Sleep(nMs);
                    return "waited " + nMs + " ms";
                default:
                    return "unknown command \"" + sVerb + "\" (tap, hold, type, pick, toggle, back, answer, file, wait, quit)";
            }
        }

        private string Tap(string sQuery, bool bHold)
        {
            if (OpenDialog() != null)
            {
                return "an alert is open: answer it first (answer <button>) or press back";
            }
            ScreenItem aItem = Find(sQuery, out string sNote, out string sError);
            if (aItem == null || aItem.Element is WebView)
            {
                return TapLink(sQuery) ?? sError ?? "no link on the page matches \"" + sQuery + "\"";
            }
            string sResult = TapItem(aItem, bHold, ref sNote);
            return (sResult ?? "nothing to " + (bHold ? "hold" : "tap") + " at " + aItem.Label) + (sNote != null ? " " + sNote : "");
        }

        /// <summary>A link of a shown HTML page: the web view reports it to the app (Navigating) as a page without base URL would.</summary>
        private string TapLink(string sQuery)
        {
            foreach (WebView aWeb in m_Screen.Items.Select(i => i.Element).OfType<WebView>())
            {
                string sHref = aWeb.Source is HtmlWebViewSource aHtml && aHtml.Html != null ? Launcher.Screen.FindLink(aHtml.Html, sQuery) : null;
                if (sHref != null)
                {
                    string sUrl = sHref.Contains(":") ? sHref : "file:///android_asset/" + sHref;
                    // Only Navigating is raised. On a device the web view goes on to load the page
                    // when the handler does not cancel it, which does not happen here.
                    m_Main.Invoke(() => aWeb.SendNavigating(new WebNavigatingEventArgs(WebNavigationEvent.NewPage, new UrlWebViewSource { Url = sUrl }, sUrl)));
                    return "tapped link \"" + sQuery + "\" -> " + sUrl + " (Navigating)";
                }
            }
            return null;
        }

        /// <summary>
        /// The finger lands in the middle of the element. As on Android the touch goes to the views under it from the top
        /// down (later in the tree = drawn above, children above their parents) until one takes it; input-transparent
        /// views let it through. Null if nothing took it.
        /// </summary>
        private string TapItem(ScreenItem item, bool bHold, ref string sNote)
        {
            foreach (ScreenItem aCandidate in m_Screen.TouchablesAt(item.Bounds.Center))
            {
                string sResult = bHold ? HoldElement(aCandidate) : TapElement(aCandidate);
                if (sResult == null)
                {
                    continue;
                }
                if (!IsRelated(aCandidate.Element, item.Element))
                {
                    sNote = (sNote != null ? sNote + " " : "") + "(" + item.Label + " is covered by " + aCandidate.Label + ")";
                }
                return sResult;
            }
            return null;
        }

        /// <summary>True if one element contains the other.</summary>
        private static bool IsRelated(Element a, Element b)
        {
            for (Element e = a; e != null; e = e.Parent)
            {
                if (e == b)
                {
                    return true;
                }
            }
            for (Element e = b; e != null; e = e.Parent)
            {
                if (e == a)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>A tap on one element: null if it does not take touches.</summary>
        private string TapElement(ScreenItem item)
        {
            Element e = item.Element;
            if (e is Button aButton)
            {
                // A button gets Clicked raised directly, without the native view's touch events
                // that lead to it on Android.
                m_Main.Invoke(() => aButton.SendClicked());
                return "tapped " + Describe(e) + " (Clicked)";
            }
            if (e is View aView && aView.GestureRecognizers.OfType<TapGestureRecognizer>().Any())
            {
                m_Main.Invoke(() =>
                {
                    foreach (TapGestureRecognizer aTap in aView.GestureRecognizers.OfType<TapGestureRecognizer>().ToArray())
                    {
                        aTap.SendTapped(aView);
                    }
                });
                return "tapped " + Describe(e) + " (Tapped)";
            }
            if (e is VisualElement aTouched && Platform.GetPlatformEffects(e).Any())
            {
                return Touch(aTouched, item.Bounds, false) ? "tapped " + Describe(e) + " (touch: Pressed, Released)" : null;
            }
            if (e is Cell aCell && aCell.Parent is ListView)
            {
                m_Main.Invoke(() => Platform.PerformRowClick(aCell));
                return "tapped row " + Describe(e) + " (ItemSelected, ItemTapped)";
            }
            return null;
        }

        /// <summary>A long press on one element: its touch listeners get Down, the long click, Up. Null if it does not take touches.</summary>
        private string HoldElement(ScreenItem item)
        {
            Element e = item.Element;
            if (e is VisualElement aVisual && Platform.GetPlatformEffects(e).Any())
            {
                return Touch(aVisual, item.Bounds, true) ? "held " + Describe(e) + " (touch: Pressed, long click, Released)" : null;
            }
            return e is Button || e is Cell || e is View ? "held " + Describe(e) + ": it has no long-press action" : null;
        }

        /// <summary>
        /// A finger on the element's native view, in its middle: Down, (for a long press the view's long click), Up - delivered
        /// through the view's touch listeners (the platform effects). <paramref name="bounds"/>: the element's rectangle on the screen (dp).
        /// False if the view did not take the Down.
        /// </summary>
        private bool Touch(VisualElement element, Rectangle bounds, bool bLong)
        {
            AView aNative = null;
            float fX = 0, fY = 0;
            bool bTaken = m_Main.Invoke(() =>
            {
                aNative = Platform.GetNativeView(element);
                if (aNative == null)
                {
                    return false;
                }
                float fDensity = aNative.Context?.Resources.DisplayMetrics.Density ?? Android.App.Application.Context.Resources.DisplayMetrics.Density;
                // The native view is laid out here from the Forms bounds times the screen density.
                // For example, X 10 dp at density 2.5 gives a left edge of 25 px. On a device the
                // layout pass has placed the view already. The touch point is the view's middle,
                // in its own pixels.
                aNative.Layout((int)(bounds.X * fDensity), (int)(bounds.Y * fDensity), (int)((bounds.X + bounds.Width) * fDensity), (int)((bounds.Y + bounds.Height) * fDensity));
                fX = (float)(element.Width * fDensity / 2);
                fY = (float)(element.Height * fDensity / 2);
                // The Down event carries fixed times (0 here, 100 for the Up), not the uptime
                // clock a device stamps on its touches.
                return aNative.DispatchTouchEvent(Android.Views.MotionEvent.Obtain(0, 0, Android.Views.MotionEventActions.Down, fX, fY, 0));
            });
            if (!bTaken)
            {
                return false;
            }
            Settle(bLong ? 2000 : TapCapMs);
            if (bLong)
            {
                // The long click is called directly between Down and Up. On Android the view fires
                // it by itself once the finger has stayed down for the long-press timeout.
                m_Main.Invoke(() => aNative.PerformLongClick());
                Settle(2000);
            }
            m_Main.Invoke(() => aNative.DispatchTouchEvent(Android.Views.MotionEvent.Obtain(0, 100, Android.Views.MotionEventActions.Up, fX, fY, 0)));
            return true;
        }

        private string TypeText(string sArgs)
        {
            string sName = TakeFirst(ref sArgs);
            ScreenItem aItem = Find(sName, out string sNote, out string sError);
            if (aItem == null)
            {
                return sError;
            }
            if (aItem.Element is Slider aSlider && double.TryParse(sArgs, NumberStyles.Float, CultureInfo.InvariantCulture, out double dValue))
            {
                // The slider jumps to the value in one step between DragStarted and DragCompleted.
                // No touch moves come in between, as they would from a finger drag on a device.
                m_Main.Invoke(() => { aSlider.SendDragStarted(); aSlider.Value = dValue; aSlider.SendDragCompleted(); });
                return "dragged " + Describe(aSlider) + " to " + dValue.ToString(CultureInfo.InvariantCulture);
            }
            InputView aInput = Descendants(aItem.Element).OfType<InputView>().FirstOrDefault();
            if (aInput == null)
            {
                return "no text field at " + aItem.Label;
            }
            m_Main.Invoke(() =>
            {
                aInput.Focus();
                // The whole text replaces the field at once, and Completed (or the search button)
                // is raised as if the return key was pressed. This differs from the key-by-key
                // input of a device keyboard.
                aInput.Text = sArgs;
                if (aInput is Entry aEntry)
                {
                    aEntry.SendCompleted();
                }
                else if (aInput is SearchBar aSearch)
                {
                    aSearch.OnSearchButtonPressed();
                }
            });
            return "typed \"" + sArgs + "\" into " + Describe(aInput) + (sNote != null ? " " + sNote : "");
        }

        private string Pick(string sArgs)
        {
            int nLast = sArgs.LastIndexOf(' ');
            if (nLast < 0 || !int.TryParse(sArgs.Substring(nLast + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out int nIndex) || nIndex < 0)
            {
                return "usage: pick <name> <index>";
            }
            ScreenItem aItem = Find(sArgs.Substring(0, nLast).Trim().Trim('"'), out string sNote, out string sError);
            if (aItem == null)
            {
                return sError;
            }
            sNote = sNote != null ? " " + sNote : "";
            if (aItem.Element is Picker aPicker)
            {
                return SetPickerIndex(aPicker, nIndex) + sNote;
            }
            // the app's pickers show their choices as a list that opens with a tap
            ListView aList = Descendants(aItem.Element).OfType<ListView>().FirstOrDefault();
            if (aList != null)
            {
                if (!m_Main.Invoke(() => aList.IsVisible))
                {
                    string sOpenNote = null;
                    TapItem(aItem, false, ref sOpenNote);
                    Settle(SettleCapMs);
                }
                IReadOnlyList<Cell> aCells = m_Main.Invoke(() => Platform.GetCells(aList));
                if (nIndex >= aCells.Count)
                {
                    return "index " + nIndex + " out of range (" + aCells.Count + " choices)" + sNote;
                }
                m_Main.Invoke(() => Platform.PerformRowClick(aCells[nIndex]));
                return "picked row " + nIndex + " of " + Describe(aItem.Element) + sNote;
            }
            Picker aInner = Descendants(aItem.Element).OfType<Picker>().FirstOrDefault();
            return aInner != null ? SetPickerIndex(aInner, nIndex) + sNote : "nothing to pick at " + aItem.Label;
        }

        private string SetPickerIndex(Picker picker, int nIndex)
        {
            int nCount = m_Main.Invoke(() => picker.Items.Count);
            if (nIndex >= nCount)
            {
                return "index " + nIndex + " out of range (" + nCount + " choices)";
            }
            // The index is set directly. On a device the Picker opens its choice dialog on a tap,
            // and the user picks there.
            m_Main.Invoke(() => picker.SelectedIndex = nIndex);
            return "picked " + nIndex + " in " + Describe(picker);
        }

        private string Toggle(string sQuery)
        {
            ScreenItem aItem = Find(sQuery, out string sNote, out string sError);
            if (aItem == null)
            {
                return sError;
            }
            // a text names its row: the one switch beside it (e.g. a list row's caption and its toggle)
            for (Element e = aItem.Element; e != null && Launcher.Screen.SwitchState(aItem.Element) == null; e = e.Parent)
            {
                List<ScreenItem> aSwitches = m_Screen.Items.Where(i => Launcher.Screen.SwitchState(i.Element) != null && IsRelated(i.Element, e)).ToList();
                if (aSwitches.Count > 0)
                {
                    aItem = aSwitches.Count == 1 ? aSwitches[0] : aItem;
                    break;
                }
            }
            Element aElement = aItem.Element;
            PropertyInfo aToggled = aElement.GetType().GetProperty("IsToggled");
            string sResult;
            if (aToggled != null && aToggled.CanWrite && aToggled.PropertyType == typeof(bool))
            {
                // IsToggled is flipped directly, without any touch on the switch's native view.
                m_Main.Invoke(() => aToggled.SetValue(aElement, !(bool)aToggled.GetValue(aElement)));
                sResult = "toggled " + Describe(aElement);
            }
            else
            {
                // the app's toggle controls switch on a tap
                string sTapNote = null;
                sResult = TapItem(aItem, false, ref sTapNote);
                sNote = sTapNote != null ? (sNote != null ? sNote + " " : "") + sTapNote : sNote;
                if (sResult == null)
                {
                    return "nothing to toggle at " + aItem.Label;
                }
                Settle(SettleCapMs);
            }
            bool? bOn = m_Main.Invoke(() => Launcher.Screen.SwitchState(aElement));
            return sResult + (bOn.HasValue ? (bOn.Value ? ": on" : ": off") : "") + (sNote != null ? " " + sNote : "");
        }

        /// <summary>The device's back button: closes an open alert or file chooser, else goes to the activity (the page first).</summary>
        private string Back()
        {
            Dialog aDialog = OpenDialog();
            if (aDialog != null)
            {
                CloseDialog(aDialog, aDialog.Cancel);
                return "closed the alert (back)";
            }
            if (ActivityThread.PendingRequest != null)
            {
                m_Main.Invoke(() => ActivityThread.CancelRequest());
                return "closed the file chooser (back)";
            }
            bool bFinished = m_Main.Invoke(() =>
            {
                m_Activity.OnBackPressed();
                return m_Activity.IsFinishing;
            });
            if (!bFinished)
            {
                return "back";
            }
            m_Main.Invoke(() => ActivityThread.Stop(m_Activity));
            IsClosed = true;
            return "back: the app closed (its activity finished)";
        }

        private string Answer(string sButton)
        {
            Dialog aDialog = OpenDialog();
            if (aDialog == null)
            {
                return "no alert is open";
            }
            string sQuery = sButton.Trim();
            string sChosen = aDialog.AllButtons.FirstOrDefault(b => b == sQuery)
                ?? aDialog.AllButtons.FirstOrDefault(b => string.Equals(b, sQuery, StringComparison.OrdinalIgnoreCase))
                ?? aDialog.AllButtons.FirstOrDefault(b => sQuery.Length > 0 && b.IndexOf(sQuery, StringComparison.OrdinalIgnoreCase) >= 0);
            if (sChosen == null)
            {
                return "no button \"" + sQuery + "\" (buttons: " + string.Join(", ", aDialog.AllButtons) + ")";
            }
            CloseDialog(aDialog, sChosen);
            return "answered \"" + sChosen + "\"";
        }

        private string ChooseFile(string sPath)
        {
            if (ActivityThread.PendingRequest == null)
            {
                return "no file chooser is open";
            }
            sPath = sPath.Trim().Trim('"');
            // "create document" (save as) names a new file in an existing folder; "open document" an existing file
            Android.Content.Intent aIntent = ActivityThread.PendingRequest.ChosenIntent;
            if (aIntent.Action == Android.Content.Intent.ActionCreateDocument ? !Directory.Exists(Path.GetDirectoryName(Path.GetFullPath(sPath))) : !File.Exists(sPath))
            {
                return "no such file: " + sPath;
            }
            m_Main.Invoke(() => ActivityThread.AnswerFile(sPath));
            return "chose " + Path.GetFullPath(sPath);
        }

        #endregion

        #region Screen
        /// <summary>The text screen: the visible tree of the shown page, then an open alert and a waiting file chooser.</summary>
        public string Screen()
        {
            if (m_bDisposed)
            {
                return "(phone off)\n";
            }
            if (IsClosed)
            {
                return "(home screen: the app is closed)\n";
            }
            StringBuilder aSB = new StringBuilder();
            aSB.Append(m_Main.Invoke(() => Launcher.Screen.Read(Platform).Render()));
            Dialog aDialog = OpenDialog();
            if (aDialog != null)
            {
                aSB.Append("[alert] ").Append(aDialog.Title).Append(": \"").Append(aDialog.Message).Append("\"  buttons: ")
                    .Append(string.Join(" ", aDialog.AllButtons.Select(b => "[" + b + "]"))).Append('\n');
            }
            ActivityRequest aRequest = ActivityThread.PendingRequest;
            if (aRequest != null)
            {
                Android.Content.Intent aIntent = aRequest.ChosenIntent;
                aSB.Append("[file chooser] ").Append(aIntent.Action).Append(" type ").Append(aIntent.Type ?? "*")
                    .Append(aRequest.Intent.GetStringExtra(Android.Content.Intent.ExtraTitle) is string sTitle ? " \"" + sTitle + "\"" : "")
                    .Append(" (answer: file <path>, or back)\n");
            }
            return aSB.ToString();
        }

        private FormsPlatform Platform => m_Activity?.FormsPlatform;

        /// <summary>The result line, the device events since the last output, and the screen.</summary>
        private string Output(string sResult)
        {
            StringBuilder aSB = new StringBuilder();
            if (!string.IsNullOrEmpty(sResult))
            {
                aSB.Append(sResult).Append('\n');
            }
            string sScreen = Screen();
            lock (m_Events)
            {
                foreach (string sEvent in m_Events)
                {
                    aSB.Append(sEvent).Append('\n');
                }
                m_Events.Clear();
            }
            aSB.Append("---- screen ----\n").Append(sScreen);
            return aSB.ToString();
        }

        private ScreenItem Find(string sQuery, out string sNote, out string sError)
        {
            sError = null;
            sNote = null;
            if (string.IsNullOrWhiteSpace(sQuery))
            {
                sError = "which one? give an x:Name or a text";
                return null;
            }
            string sNoteFound = null;
            ScreenItem aItem = m_Main.Invoke(() =>
            {
                m_Screen = Launcher.Screen.Read(Platform);
                return m_Screen.Find(sQuery, out sNoteFound);
            });
            sNote = sNoteFound;
            if (aItem == null)
            {
                sError = "nothing on the screen matches \"" + sQuery + "\"";
            }
            return aItem;
        }

        private static string TakeFirst(ref string sArgs)
        {
            sArgs = sArgs.Trim();
            string sFirst;
            if (sArgs.StartsWith("\"", StringComparison.Ordinal) && sArgs.IndexOf('"', 1) > 0)
            {
                int nEnd = sArgs.IndexOf('"', 1);
                sFirst = sArgs.Substring(1, nEnd - 1);
                sArgs = sArgs.Substring(nEnd + 1).Trim();
                return sFirst;
            }
            int nSpace = sArgs.IndexOf(' ');
            sFirst = nSpace < 0 ? sArgs : sArgs.Substring(0, nSpace);
            sArgs = nSpace < 0 ? "" : sArgs.Substring(nSpace + 1).Trim();
            return sFirst;
        }

        private static IEnumerable<Element> Descendants(Element element)
        {
            yield return element;
            foreach (Element aChild in element.LogicalChildren.ToArray())
            {
                foreach (Element e in Descendants(aChild))
                {
                    yield return e;
                }
            }
        }

        /// <summary>The element as the screen names it.</summary>
        private string Describe(Element element)
        {
            string sName = m_Screen?.ItemOf(element)?.Name;
            return element.GetType().Name + (sName != null ? " " + sName : "");
        }
        #endregion

        #region Main thread access
        /// <summary>Runs <paramref name="func"/> on the app's main thread (tests use it to look at the app).</summary>
        public T OnMain<T>(Func<T> func) => m_Main.Invoke(func);

        public void OnMain(Action action) => m_Main.Invoke(action);

        /// <summary>Lets queued main-thread work, layout and short background work finish (idle for a while, with a cap).</summary>
        public void Settle(int nCapMs = SettleCapMs)
        {
            if (!m_Main.WaitIdle(IdleMs, nCapMs))
            {
                AddEvent("(the app was still busy after " + nCapMs + " ms)");
            }
        }
        #endregion

        #region Device events
        private void AddEvent(string sEvent)
        {
            lock (m_Events)
            {
                m_Events.Add(sEvent);
            }
        }

        private Task<bool> OnAlert(Page page, string sTitle, string sMessage, string sAccept, string sCancel)
        {
            Dialog aDialog = new Dialog
            {
                Title = sTitle,
                Message = sMessage,
                Accept = sAccept,
                Cancel = sCancel,
                AlertAnswer = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously),
            };
            lock (m_Dialogs)
            {
                m_Dialogs.Add(aDialog);
            }
            return aDialog.AlertAnswer.Task;
        }

        private Task<string> OnActionSheet(Page page, string sTitle, string sCancel, string sDestruction, string[] aButtons)
        {
            Dialog aDialog = new Dialog
            {
                Title = sTitle,
                Cancel = sCancel,
                Destruction = sDestruction,
                Buttons = aButtons,
                SheetAnswer = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously),
            };
            lock (m_Dialogs)
            {
                m_Dialogs.Add(aDialog);
            }
            return aDialog.SheetAnswer.Task;
        }

        private Dialog OpenDialog()
        {
            lock (m_Dialogs)
            {
                return m_Dialogs.FirstOrDefault();
            }
        }

        private void CloseDialog(Dialog dialog, string sButton)
        {
            lock (m_Dialogs)
            {
                m_Dialogs.Remove(dialog);
            }
            m_Main.Invoke(() =>
            {
                if (dialog.AlertAnswer != null)
                {
                    dialog.AlertAnswer.TrySetResult(sButton != null && sButton == dialog.Accept);
                }
                else
                {
                    dialog.SheetAnswer.TrySetResult(sButton);
                }
            });
        }

        private void OnSpoken(string sText, Xamarin.Essentials.SpeechOptions aOptions)
        {
            Xamarin.Essentials.Locale aLocale = aOptions?.Locale;
            string sLocale = aLocale != null ? aLocale.Language + "-" + aLocale.Country : "default voice";
            string sSpeed = aOptions?.Speed != null ? ", speed " + aOptions.Speed.Value.ToString("0.##", CultureInfo.InvariantCulture) : "";
            AddEvent("[speech] \"" + sText + "\" (" + sLocale + sSpeed + ")");
        }

        private void OnPlayed(long nBytes)
        {
            AddEvent("[audio] played " + nBytes + " bytes");
        }

        private void OnComposed(Xamarin.Essentials.EmailMessage aMessage)
        {
            AddEvent("[mail] to: " + string.Join(", ", aMessage.To ?? new List<string>()) + "; subject: \"" + aMessage.Subject + "\""
                + "; attachments: " + (aMessage.Attachments != null && aMessage.Attachments.Count > 0 ? string.Join(", ", aMessage.Attachments.Select(a => a.FullPath)) : "none"));
        }

        /// <summary>Exception type, message and the first stack lines.</summary>
        private static string Describe(Exception ex, int nFrames)
        {
            string[] aLines = (ex.StackTrace ?? "").Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Length > 0).Take(nFrames).ToArray();
            string s = ex.GetType().FullName + ": " + ex.Message;
            if (aLines.Length > 0)
            {
                s += "\n" + string.Join("\n", aLines);
            }
            if (ex.InnerException != null)
            {
                s += "\n ---> " + Describe(ex.InnerException, nFrames);
            }
            return s;
        }

        /// <summary>The device log: the app writes its handled errors with Debug.WriteLine("VTA error: ...").</summary>
        private sealed class LogListener : TraceListener
        {
            private readonly Phone m_Phone;
            private readonly StringBuilder m_Line = new StringBuilder();

            public LogListener(Phone phone)
            {
                m_Phone = phone;
            }

            public override void Write(string message)
            {
                lock (m_Line)
                {
                    m_Line.Append(message);
                }
            }

            public override void WriteLine(string message)
            {
                string sLine;
                lock (m_Line)
                {
                    sLine = m_Line.Append(message).ToString();
                    m_Line.Clear();
                }
                if (sLine.StartsWith("VTA error: ", StringComparison.Ordinal))
                {
                    string[] aLines = sLine.Substring(11).Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Length > 0).Take(4).ToArray();
                    m_Phone.AddEvent("[app error] " + string.Join("\n", aLines));
                }
            }
        }
        #endregion
    }
}
