/*
 * Drives a modal license dialog. It reads the current license status from FileSLink and picks one
 * of four prompt modes, which set the explanatory text, the status caption and which controls are
 * shown. From there the user can request a trial key or register a typed product key. Each license
 * operation runs on a BackgroundWorker that calls wsLic.ProductRequest in a request, register and
 * confirm sequence, then returns a LicenseCommResult to the UI thread; that thread shows any error
 * and rebuilds the window through SetupWindow. A separate worker, started on load when enabled,
 * fetches product messages and renders them, hyperlinks included, into a panel.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.ServiceModel;
using System.Threading;
using System.Web;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Input;
using System.Windows.Threading;

using com.belrenex.diskspectra.link;
using VZSvcLink = com.belrenex.web.comm.svc.common;
using wsLic = com.belrenex.web.service.client.LicSvc;

namespace com.belrenex.diskspectra
{
    /// <summary>
    /// Interaction logic for LicenseWindow.xaml
    /// </summary>
    public partial class LicenseWindow : Window
    {
#region Constants
        /// <summary>
        /// Message for exceptions thrown when a server reply is missing, empty or rejected. The
        /// catch blocks only keep the message to mark that an error happened; the text shown to the
        /// user is built separately, so this string never reaches the screen.
        /// </summary>
        private const string c_CommunicationsExceptionMoniker = "Comm";
        /// <summary>
        /// Thrown when RegisterLicKey returns a non-zero code. DllError is set before the throw,
        /// and that flag, not this message, selects the install-error text.
        /// </summary>
        private const string c_InstallationsExceptionMoniker = "Install";
#endregion 
#region Embedded types
        /// <summary>
        /// Chosen in SetupWindow from the license status level. It decides the caption, the notice
        /// text, which control gets focus and whether the manual activation link is shown.
        /// </summary>
        private enum LicensePromptType
        {
            NewInstall = 0,
            CurrentDemo = 1,
            UserActivatedDemo = 2,
            CurrentUpgradable = 3,
        }
        /// <summary>
        /// Selects the branch in LicCommWorker_DoWork. TrialLicense needs no input text;
        /// RegisterLicense carries the key typed by the user.
        /// </summary>
        private enum LicCommType
        {
            TrialLicense = 0,
            RegisterLicense = 1,
        }
        /// <summary>
        /// Passed boxed through RunWorkerAsync and unboxed as e.Argument in LicCommWorker_DoWork.
        /// </summary>
        private struct LicenseCommRequest
        {
            public LicCommType CommType;
            public string InputText;

            /// <summary>
            /// Used for trial requests, so InputText is empty rather than null.
            /// </summary>
            public LicenseCommRequest(LicCommType SetCommType)
            {
                CommType = SetCommType;
                InputText = string.Empty;
            }
            /// <summary>
            /// RegisterLicButton_Click passes RequestText already converted to the 29-character
            /// dashed form.
            /// </summary>
            public LicenseCommRequest(LicCommType SetCommType, string RequestText)
            {
                CommType = SetCommType;
                InputText = RequestText;
            }
        }
        /// <summary>
        /// Built on the worker thread and returned as e.Result. It copies the request fields so the
        /// completion handler has both the request and its outcome in one value.
        /// </summary>
        private struct LicenseCommResult
        {
            public LicCommType CommType;
            public string InputText;
            public string ErrorString;
            public bool InstallError;
            public bool TemporaryInstall;
            public string ResultString;

            public LicenseCommResult(LicenseCommRequest Request, string ErrorTxt, bool IsInstallError, bool TemporaryInstallSet, string CommResultString)
            {
                CommType = Request.CommType;
                InputText = Request.InputText;
                ErrorString = ErrorTxt;
                // InstallError is forced to false when there is no error text, so a success cannot
                // be reported as an install failure. For example, ErrorTxt empty with
                // IsInstallError true stores false.
                InstallError = string.IsNullOrEmpty(ErrorTxt) ? false : IsInstallError;
                TemporaryInstall = TemporaryInstallSet;
                ResultString = CommResultString;
            }
        }
        /// <summary>
        /// Result of the message worker. On failure ErrorString holds the text and ResultMessages
        /// is null. On success ErrorString is null and ResultMessages holds the cast reply, which
        /// is null if the service answered with another type.
        /// </summary>
        private struct MsgCommResult
        {
            public string ErrorString;
            public VZSvcLink.ProdRespMessages ResultMessages;

            public MsgCommResult(string ErrorTxt, VZSvcLink.ProdRespMessages Messages)
            {
                ErrorString = ErrorTxt;
                ResultMessages = Messages;
            }
        }
        private enum LoadWorkType
        {
            TrialLicense = 0,
            RegisterKey = 1,
            GetMessages = 2,
        }
#endregion
        //
        //
        LicensePromptType m_PromptType;
        /// <summary>
        /// Non-null only while a license request is running. Click handlers use it to refuse a
        /// second request, and the completion handler compares against it to ignore completions
        /// from any other worker.
        /// </summary>
        BackgroundWorker m_LicCommWorker;
        /// <summary>
        /// Created only when AppOptions.DoMessagesCheck is set; cleared when its completion is
        /// handled.
        /// </summary>
        BackgroundWorker m_MsgCommWorker;
        /// <summary>
        /// A server confirmation message or local notice. When non-empty it replaces the default
        /// caption in VerificationText on every later SetupWindow call, and it is overwritten only
        /// by another non-empty value.
        /// </summary>
        string m_ReplyNotifyText = string.Empty;
        /// <summary>
        /// The running transfer animation. It is non-null exactly while the transfer state is on,
        /// which is what the getter reports.
        /// </summary>
        Storyboard m_ActiveXFerBoard;

        /// <summary>
        /// Bound to ApplicationCommands.Help in Window_Loaded, so F1 opens the window's help topic.
        /// </summary>
        private void F1HelpExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            com.belrenex.diskspectra.link.HelpHelper.ShowHelpContextTopic("DiskSpectraHelp.chm", "Registration_Window");
        }

        public LicenseWindow()
        {
            InitializeComponent();
        }
        /// <summary>
        /// automatic property indicating activity
        /// </summary>
        /// <value>
        /// set to true to signify an ongoing data transfer as
        /// part of a license management transaction.
        /// </value>
        private bool InternetXFerActive
        {
            get { return !ReferenceEquals(null, m_ActiveXFerBoard); }
            set
            {
                Storyboard LocBoard;
                if (value)
                {
                    // Setting true while already active does nothing, so the storyboard is not
                    // looked up again or restarted.
                    if (!ReferenceEquals(null, m_ActiveXFerBoard)) return;
                    LocBoard = (Storyboard)FindResource("DataTransfer");
                    m_ActiveXFerBoard = LocBoard;
                    // Repeats until the setter is called with false, which stops the storyboard
                    // and drops the reference.
                    LocBoard.RepeatBehavior = RepeatBehavior.Forever;
                    LocBoard.Begin();
                    DataXFerCanvas.Visibility = (Visibility.Visible);
                    StatusText.Visibility = (Visibility.Visible);
                    // All inputs are disabled so a second request cannot start and the key cannot
                    // be edited while one is in flight.
                    GetTrialButton.IsEnabled = false;
                    RegisterLicButton.IsEnabled = false;
                    CloseButton.IsEnabled = false;
                    LicKeyText.IsEnabled = false;
                }
                else
                {
                    // Setting false while already inactive does nothing.
                    if (ReferenceEquals(null, m_ActiveXFerBoard)) return;
                    m_ActiveXFerBoard.Stop();
                    m_ActiveXFerBoard = null;
                    DataXFerCanvas.Visibility = (Visibility.Collapsed);
                    StatusText.Visibility = (Visibility.Collapsed);
                    GetTrialButton.IsEnabled = true;
                    LicKeyText.IsEnabled = true;
                    CloseButton.IsEnabled = true;
                    // The register button is not simply re-enabled. CheckRegButton re-checks the
                    // key text, so it stays disabled unless the text is a valid key shape.
                    CheckRegButton();
                }
            }
        }
        /// <summary>
        /// (re)initialize window contents based on license status
        /// </summary>
        /// <returns>true for ok to ShowDialog, false otherwise</returns>
        /// <remarks>
        /// to guarantee correct license status, this method always
        /// recalculates the license status from the file system data.
        /// </remarks>
        private bool SetupWindow()
        {
            int CurrentYear;
            LicenseStatus LocLicStat;
            bool GetTrialAllowed;
            UIElement FocusControl = null;
            // Returns false before the window has loaded; the first real call comes from
            // Window_Loaded.
            if (!IsLoaded) return false;
            CurrentYear = DateTime.Now.Year;
            // The status is read fresh on every call, so after a registration or activation the
            // mode reflects the new license.
            LocLicStat = FileSLink.AppLicenseStatus;
            GetTrialAllowed = false;
            // With a current year later than the fixed start year the notice shows a range
            // "start-current"; otherwise it shows the start year alone.
            if (CurrentYear > 2011)
            {
                CopyrightStatementText.Text =
                    string.Format("Copyright(C) {0}-{1} VZ Systems Corporation.  All Rights Reserved.",
                    (2011), CurrentYear);
            }
            else
            {
                CopyrightStatementText.Text =
                    string.Format("Copyright(C) {0} VZ Systems Corporation.  All Rights Reserved.",
                    (2011));
            }
            // Shows ProductVersion from the version resource of the executing assembly's file.
            ApplicationVersionText.Text =
                string.Format(@"(Version: {0})",FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductVersion.ToString());
            switch (LocLicStat.StatusLevel)
            {
                // No usable license: the dialog offers the trial download and shows the manual
                // activation link.
                case AppLicenseStatus.Inactive:
                case AppLicenseStatus.LicenseInvalid:
                    m_PromptType = (LicensePromptType.NewInstall);
                    GetTrialAllowed = true;
                    break;
                case AppLicenseStatus.TrialLicense:
                    // A trial obtained by manual web activation may still be replaced by a
                    // downloaded trial key, so the trial button stays available; other trials only
                    // allow entering a product key.
                    if (LocLicStat.IsTmpWebActivation)
                    {
                        GetTrialAllowed = true;
                        m_PromptType = (LicensePromptType.UserActivatedDemo);
                    }
                    else
                    {
                        m_PromptType = (LicensePromptType.CurrentDemo);
                    }
                    break;
                case AppLicenseStatus.Upgradable:
                    m_PromptType = (LicensePromptType.CurrentUpgradable);
                    break;
                // Unhandled status levels hide the window and queue Close on the dispatcher at
                // Background priority, so the close runs after the current handler returns.
                // Returning false skips the rest of the setup.
                default: // unknown states are treated as close with no registration allowed.
                     Visibility = (Visibility.Hidden);
                     Dispatcher.BeginInvoke(DispatcherPriority.Background, new ThreadStart(delegate
                        { Close(); }));
                    return false;
            }
            // Collapsed by default; only the NewInstall mode makes the manual activation link
            // visible again.
            ManualActivationLinkPanel.Visibility = (Visibility.Collapsed);
            switch (m_PromptType)
            {
                case LicensePromptType.NewInstall:
                     // In every mode a non-empty m_ReplyNotifyText takes precedence over the
                     // default caption.
                     VerificationText.Text = string.IsNullOrEmpty(m_ReplyNotifyText) ? "No License" : m_ReplyNotifyText;
                    RegistrationNotifyText.Text =
                        "Thank You for installing Disk Spectra.  To activate the application you will need to acquire a license key.  " +
                        "A free trial license key allowing full application access for 14 days can be downloaded and installed using an internet connection, or you can enter a purchased product key at any time." +
                        Environment.NewLine + Environment.NewLine +
                        "Please make sure that you have an active internet connection before proceeding.  Online activation is required for both Trial and Purchased license keys.  No personally identifiable information is transmitted.";
                    FocusControl = GetTrialButton;
                    ManualActivationLinkPanel.Visibility = (Visibility.Visible);
                    break;
                case LicensePromptType.CurrentDemo:
                     VerificationText.Text = string.IsNullOrEmpty(m_ReplyNotifyText) ? 
                        "Demonstration Trial License" : m_ReplyNotifyText;
                    RegistrationNotifyText.Text =
                        "Thank You for evaluating Disk Spectra.  This computer currently has a trial license registered for demonstration purposes.  When the trial time period elapses Disk Spectra will remain fully functional as the basic (free) edition.  A purchased license key can be entered to enable other editions." +
                        Environment.NewLine + Environment.NewLine +
                        "To enter a license key, please make sure that you have an active internet connection before proceeding.  Online activation is required for license keys.  No personally identifiable information is transmitted.";
                    FocusControl = LicKeyText;
                    break;
                case LicensePromptType.UserActivatedDemo:
                    VerificationText.Text = string.IsNullOrEmpty(m_ReplyNotifyText) ?
                        "Manual Activation Trial License" : m_ReplyNotifyText;
                     RegistrationNotifyText.Text = 
                        "Thank You for evaluating Disk Spectra.  This computer currently has a trial license activated for demonstration purposes.  When the trial time period elapses Disk Spectra will remain fully functional as the basic (free) edition.  A purchased license key can be entered to enable other editions." +
                        Environment.NewLine + Environment.NewLine +
                        @"To enter a license key, please make sure that you have an active internet connection before proceeding.  Online activation is required for license keys.  No personally identifiable information is transmitted." +
                        Environment.NewLine + Environment.NewLine +
                        @"To test the different editions during the trial period, a Registered Trial License can be downloaded and installed using the ""Get Trial License"" button below.";
                    FocusControl = GetTrialButton;
                    break;
                case LicensePromptType.CurrentUpgradable:
                    // The caption depends on the edition; all four expired-trial levels share one
                    // caption.
                    switch (LocLicStat.LicenseLevel)
                    {
                        case AppLicenseLevel.FreeEdition:
                            VerificationText.Text = string.IsNullOrEmpty(m_ReplyNotifyText) ?
                                "Free Edition License" : m_ReplyNotifyText;
                            break;
                        case AppLicenseLevel.ProEdition:
                            VerificationText.Text = string.IsNullOrEmpty(m_ReplyNotifyText) ?
                                "Pro Edition License" : m_ReplyNotifyText;
                            break;
                        case AppLicenseLevel.PremiumEdition:
                             VerificationText.Text = string.IsNullOrEmpty(m_ReplyNotifyText) ?
                                "Premium Edition License" : m_ReplyNotifyText;
                            break;
                        case AppLicenseLevel.UltimateEdition:
                            VerificationText.Text = string.IsNullOrEmpty(m_ReplyNotifyText) ?
                                "Ultimate Edition License" : m_ReplyNotifyText;
                            break;
                        case AppLicenseLevel.TrialProExpired:
                        case AppLicenseLevel.TrialPremiumExpired:
                        case AppLicenseLevel.TrialUltimateExpired:
                        case AppLicenseLevel.TrialNoneExpired:
                            VerificationText.Text = string.IsNullOrEmpty(m_ReplyNotifyText) ?
                                "Expired Trial License" : m_ReplyNotifyText;
                            break;
                        // Same handling as the outer default: hide, queue Close and report
                        // failure.
                        default:
                            // any unknown states are treated as closed, no registration allowed
                             Visibility = (Visibility.Hidden);
                             Dispatcher.BeginInvoke(DispatcherPriority.Background, new ThreadStart(delegate
                                                                                                   { Close(); }));
                            return false;
                    }
                    RegistrationNotifyText.Text =
                        "Thank You for using Disk Spectra.  This window can be used to upgrade this edition of Disk Spectra by entering an appropriate new product license key." +
                        Environment.NewLine + Environment.NewLine + "To enter a new license key, please make sure that you have an active internet connection before proceeding.  Online activation is required for license keys.  No personally identifiable information is transmitted.";
                    FocusControl = LicKeyText;
                    break;
            }
            // The trial section is visible only for Inactive or LicenseInvalid status and for a
            // manually activated trial.
            TrialLicenseGrid.Visibility = GetTrialAllowed ? Visibility.Visible : Visibility.Collapsed;
            // Re-evaluated because the key box may already hold a valid key when the window is
            // rebuilt.
            CheckRegButton();
            if (!ReferenceEquals(null, FocusControl))
            {
                // Focus sets logical focus and Keyboard.Focus moves keyboard input, so typing goes
                // straight to the chosen control.
                FocusControl.Focus();
                Keyboard.Focus(FocusControl);
            }
            return true;
        }
#region Window runtime events
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The return value is ignored here. In an unknown state the queued Close still closes
            // the window, though the help binding and the message check below still run first.
            SetupWindow();
            CommandBindings.Add(new CommandBinding(ApplicationCommands.Help, F1HelpExecuted));
            // The message check is optional, and there is no guard against a second start because
            // Loaded runs once per show.
            if (AppOptions.DoMessagesCheck)
            {
                m_MsgCommWorker = new BackgroundWorker();
                m_MsgCommWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(MsgCommWorker_RunWorkerCompleted);
                m_MsgCommWorker.DoWork += new DoWorkEventHandler(MsgCommWorker_DoWork);
                m_MsgCommWorker.RunWorkerAsync();
            }
        }
        /// <summary>
        /// Runs on the worker thread and touches no UI. It builds a ProdVerReqMessages request from
        /// the link info, the assembly file version and the license revision level, and returns a
        /// MsgCommResult through e.Result.
        /// </summary>
        private void MsgCommWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            VZSvcLink.ProdRespMessages LocResMsgs = null;
            string OutText = null;
            bool ConnTimeOut = false;

            try
            {
                LicenseStatus LocLicStat = FileSLink.AppLicenseStatus;
                LicenseLinkInfo LocalLicInfo = FileSLink.AppLicLinkInfo;
                Assembly CurrentApp = Assembly.GetExecutingAssembly();
                FileVersionInfo LocalDLLVersInfo = FileVersionInfo.GetVersionInfo(CurrentApp.Location);
                VZSvcLink.ProdVerReqMessages RequestMessages =
                    new VZSvcLink.ProdVerReqMessages(
                        LocalLicInfo.LicProdReqID,
                        LocalLicInfo.LicProdReqInstID,
                        LocalDLLVersInfo.FileVersion,
                        LocLicStat.RevisionLevel);
                DateTime ResultTime;
                // The reply is cast with as, so a reply of any other type yields null without an
                // exception. That path produces a result with neither messages nor error.
                LocResMsgs =
                    wsLic.ProductRequest(RequestMessages, FSUtil.LicSvcAddress, FSUtil.ProxyServerAddress, FSUtil.BypassProxyOnLocal, out ResultTime) as VZSvcLink.ProdRespMessages;
            }
            catch (CommunicationException ex)
            {
                LocResMsgs = null;
                ConnTimeOut = true;
                OutText = ex.Message;
            }
            catch (Exception ex)
            {
                LocResMsgs = null;
                OutText = ex.Message;
            }
            // Any string in the "OutText" is an error message to be displayed.
            // The actual results are in the LocResMsgs (object of type VZSvcLink.ProdRespMessages)
            //
            if (string.IsNullOrEmpty(OutText))
                e.Result = new MsgCommResult(null, LocResMsgs);
            else
            {
                string ErrorText = string.Empty;
                ErrorText =
                    "There was an error communicating with the product information server.  Please be sure you have a valid and active connection to the internet and then try your operation again." + Environment.NewLine + Environment.NewLine;
                if (ConnTimeOut)
                    ErrorText +=
                        "The server may also be temporarily unavailable.  If you continue having problems, please try again in a short while." +
                        Environment.NewLine + Environment.NewLine;
                ErrorText += "If problems persist after verifying your internet connection and trying again, please let us know by sending an email to support@belrenex.com.";
                e.Result = new MsgCommResult(ErrorText, null);
            }
        }
        /// <summary>
        /// Runs on the UI thread. Completions from a worker other than the current m_MsgCommWorker
        /// are ignored, and the field is cleared before the result is used.
        /// </summary>
        private void MsgCommWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            BackgroundWorker CurrWorker = sender as BackgroundWorker;
            if (ReferenceEquals(null, CurrWorker)) return;
            if (!ReferenceEquals(CurrWorker, m_MsgCommWorker)) return;
            m_MsgCommWorker = null;
            // e.Error is set only if DoWork threw outside its own try block; that case is treated
            // like a failed request.
            if (ReferenceEquals(null, e.Error))
            {
                MsgCommResult LocResult = (MsgCommResult)e.Result;
                // check to see if the service access was successful
                if (!ReferenceEquals(null, LocResult.ResultMessages))
                {
                    // Reports to AppOptions whether the server returned at least one message.
                    AppOptions.MessageCheckComplete(
                        (LocResult.ResultMessages.Messages.Length > 0));
                    foreach (VZSvcLink.ProdMsg ProdMessage in LocResult.ResultMessages.Messages)
                    {
                        TextBlock MessageText = new TextBlock();
                        MessageText.TextWrapping = TextWrapping.Wrap;
                        MessageText.Foreground = Brushes.Black;
                        MessageText.FontSize = 11;
                        MessageText.FontFamily = new FontFamily("Tahoma");
                        MessageText.Margin = new Thickness(4, 6, 4, 6);
                        MessageText.FontWeight = FontWeights.Bold;
                        // optimized for simple message strings with no hyperlinks
                        if ((ProdMessage.MsgSegments.Length == 1) &&
                            (ProdMessage.MsgSegments[0] != null))
                        {
                            MessageText.Text = ProdMessage.MsgSegments[0].MsgStr;
                        }
                        else 
                        {
                            // message has multiple segments and possibly
                            // hyperlink data
                            foreach (VZSvcLink.ProdMsgStr MsgSegment in ProdMessage.MsgSegments)
                            {
                                // ProdMsgLink segments become clickable hyperlinks; every other
                                // segment becomes a plain Run.
                                if (MsgSegment is VZSvcLink.ProdMsgLink)
                                {
                                    // hypertext link string
                                    VZSvcLink.ProdMsgLink LinkSegment = (VZSvcLink.ProdMsgLink)MsgSegment;
                                    Hyperlink HyperLink = new Hyperlink();
                                    HyperLink.NavigateUri = new Uri(HttpUtility.UrlDecode(LinkSegment.StrLink));
                                    HyperLink.Inlines.Add(new Run(LinkSegment.MsgStr));
                                    // A Click handler is needed because HyperLink_Click opens the
                                    // address itself.
                                    HyperLink.Click += new RoutedEventHandler(HyperLink_Click);
                                    MessageText.Inlines.Add(HyperLink);
                                }
                                else
                                {
                                    // normal message string
                                    Run Segment = new Run(MsgSegment.MsgStr);
                                    MessageText.Inlines.Add(Segment);
                                }
                            }
                        }
                        MessagesPanel.Children.Add(MessageText);
                    }
                    // The border is shown only when at least one message was added; an empty reply
                    // leaves it collapsed.
                    MessagesBorder.Visibility = (MessagesPanel.Children.Count > 0) ? Visibility.Visible : Visibility.Collapsed;
                }
                else if (!string.IsNullOrEmpty(LocResult.ErrorString))
                {
                    // A failed message check reveals the proxy settings section, since a proxy may
                    // be what blocks the connection.
                    ConfigProxyGrid.Visibility = (Visibility.Visible);
                }
            }
            else
                ConfigProxyGrid.Visibility = (Visibility.Visible);
        }
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
        /// <summary>
        /// A non-empty text starts the busy state and a null or empty one ends it. The text is
        /// assigned first so the status line is correct when it becomes visible.
        /// </summary>
        private void ShowWork(string WorkStatusText)
        {
            StatusText.Text = WorkStatusText;
            if (string.IsNullOrEmpty(WorkStatusText))
                InternetXFerActive = (false);
            else
                InternetXFerActive = (true);
        }
        private void GetTrialButton_Click(object sender, RoutedEventArgs e)
        {
            // Ignored while a license request is already running.
            if (!ReferenceEquals(null, m_LicCommWorker)) return;
            m_LicCommWorker = new BackgroundWorker();
            // Handlers are attached and the UI is locked before RunWorkerAsync, so the completion
            // cannot arrive to an unlocked window.
            m_LicCommWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(LicCommWorker_RunWorkerCompleted);
            m_LicCommWorker.DoWork += new DoWorkEventHandler(LicCommWorker_DoWork);
            ShowWork("Acquiring Trial License...");
            m_LicCommWorker.RunWorkerAsync(new LicenseCommRequest(LicCommType.TrialLicense));
        }
        /// <summary>
        /// Runs on the worker thread and returns a LicenseCommResult in e.Result. A trial request
        /// runs: ask for a trial key, register that key with the server, check the reply locally
        /// with ConfirmLicenseCode, install it with RegisterLicKey, then send the install result
        /// back in a confirm request. A register request skips the first step and uses the typed
        /// key. Every failure becomes an exception caught below, whose only role is to set
        /// ErrorText.
        /// </summary>
        private void LicCommWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            LicenseCommRequest LocLicRequest = (LicenseCommRequest)e.Argument;
            string ErrorText = null;
            bool ConnTimeOut = false;
            bool DllError = false;
            bool UseTempTrialKey = false;
            // Zero means RegisterLicKey succeeded. A non-zero code is shown as eight hex digits,
            // e.g. 26 appears as "#0000001A".
            uint RegKeyError = 0;
            string ResultMsg = string.Empty;
            // Read once so both branches use the same status instance for confirming and
            // registering.
            LicenseStatus LocLicStat = FileSLink.AppLicenseStatus;
            switch (LocLicRequest.CommType)
            {
                case LicCommType.TrialLicense:
                    try
                    {
                        LicenseLinkInfo LocalLicInfo = FileSLink.AppLicLinkInfo;
                        Assembly CurrentApp = Assembly.GetExecutingAssembly();
                        FileVersionInfo LocalDLLVersInfo = FileVersionInfo.GetVersionInfo(CurrentApp.Location);
                        VZSvcLink.ProdVerReqTrialLic RequestTrialLic =
                            new VZSvcLink.ProdVerReqTrialLic(
                                LocalLicInfo.LicProdReqID,
                                LocalLicInfo.LicProdReqInstID,
                                LocalDLLVersInfo.FileVersion,
                                LocalLicInfo.LicProdReqVer
                                );
                        DateTime LocDate;
                        VZSvcLink.ProdRespTrialLic ResultCommand =
                            wsLic.ProductRequest(RequestTrialLic, FSUtil.LicSvcAddress, FSUtil.ProxyServerAddress, FSUtil.BypassProxyOnLocal, out LocDate) as VZSvcLink.ProdRespTrialLic;
                        // A missing reply or an empty key is treated as a communication failure.
                        if (ReferenceEquals(null, ResultCommand))
                            throw new ApplicationException(c_CommunicationsExceptionMoniker);
                        if (string.IsNullOrEmpty(ResultCommand.LicKey))
                            throw new ApplicationException(c_CommunicationsExceptionMoniker);
                        VZSvcLink.ProdVerReqRegLicense RequestRegLicense =
                            new VZSvcLink.ProdVerReqRegLicense(
                                LocalLicInfo.LicProdReqID,
                                LocalLicInfo.LicProdReqInstID,
                                LocalDLLVersInfo.FileVersion,
                                ResultCommand.LicKey);
                        VZSvcLink.ProdRespLicReg LicResp =
                            wsLic.ProductRequest(RequestRegLicense, FSUtil.LicSvcAddress, FSUtil.ProxyServerAddress, FSUtil.BypassProxyOnLocal, out LocDate) as VZSvcLink.ProdRespLicReg;
                        if (ReferenceEquals(null, LicResp))
                            throw new ApplicationException(c_CommunicationsExceptionMoniker);
                        // A ConfirmID of zero is treated as the server refusing the registration.
                        if (LicResp.ConfirmID == 0)
                            throw new ApplicationException(c_CommunicationsExceptionMoniker);
                        if (!LocLicStat.ConfirmLicenseCode(ResultCommand.LicKey, LicResp.ConfirmID, LicResp.ProdRegActivation))
                            throw new ApplicationException(c_CommunicationsExceptionMoniker);
                        VZSvcLink.ProdVerReqRegConfirm RequestRegConfirm =
                            new VZSvcLink.ProdVerReqRegConfirm(
                                LocalLicInfo.LicProdReqID,
                                LocalLicInfo.LicProdReqInstID,
                                LocalDLLVersInfo.FileVersion,
                                LicResp.ConfirmID);
                        // ProdRegTime is converted to a span measured from DateTime.MinValue, i.e.
                        // its tick count. For example, MinValue plus 3 days becomes a span of 3
                        // days.
                        TimeSpan LocTime = LicResp.ProdRegTime - DateTime.MinValue;
                        RegKeyError = LocLicStat.RegisterLicKey(ResultCommand.LicKey, LicResp.ConfirmID,
                            LicResp.ProdRegActivation, LocTime);
                        // The local install result is attached to the confirm request, and the
                        // confirm is sent before RegKeyError is checked, so the server learns of a
                        // failed install too.
                        RequestRegConfirm.SetResult(RegKeyError);
                        VZSvcLink.ProdRespLicRegConfirm RegConfirm =
                            wsLic.ProductRequest(RequestRegConfirm, FSUtil.LicSvcAddress, FSUtil.ProxyServerAddress, FSUtil.BypassProxyOnLocal, out LocDate) as VZSvcLink.ProdRespLicRegConfirm;
                        if (RegKeyError != 0)
                        {
                            // The flag is set before throwing because the catch keeps only the
                            // message. The flag later selects the install-error text and marks the
                            // result as an install error.
                            DllError = true;
                            throw new ApplicationException(c_InstallationsExceptionMoniker);
                        }
                        // A confirmed reply supplies the message that becomes the new caption; an
                        // unconfirmed one is a communication failure.
                        if (RegConfirm.Confirmed)
                            ResultMsg = RegConfirm.ProdConfirmMsg;
                        else
                            throw new ApplicationException(c_CommunicationsExceptionMoniker);
                    }
                    catch (CommunicationException ex)
                    {
                        ConnTimeOut = true;
                        ErrorText = ex.Message;
                    }
                    catch (Exception ex)
                    {
                        ErrorText = ex.Message;
                    }
                    if (string.IsNullOrEmpty(ErrorText))
                        e.Result = new LicenseCommResult(LocLicRequest, string.Empty, false, false, ResultMsg);
                    else
                    {
                        // On any trial failure a temporary trial key is tried locally. When that
                        // succeeds, the caption becomes "Using Temporary Trial License" and the
                        // error text explains the limited runs.
                        UseTempTrialKey = LocLicStat.AssignTrialKey();
                        string ErrorMsgText = string.Empty;
                        if (DllError)
                        {
                            ErrorMsgText =
                                string.Format(
                                "There was a problem installing the trial license key on this computer.  Please be sure you are running the application with full administrative privileges and try this operation again.{0}{0}If you continue having problems registering your license, please contact us via email at support@belrenex.com and reference error code #{1:X8}",
                                    Environment.NewLine, RegKeyError);
                            if (UseTempTrialKey)
                            {
                                ResultMsg = @"Using Temporary Trial License";
                                ErrorMsgText += Environment.NewLine + Environment.NewLine +
                                    @"The application will run a limited number of times using a temporary trial key but the full trial edition will not be available until a valid trial license key is downloaded and registered.";
                            }
                        }
                        else
                        {
                            ErrorMsgText =
                                "There was an error communicating with the license registration server.  Please be sure you have a valid and active connection to the internet and then try your operation again." +
                                Environment.NewLine + Environment.NewLine;
                            if (ConnTimeOut)
                                ErrorMsgText +=
                                    "The server may also be temporarily unavailable.  If you continue having problems, please try again in a short while." +
                                    Environment.NewLine + Environment.NewLine;
                            ErrorMsgText += "If problems persist after verifying your internet connection and trying again, please let us know by sending an email to support@belrenex.com.";
                            if (UseTempTrialKey)
                            {
                                ResultMsg = @"Using Temporary Trial License";
                                ErrorMsgText += Environment.NewLine + Environment.NewLine +
                                    @"The application will run a limited number of times using a temporary trial key but the full trial edition will not be available until a valid trial license key is downloaded and registered.";
                            }
                        }
                        // InstallError here is true only for a failed local install; communication
                        // failures pass false.
                        e.Result = new LicenseCommResult(LocLicRequest, ErrorMsgText, DllError, UseTempTrialKey, ResultMsg);
                    }
                    break;
                // Registers the typed key with the same register, check, install and confirm steps
                // as the trial branch, but without the temporary-key fallback.
                case LicCommType.RegisterLicense:
                    try
                    {
                        LicenseLinkInfo LocalLicInfo = FileSLink.AppLicLinkInfo;
                        Assembly CurrentApp = Assembly.GetExecutingAssembly();
                        FileVersionInfo LocalDLLVersInfo = FileVersionInfo.GetVersionInfo(CurrentApp.Location);
                        VZSvcLink.ProdVerReqRegLicense RequestRegLicense =
                            new VZSvcLink.ProdVerReqRegLicense(
                                LocalLicInfo.LicProdReqID,
                                LocalLicInfo.LicProdReqInstID,
                                LocalDLLVersInfo.FileVersion,
                                LocLicRequest.InputText);
                        DateTime LocDate;
                        VZSvcLink.ProdRespLicReg LicResp =
                            wsLic.ProductRequest(RequestRegLicense, FSUtil.LicSvcAddress, FSUtil.ProxyServerAddress, FSUtil.BypassProxyOnLocal, out LocDate) as VZSvcLink.ProdRespLicReg;
                        if (ReferenceEquals(null, LicResp))
                            throw new ApplicationException(c_CommunicationsExceptionMoniker);
                        if (LicResp.ConfirmID == 0)
                            throw new ApplicationException(c_CommunicationsExceptionMoniker);
                        // The local check uses the key as entered, in its dashed form.
                        if (!LocLicStat.ConfirmLicenseCode(LocLicRequest.InputText, LicResp.ConfirmID, LicResp.ProdRegActivation))
                            throw new ApplicationException(c_CommunicationsExceptionMoniker);
                        VZSvcLink.ProdVerReqRegConfirm RequestRegConfirm =
                            new VZSvcLink.ProdVerReqRegConfirm(
                                LocalLicInfo.LicProdReqID,
                                LocalLicInfo.LicProdReqInstID,
                                LocalDLLVersInfo.FileVersion,
                                LicResp.ConfirmID);
                        TimeSpan LocTime = LicResp.ProdRegTime - DateTime.MinValue;
                        RegKeyError = LocLicStat.RegisterLicKey(LocLicRequest.InputText, LicResp.ConfirmID,
                            LicResp.ProdRegActivation, LocTime);
                        RequestRegConfirm.SetResult(RegKeyError);
                        VZSvcLink.ProdRespLicRegConfirm RegConfirm =
                            wsLic.ProductRequest(RequestRegConfirm, FSUtil.LicSvcAddress, FSUtil.ProxyServerAddress, FSUtil.BypassProxyOnLocal, out LocDate) as VZSvcLink.ProdRespLicRegConfirm;
                        // A missing confirm reply counts as a communication failure.
                        if (ReferenceEquals(null, RegConfirm))
                            throw new ApplicationException(c_CommunicationsExceptionMoniker);
                        if (RegConfirm.Confirmed)
                            ResultMsg = RegConfirm.ProdConfirmMsg;
                        else
                            throw new ApplicationException(c_CommunicationsExceptionMoniker);
                   }
                    catch (CommunicationException ex)
                    {
                        ConnTimeOut = true;
                        ErrorText = ex.Message;
                    }
                    catch (Exception ex)
                    {
                        ErrorText = ex.Message;
                    }
                    if (string.IsNullOrEmpty(ErrorText))
                        e.Result = new LicenseCommResult(LocLicRequest, string.Empty, false, false, ResultMsg);
                    else
                    {
                        string ErrorMsgText = string.Empty;
                        if (DllError)
                        {
                            ErrorMsgText =
                                string.Format(
                                "There was a problem installing the license key on this computer.  Please be sure you are running the application with full administrative privileges and that the key is entered exactly as you received it, and try this operation again.{0}{0}If you continue having problems registering your license, please contact us via email at support@belrenex.com and reference error code #{1:X8}",
                                    Environment.NewLine, RegKeyError);
                        }
                        else
                        {
                            ErrorMsgText =
                                "There was an error communicating with the license registration server.  Please be sure you have a valid and active connection to the internet and that the key is entered exactly as you received it, and then try your operation again." +
                                Environment.NewLine + Environment.NewLine;
                            if (ConnTimeOut)
                                ErrorMsgText +=
                                    "The server may also be temporarily unavailable.  If you continue having problems, please try again in a short while." +
                                    Environment.NewLine + Environment.NewLine;
                            ErrorMsgText += "If problems persist after verifying your internet connection and license key and trying again, please let us know by sending an email to support@belrenex.com.";
                        }
                        // TemporaryInstall is false because this branch never assigns a temporary
                        // key.
                        e.Result = new LicenseCommResult(LocLicRequest, ErrorMsgText, DllError, false, ResultMsg);
                    }
                    break;
                default:
                    break;
            }
        }
        /// <summary>
        /// Runs on the UI thread. The worker identity check drops stale completions, and the field
        /// is cleared before ShowWork re-enables the buttons, so a new request can start right
        /// after.
        /// </summary>
        private void LicCommWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            BackgroundWorker CurrWorker = sender as BackgroundWorker;
            if (ReferenceEquals(null, CurrWorker)) return;
            if (!ReferenceEquals(CurrWorker, m_LicCommWorker)) return;
            m_LicCommWorker = null;
            ShowWork(null);
            if (!ReferenceEquals(null, e.Error))
            {
                // Covers exceptions that escaped DoWork itself, as opposed to errors DoWork
                // reported in its result.
                MessageBox.Show(e.Error.Message, @"Registration Communication Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            else
            {
                LicenseCommResult LocResult = (LicenseCommResult)e.Result;
                // A non-empty result string becomes the caption for this and later SetupWindow
                // calls.
                if (!string.IsNullOrEmpty(LocResult.ResultString))
                    m_ReplyNotifyText = LocResult.ResultString;
                if (!string.IsNullOrEmpty(LocResult.ErrorString))
                {
                    // Install errors are shown alone. Communication errors also reveal the proxy
                    // settings section.
                    if (LocResult.InstallError)
                        MessageBox.Show(LocResult.ErrorString, @"License Registration Error",
                            MessageBoxButton.OK, MessageBoxImage.Error);
                    else
                    {
                        MessageBox.Show(LocResult.ErrorString, @"Registration Communication Error",
                            MessageBoxButton.OK, MessageBoxImage.Error);
                        ConfigProxyGrid.Visibility = (Visibility.Visible);
                    }
                }
                else
                {
                    // On success the key box is cleared; the TextChanged handler then disables the
                    // register button.
                    LicKeyText.Text = string.Empty;
                }

            }
            // Rebuilt in every outcome so the mode, caption and trial section reflect the license
            // now on disk.
            SetupWindow();
        }
        /// <summary>
        /// Enables the register button only for a key shaped as 25 letters or digits, or as five
        /// groups of five letters or digits joined by dashes. char.IsLetterOrDigit also accepts
        /// non-ASCII letters and digits.
        /// </summary>
        private void CheckRegButton()
        {
            // Called from TextChanged and from the InternetXFerActive setter, which can happen
            // before load; the button is left unchanged until then.
            if (!IsLoaded) return;
            string InputString = LicKeyText.Text.Trim();
            // For example, "ABCDE12345ABCDE12345ABCDE" has 25 letters or digits and enables the
            // button.
            if (InputString.Length == 25)
            {
                for (int Count = 0; Count < (InputString.Length); Count++)
                {
                    if (!char.IsLetterOrDigit(InputString[Count]))
                    {
                        RegisterLicButton.IsEnabled = (false);
                        return;
                    }
                }
                RegisterLicButton.IsEnabled = (true);
            }
            else if (InputString.Length == 29)
            {
                string[] KeySegments = InputString.Split('-');
                if (KeySegments.Length == 5)
                {
                    int Count;
                    foreach (string Segment in KeySegments)
                    {
                        if (Segment.Length == 5)
                        {
                            for (Count = 0; Count < (Segment.Length); Count ++)
                            {
                                if (!char.IsLetterOrDigit(Segment[Count]))
                                {
                                    RegisterLicButton.IsEnabled = (false);
                                    return;
                                }
                            }
                        }
                        else
                        {
                            RegisterLicButton.IsEnabled = (false);
                            return;
                        }
                    }
                    RegisterLicButton.IsEnabled = true;
                    return;
                }
            }
            // Every other length, or a 29-character text that does not split into five parts,
            // disables the button.
            RegisterLicButton.IsEnabled = (false);
        }
        private void LicKeyText_TextChanged(object sender, TextChangedEventArgs e)
        {
            CheckRegButton();
        }
        private void RegisterLicButton_Click(object sender, RoutedEventArgs e)
        {
            // Trimmed the same way as in CheckRegButton, so the lengths checked here match what
            // enabled the button.
            string KeyText = LicKeyText.Text.Trim();
            // A 25-character key is rewritten into the dashed form sent to the server. For
            // example, "AAAAABBBBBCCCCCDDDDDEEEEE" becomes "AAAAA-BBBBB-CCCCC-DDDDD-EEEEE".
            if (KeyText.Length == 25)
                KeyText = KeyText.Substring(0, 5) + "-" + KeyText.Substring(5, 5) +
                    "-" + KeyText.Substring(10, 5) + "-" + KeyText.Substring(15, 5) +
                    "-" + KeyText.Substring(20, 5);
            // Characters are not re-checked here; the button is enabled only through
            // CheckRegButton.
            if (KeyText.Length != 29) return;
            // Ignored while a license request is already running.
            if (!ReferenceEquals(null, m_LicCommWorker)) return;
            m_LicCommWorker = new BackgroundWorker();
            m_LicCommWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(LicCommWorker_RunWorkerCompleted);
            m_LicCommWorker.DoWork += new DoWorkEventHandler(LicCommWorker_DoWork);
            ShowWork("Registering License...");
            m_LicCommWorker.RunWorkerAsync(new LicenseCommRequest(LicCommType.RegisterLicense, KeyText));
        }
        private void HyperLink_Click(object sender, RoutedEventArgs e)
        {
            Hyperlink LocSender = sender as Hyperlink;
            if (ReferenceEquals(null, LocSender)) return;
            // The link's absolute address is handed to FileSLink.OpenDoc to open.
            FileSLink.OpenDoc(LocSender.NavigateUri.AbsoluteUri);
        }
#endregion

        /// <summary>
        /// Shows the manual activation dialog owned by this window and acts only when it returns
        /// true. Any exception from RegisterActivationCode is reported as an invalid code. On
        /// success a thank-you caption is stored, and the window is rebuilt in both cases so the
        /// status reflects the result.
        /// </summary>
        private void TrialActivateLink_Click(object sender, RoutedEventArgs e)
        {
            TrialOnlineActivation OnlineActivation = new TrialOnlineActivation();
            OnlineActivation.Owner = this;
            if (OnlineActivation.ShowDialog() == true)
            {
                string LocValue = OnlineActivation.ActivationCode;
                LicenseStatus LocLicStat = FileSLink.AppLicenseStatus;
                bool DllError = false;
                try
                {
                    LocLicStat.RegisterActivationCode(LocValue);
                }
                catch (Exception)
                {
                    DllError = true;
                }
                if (DllError)
                {
                    MessageBox.Show(@"The trial license activation code was not valid.  Please try entering the code again.",
                        @"Trial License Activation Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                else
                {
                    m_ReplyNotifyText = @"Thank You for activating your trial license!!";
                }
                SetupWindow();
            }
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
        }

        /// <summary>
        /// WebProxy here is a dialog type with Owner and ShowDialog, not System.Net.WebProxy. It is
        /// shown modally over this window and its result is not used.
        /// </summary>
        private void SetProxyButton_Click(object sender, RoutedEventArgs e)
        {
            WebProxy SetProxy = new WebProxy();
            SetProxy.Owner = this;
            SetProxy.ShowDialog();
        }
    }
}
