using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace com.belrenex.diskspectra
{
    using System.Linq;
    using System.ComponentModel;
    using System.Windows;
    using System.Windows.Media;
    using System.Windows.Media.Animation;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Documents;
    using System.Windows.Media.Effects;
    using System.Reflection;
    using System.Web;

    using com.belrenex.diskspectra.link;

    using com.belrenex.web.service.client;
    using com.belrenex.web.comm.svc.common;

    /// <summary>
    /// Interaction logic for About.xaml
    /// </summary>
    public partial class About : Window
    {
        /// <summary>
        /// A worker field is non-null while its request is pending; the start methods return early
        /// when it is set, so only one request of each kind runs. The completion handlers ignore
        /// any worker that no longer matches its field. m_UpdatesCommWorker is cleared only when
        /// the worker reports an error, so after a successful update check it stays set and later
        /// clicks return at once.
        /// </summary>
        private BackgroundWorker
            m_MsgCommWorker = null,
            m_UpdatesCommWorker = null;

        /// <summary>
        /// The running transfer storyboard. Whether it is null is the only state InternetXFerActive
        /// reads, and it is assigned only in that property's setter.
        /// </summary>
        private Storyboard
            m_ActiveXFerBoard = null;

        /// <summary>
        /// The "Checking for messages..." notice added by a user-started check, kept so the
        /// completion handler can remove exactly that block; null while no such notice is shown.
        /// </summary>
        TextBlock
            m_GettingMessagesBlock = null;

        /// <summary>
        /// Setting true looks up the DataTransfer storyboard, loops it forever, shows the animation
        /// canvas and status text, and disables the update and license buttons; setting false stops
        /// it and reverses that. Each branch acts only on a real change, so setting the same value
        /// twice does nothing.
        /// </summary>
        private bool InternetXFerActive
        {
            get
            {
                return (!object.ReferenceEquals(null, m_ActiveXFerBoard));
            }
            set
            {
                if (value)
                {
                    if (object.ReferenceEquals(null, m_ActiveXFerBoard))
                    {
                        // FindResource throws if no resource has this key; the storyboard is
                        // started again each time this branch runs.
                        m_ActiveXFerBoard = (Storyboard)this.FindResource("DataTransfer");

                        m_ActiveXFerBoard.RepeatBehavior = RepeatBehavior.Forever;
                        m_ActiveXFerBoard.Begin();

                        this.DataXFerCanvas.Visibility = System.Windows.Visibility.Visible;
                        this.StatusText.Visibility = System.Windows.Visibility.Visible;

                        this.CheckForUpdatesButton.IsEnabled = false;
                        this.EnterUpgradeLicense.IsEnabled = false;
                    }
                }
                else
                {
                    if (!object.ReferenceEquals(null, m_ActiveXFerBoard))
                    {
                        m_ActiveXFerBoard.Stop();
                        m_ActiveXFerBoard = null;

                        this.DataXFerCanvas.Visibility = System.Windows.Visibility.Collapsed;
                        this.StatusText.Visibility = System.Windows.Visibility.Collapsed;
                        // With no updates worker left, the update button is enabled again. While
                        // the worker field is still set, as after a successful update check, the
                        // button is collapsed instead, so the check is no longer offered from this
                        // window.
                        if (object.ReferenceEquals(null, m_UpdatesCommWorker))
                        {
                            this.CheckForUpdatesButton.IsEnabled = true;
                        }
                        else
                        {
                            this.CheckForUpdatesButton.Visibility = System.Windows.Visibility.Collapsed;
                        }

                        this.EnterUpgradeLicense.IsEnabled = true;
                    }
                }
            }
        }

        /// <summary>
        /// Bound to ApplicationCommands.Help in Window_Loaded, so F1 opens the About_Window topic
        /// of the help file.
        /// </summary>
        private void F1HelpExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            HelpHelper.ShowHelpContextTopic("DiskSpectraHelp.chm", "About_Window");
        }

        /// <summary>
        /// Carries the outcome of a message check from the worker thread to the completion handler
        /// through e.Result. ErrorString holds user-facing text after an exception; ResultMessages
        /// holds the server reply otherwise. Both are null when the reply is not a
        /// ProdRespMessages.
        /// </summary>
        private struct MsgCommResult
        {
            public string ErrorString;
            public ProdRespMessages ResultMessages;

            public MsgCommResult(string ErrorTxt, ProdRespMessages Messages)
            {
                this.ErrorString = ErrorTxt;
                this.ResultMessages = Messages;
            }
        }

        /// <summary>
        /// Same role as MsgCommResult for the update check: either an error text or the
        /// ProdRespUpdates reply, both null when the reply has another type.
        /// </summary>
        private struct UpdatesCommResult
        {
            public string ErrorString;
            public ProdRespUpdates ResultUpdates;

            public UpdatesCommResult(string ErrorTxt, ProdRespUpdates Updates)
            {
                this.ErrorString = ErrorTxt;
                this.ResultUpdates = Updates;
            }
        }

        /// <summary>
        /// The demo edition picked with the radio buttons. It stays null until a Checked handler
        /// runs, and Button_Click writes it to FileSLink only when it has a value.
        /// </summary>
        private System.Nullable<AppLicenseLevel>
            m_SetNewDemoLevel = null;

        public About()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Rebuilds all license-dependent text and visibility from FileSLink, FSUtil and
        /// AppOptions. Because it runs again after the license dialog, each branch sets the
        /// visibility of both the demo grid and the license grid instead of relying on the previous
        /// layout.
        /// </summary>
        private void LayoutWindow()
        {
            int
                nCurrYear = DateTime.Now.Year;

            this.ApplicationEditionText.Text = FSUtil.GetLicenseDisplayString();
            // Uses ProductVersion from the file version resource of the executing assembly, not
            // its assembly version.
            this.ApplicationVersionText.Text = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductVersion.ToString();
            if (nCurrYear > 2011)
            {
                this.CopyrightStatementText.Text = string.Format("Copyright(C) {0}-{1} Contoso Software Corporation.  All Rights Reserved.", 2011, nCurrYear);
            }
            else
            {
                this.CopyrightStatementText.Text = string.Format("Copyright(C) {0} Contoso Software Corporation.  All Rights Reserved.", 2011);
            }

            // The update button is offered only when AppOptions allows update checks.
            this.CheckForUpdatesButton.Visibility = (AppOptions.AllowUpdatesCheck) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

            if (FSUtil.LicenseIsDemo)
            {
                LicenseStatus
                    licStat = FileSLink.AppLicenseStatus;

                this.LicenseInfoGrid.Visibility = System.Windows.Visibility.Collapsed;
                this.DemoInfoGrid.Visibility = System.Windows.Visibility.Visible;
                // A temporary web activation hides the edition selector, so such a trial cannot
                // switch its demo level here. Other trials get the radio set preselected from the
                // current level.
                if (licStat.IsTmpWebActivation)
                {
                    this.DemoNoticeText.Text = "The current application license is a time-limited trial license used for demonstration purposes.  When the time limit expires, unregistered licenses will automatically " +
                                "revert to the Basic (Free) edition.";

                    this.DemoSelectGrid.Visibility = System.Windows.Visibility.Collapsed;
                }
                else
                {
                    this.DemoNoticeText.Text = "The current application license is a time-limited trial license used for demonstration purposes.  When the time limit expires, unregistered licenses will automatically " +
                                "revert to the Basic (Free) edition.  Users can use this window to enter a purchased product license key or select the demonstration edition to run.";

                    this.DemoSelectGrid.Visibility = System.Windows.Visibility.Visible;
                    // DemoPremium maps to ItermediateDemoRadio and DemoPro to EntryDemoRadio;
                    // DemoFree and any level not listed fall to FreeDemoRadio. Setting IsChecked
                    // raises Checked, so if the radios are wired to the handlers below,
                    // m_SetNewDemoLevel takes the current level before the user changes anything.
                    switch (FileSLink.LicenseLevel)
                    {
                        case AppLicenseLevel.DemoPremium:
                            this.ItermediateDemoRadio.IsChecked = true;
                            break;
                        case AppLicenseLevel.DemoPro:
                            this.EntryDemoRadio.IsChecked = true;
                            break;
                        case AppLicenseLevel.DemoUltimate:
                            this.FullDemoRadio.IsChecked = true;
                            break;
                        default:
                            this.FreeDemoRadio.IsChecked = true;
                            break;
                    }
                }

                // The expiry line is set only when Expiration is not null; {0:d} formats it with
                // the current culture's short date pattern.
                if (!object.ReferenceEquals(null, licStat.Expiration))
                {
                    this.DemoExpireText.Text = string.Format("Trial Period Expires: {0:d}", licStat.Expiration);
                }
            }
            else
            {
                // Registered licenses: Ultimate has nothing to upgrade to, so the upgrade button
                // is hidden and the notice is emptied. Free relabels the button, and the other
                // editions keep whatever caption the button already has.
                if (FileSLink.LicenseLevel == AppLicenseLevel.UltimateEdition)
                {
                    this.EnterUpgradeLicense.Visibility = System.Windows.Visibility.Collapsed;
                    this.LicenseNoticeText.Text = string.Empty;
                }
                else
                {
                    this.EnterUpgradeLicense.Visibility = System.Windows.Visibility.Visible;
                    if (FileSLink.LicenseLevel == AppLicenseLevel.FreeEdition)
                    {
                        this.EnterUpgradeLicense.Content = "Enter Product License";
                        this.LicenseNoticeText.Text = "This is the basic free edition of Disk Spectra.  To upgrade to the " +
                        "Pro, Premium, or Ultimate edition please enter a product license key.";
                    }
                    else
                    {
                        this.LicenseNoticeText.Text = "The current application license is registered.  To upgrade the product license level please enter the new " +
                        "license key for the appropriate edition.";
                    }
                }

                this.DemoInfoGrid.Visibility = System.Windows.Visibility.Collapsed;
                this.LicenseInfoGrid.Visibility = System.Windows.Visibility.Visible;
            }
        }

        /// <summary>
        /// Sets the status text, then starts the transfer animation for non-empty text. Null or
        /// empty text stops it, which also re-enables or collapses the update button through
        /// InternetXFerActive.
        /// </summary>
        private void ShowWork(string WorkStatusText)
        {
            this.StatusText.Text = WorkStatusText;
            if (string.IsNullOrEmpty(WorkStatusText))
            {
                this.InternetXFerActive = false;
            }
            else
            {
                this.InternetXFerActive = true;
            }
        }

        /// <summary>
        /// Layout comes first so the license text is in place. A configured automatic message check
        /// starts silently, with no notice; otherwise the manual button is shown when message
        /// checks are allowed.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            this.LayoutWindow();

            this.CommandBindings.Add(new CommandBinding(ApplicationCommands.Help, this.F1HelpExecuted));

            if (AppOptions.DoMessagesCheck)
            {
                this.CheckForMessages(false);
            }
            else
            {
                if (AppOptions.AllowMessagesCheck)
                {
                    this.CheckForMessagesButton.Visibility = System.Windows.Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// Hides the manual button, optionally posts a notice, and then starts a worker unless one
        /// is already running. m_GettingMessagesBlock is reused, so repeated calls add at most one
        /// notice, and the completion handler removes it.
        /// </summary>
        private void CheckForMessages(bool WithNotice)
        {
            this.CheckForMessagesButton.Visibility = System.Windows.Visibility.Collapsed;
            if (WithNotice && object.ReferenceEquals(null, m_GettingMessagesBlock))
            {
                m_GettingMessagesBlock = this.AddNoticeText("Checking for messages...", false);
            }

            if (!object.ReferenceEquals(null, m_MsgCommWorker))
            {
                return;
            }

            // Handlers are attached before RunWorkerAsync so no completion is missed. A worker
            // started on the UI thread raises RunWorkerCompleted back on that thread, which lets
            // the handler update controls.
            m_MsgCommWorker = new BackgroundWorker();
            m_MsgCommWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(MsgCommWorker_RunWorkerCompleted);
            m_MsgCommWorker.DoWork += new DoWorkEventHandler(MsgCommWorker_DoWork);
            m_MsgCommWorker.RunWorkerAsync();
        }

        /// <summary>
        /// Runs on a thread-pool thread and touches no controls. It builds a ProdVerReqMessages
        /// from the license link IDs, the file version of the executing assembly and the license
        /// revision level. It sends the request through LicSvc with the proxy settings read from
        /// FSUtil at call time, and it always leaves a MsgCommResult in e.Result.
        /// </summary>
        private void MsgCommWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            ProdRespMessages
                prodResult = null;
            string
                strLastMsg = null;
            bool
                timeoutExc = false;

            LicenseStatus licStat;
            LicenseLinkInfo licLnkInfo;
            Assembly assyExec;
            FileVersionInfo fiMainMod;
            ProdVerReqMessages prodReqMsg;
            DateTime dtSrvTime;

            try
            {
                licStat = FileSLink.AppLicenseStatus;
                licLnkInfo = FileSLink.AppLicLinkInfo;
                assyExec = Assembly.GetExecutingAssembly();
                fiMainMod = FileVersionInfo.GetVersionInfo(assyExec.Location);
                prodReqMsg = new ProdVerReqMessages(licLnkInfo.LicProdReqID, licLnkInfo.LicProdReqInstID,
                    fiMainMod.FileVersion, licStat.RevisionLevel);
                // The as-cast yields null for a reply of another type. That case gives a result
                // with neither messages nor error text, and the completion handler then shows
                // nothing.
                prodResult = LicSvc.ProductRequest(prodReqMsg, FSUtil.LicSvcAddress, FSUtil.ProxyServerAddress,
                    FSUtil.BypassProxyOnLocal, out dtSrvTime) as ProdRespMessages;
            }
            catch (System.ServiceModel.CommunicationException err)
            {
                prodResult = null;
                // A CommunicationException adds a paragraph saying the server may be temporarily
                // down; any other exception gets only the general text.
                timeoutExc = true;
                strLastMsg = err.Message;
            }
            catch (Exception err)
            {
                prodResult = null;
                strLastMsg = err.Message;
            }

            // A caught exception leaves strLastMsg set. Its text is not shown; the user sees a
            // fixed message, with the extra server paragraph only after a CommunicationException.
            if (string.IsNullOrEmpty(strLastMsg))
            {
                e.Result = new MsgCommResult(null, prodResult);
            }
            else
            {
                string finalMsg = string.Empty;

                finalMsg = "There was an error communicating with the product information server.  Please be sure you have a valid and active connection to the internet and then try your operation again." + Environment.NewLine + Environment.NewLine;
                if (timeoutExc)
                {
                    finalMsg += "The server may also be temporarily unavailable.  If you continue having problems, please try again in a short while." + Environment.NewLine + Environment.NewLine;
                }
                finalMsg += "If problems persist after verifying your internet connection and trying again, please let us know by sending an email to support@contoso.example.";
                e.Result = new MsgCommResult(finalMsg, null);
            }
        }

        /// <summary>
        /// Ignores completions from a worker that is no longer current. It then clears the busy
        /// field and removes the notice before looking at the outcome, so this state resets on
        /// every outcome.
        /// </summary>
        private void MsgCommWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            BackgroundWorker workers = sender as BackgroundWorker;

            if (object.ReferenceEquals(null, workers))
            {
                return;
            }

            if (!object.ReferenceEquals(workers, m_MsgCommWorker))
            {
                return;
            }

            m_MsgCommWorker = null;

            this.RemoveNoticeText(m_GettingMessagesBlock);
            m_GettingMessagesBlock = null;

            // e.Result is read only when e.Error is null, because BackgroundWorker throws when
            // Result is read after DoWork threw.
            if (object.ReferenceEquals(null, e.Error))
            {
                MsgCommResult
                        result = (MsgCommResult)e.Result;

                if (!object.ReferenceEquals(null, result.ResultMessages))
                {
                    // Tells AppOptions whether the server sent at least one message: true for two
                    // messages, false for an empty array.
                    AppOptions.MessageCheckComplete((result.ResultMessages.Messages.Length > 0));
                    
                    TextBlock
                            msgBlock;
                    ProdMsgLink
                        msgLink;
                    Hyperlink
                        prodLink;
                    Run
                        runSeg;

                    // Each message becomes one bold, wrapped TextBlock. A single non-null segment
                    // is set as plain Text; otherwise every segment becomes an inline, so segments
                    // [text, text, link] give two Runs followed by a Hyperlink. An empty segment
                    // array yields an empty block, which is still added.
                    foreach (ProdMsg msgInst in result.ResultMessages.Messages)
                    {
                        msgBlock = new TextBlock();
                        msgBlock.TextWrapping = TextWrapping.Wrap;
                        msgBlock.Foreground = Brushes.Black;
                        msgBlock.FontSize = 11;
                        msgBlock.FontFamily = new System.Windows.Media.FontFamily("Tahoma");
                        msgBlock.Margin = new Thickness(4,6,4,6);
                        msgBlock.FontWeight = FontWeights.Bold;

                        if ((msgInst.MsgSegments.Length == 1) && !object.ReferenceEquals(null, msgInst.MsgSegments[0]))
                        {
                            msgBlock.Text = msgInst.MsgSegments[0].MsgStr;
                        }
                        else
                        {
                            // this system assumes that the FIRST element in the set of text segments will not be a hyperlink
                            // and that there will be no more than ONE hyperlink at the END
                            foreach (ProdMsgStr msgSeg in msgInst.MsgSegments)
                            {
                                if (msgSeg is ProdMsgLink)
                                {
                                    msgLink = (ProdMsgLink)msgSeg;
                                    prodLink = new Hyperlink();
                                    // StrLink is URL-decoded before the Uri is built, and the Uri
                                    // constructor throws for a string that is not a valid absolute
                                    // URI.
                                    prodLink.NavigateUri = new Uri(HttpUtility.UrlDecode(msgLink.StrLink));
                                    prodLink.Inlines.Add(new Run(msgLink.MsgStr));
                                    prodLink.Click += new RoutedEventHandler(this.HyperLink_Click);
                                    msgBlock.Inlines.Add(prodLink);
                                }
                                else
                                {
                                    runSeg = new Run(msgSeg.MsgStr);
                                    msgBlock.Inlines.Add(runSeg);
                                }
                            }
                        }

                        this.MessagesPanel.Children.Add(msgBlock);
                    }

                    // The border is shown only if the panel holds children, which may include
                    // blocks from an earlier update check.
                    this.MessagesBorder.Visibility = (this.MessagesPanel.Children.Count > 0) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                }
                else
                {
                    // With no reply, an error text means the request failed, so the proxy settings
                    // grid is offered; a null reply with no error text changes nothing.
                    if (!string.IsNullOrEmpty(result.ErrorString))
                    {
                        this.ConfigProxyGrid.Visibility = System.Windows.Visibility.Visible;
                    }
                }
            }
            else
            {
                this.ConfigProxyGrid.Visibility = System.Windows.Visibility.Visible;
            }
        }

        /// <summary>
        /// Opens the absolute URI of the link through FileSLink.OpenDoc instead of navigating
        /// inside the window. A sender that is not a Hyperlink is ignored.
        /// </summary>
        private void HyperLink_Click(object sender, RoutedEventArgs e)
        {
            Hyperlink
                sendLink = sender as Hyperlink;

            if (object.ReferenceEquals(null, sendLink))
            {
                return;
            }

            FileSLink.OpenDoc(sendLink.NavigateUri.AbsoluteUri);
        }

        /// <summary>
        /// Empties and collapses the notice panel; RemoveNoticeText calls it once the last block is
        /// gone.
        /// </summary>
        private void ClearNotices()
        {
            this.NoticesPanel.Children.Clear();
            this.NoticesPanel.Visibility = System.Windows.Visibility.Collapsed;
        }

        /// <summary>
        /// A null block, or one not in the panel, is ignored. This lets the completion handler pass
        /// m_GettingMessagesBlock even when no notice was added.
        /// </summary>
        private void RemoveNoticeText(TextBlock BlockInstance)
        {
            if (object.ReferenceEquals(null, BlockInstance))
            {
                return;
            }

            if (this.NoticesPanel.Children.Contains(BlockInstance))
            {
                this.NoticesPanel.Children.Remove(BlockInstance);
                if (this.NoticesPanel.Children.Count == 0)
                {
                    this.ClearNotices();
                }
            }
        }

        /// <summary>
        /// Returns null for empty text without touching the panel. Otherwise it appends a wrapped
        /// block aligned to the top left, makes the panel visible, forces a layout pass with
        /// UpdateLayout, and returns the block so the caller can remove it later.
        /// </summary>
        private TextBlock AddNoticeText(string NoticeText, bool InBold)
        {
            if (string.IsNullOrEmpty(NoticeText))
            {
                return null;
            }
            else
            {
                TextBlock
                    noticeBlock = new TextBlock();

                noticeBlock.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                noticeBlock.VerticalAlignment = System.Windows.VerticalAlignment.Top;
                noticeBlock.TextWrapping = TextWrapping.Wrap;
                noticeBlock.Margin = new Thickness(0,4,0,4);
                noticeBlock.Foreground = Brushes.Black;
                noticeBlock.Text = NoticeText;

                if (InBold)
                {
                    noticeBlock.FontWeight = FontWeights.Bold;
                }

                this.NoticesPanel.Children.Add(noticeBlock);
                this.NoticesPanel.Visibility = System.Windows.Visibility.Visible;
                this.UpdateLayout();

                return noticeBlock;
            }
        }

        /// <summary>
        /// Each radio handler only records its edition in m_SetNewDemoLevel; nothing is applied
        /// until Button_Click.
        /// </summary>
        private void FullDemoRadio_Checked(object sender, RoutedEventArgs e)
        {
            this.m_SetNewDemoLevel = AppLicenseLevel.DemoUltimate;
        }

        private void ItermediateDemoRadio_Checked(object sender, RoutedEventArgs e)
        {
            this.m_SetNewDemoLevel = AppLicenseLevel.DemoPremium;
        }

        private void EntryDemoRadio_Checked(object sender, RoutedEventArgs e)
        {
            this.m_SetNewDemoLevel = AppLicenseLevel.DemoPro;
        }

        private void FreeDemoRadio_Checked(object sender, RoutedEventArgs e)
        {
            this.m_SetNewDemoLevel = AppLicenseLevel.DemoFree;
        }

        /// <summary>
        /// Applies the selected demo edition, if any, to FileSLink.DemoLicenseLevel and closes the
        /// window. With no selection the window just closes.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            if (this.m_SetNewDemoLevel.HasValue)
            {
                FileSLink.DemoLicenseLevel = this.m_SetNewDemoLevel.Value;
            }

            this.Close();
        }

        /// <summary>
        /// Hides this window while the license dialog is shown modally and ignores any exception
        /// from it. The finally block shows the window again and reruns LayoutWindow, so the
        /// edition text and grids match any license the dialog changed.
        /// </summary>
        private void EnterProductLicense_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                this.Visibility = System.Windows.Visibility.Hidden;
                new LicenseWindow() { Owner = this }.ShowDialog();
            }
            catch
            {
            }
            finally
            {
                this.Visibility = System.Windows.Visibility.Visible;
                this.LayoutWindow();
            }
        }

        /// <summary>
        /// Returns while the update worker field is set. Otherwise it attaches the handlers, starts
        /// the transfer animation through ShowWork (which also disables this button) and then
        /// starts the worker.
        /// </summary>
        private void CheckForUpdatesButton_Click(object sender, RoutedEventArgs e)
        {
            if (!object.ReferenceEquals(null, m_UpdatesCommWorker))
            {
                return;
            }

            m_UpdatesCommWorker = new BackgroundWorker();
            m_UpdatesCommWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(UpdatesCommWorker_RunWorkerCompleted);
            m_UpdatesCommWorker.DoWork += new DoWorkEventHandler(UpdatesCommWorker_DoWork);

            this.ShowWork("Collecting Update Information...");

            m_UpdatesCommWorker.RunWorkerAsync();
        }

        /// <summary>
        /// Follows the same pattern as the messages worker, but the ProdVerReqUpdates request
        /// carries only the license link IDs and the file version, and the reply must be a
        /// ProdRespUpdates.
        /// </summary>
        private void UpdatesCommWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            ProdRespUpdates
                prodResult = null;
            string
                strLastMsg = null;
            bool
                timeoutExc = false;

            LicenseLinkInfo licLnkInfo;
            Assembly assyExec;
            FileVersionInfo fiMainMod;
            ProdVerReqUpdates prodReqMsg;
            DateTime dtSrvTime;

            try
            {
                licLnkInfo = FileSLink.AppLicLinkInfo;
                assyExec = Assembly.GetExecutingAssembly();
                fiMainMod = FileVersionInfo.GetVersionInfo(assyExec.Location);
                prodReqMsg = new ProdVerReqUpdates(licLnkInfo.LicProdReqID, licLnkInfo.LicProdReqInstID,
                    fiMainMod.FileVersion);
                prodResult = LicSvc.ProductRequest(prodReqMsg, FSUtil.LicSvcAddress, FSUtil.ProxyServerAddress,
                    FSUtil.BypassProxyOnLocal, out dtSrvTime) as ProdRespUpdates;
            }
            catch (System.ServiceModel.CommunicationException err)
            {
                prodResult = null;
                timeoutExc = true;
                strLastMsg = err.Message;
            }
            catch (Exception err)
            {
                prodResult = null;
                strLastMsg = err.Message;
            }

            if (string.IsNullOrEmpty(strLastMsg))
            {
                e.Result = new UpdatesCommResult(null, prodResult);
            }
            else
            {
                string finalMsg = string.Empty;

                finalMsg = "There was an error communicating with the product information server.  Please be sure you have a valid and active connection to the internet and then try your operation again." + Environment.NewLine + Environment.NewLine;
                if (timeoutExc)
                {
                    finalMsg += "The server may also be temporarily unavailable.  If you continue having problems, please try again in a short while." + Environment.NewLine + Environment.NewLine;
                }
                finalMsg += "If problems persist after verifying your internet connection and trying again, please let us know by sending an email to support@contoso.example.";
                e.Result = new UpdatesCommResult(finalMsg, null);
            }
        }

        /// <summary>
        /// The error branch clears the worker field before ShowWork(null), so InternetXFerActive
        /// re-enables the update button. The success branch calls ShowWork(null) with the field
        /// still set, so the button is collapsed instead.
        /// </summary>
        private void UpdatesCommWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            BackgroundWorker workers = sender as BackgroundWorker;

            if (object.ReferenceEquals(null, workers))
            {
                return;
            }

            if (!object.ReferenceEquals(workers, m_UpdatesCommWorker))
            {
                return;
            }

            if (!object.ReferenceEquals(null, e.Error))
            {
                m_UpdatesCommWorker = null;
                ShowWork(null);
                MessageBox.Show(e.Error.Message, "Server Communication Error", MessageBoxButton.OK, MessageBoxImage.Error);
                this.ConfigProxyGrid.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                UpdatesCommResult
                        result = (UpdatesCommResult)e.Result;

                TextBlock
                    updTextBlock = new TextBlock();
                bool
                    displayText = false;

                updTextBlock.TextWrapping = TextWrapping.Wrap;
                updTextBlock.Foreground = Brushes.Black;
                updTextBlock.FontSize = 11;
                updTextBlock.FontFamily = new System.Windows.Media.FontFamily("Tahoma");
                updTextBlock.Margin = new Thickness(4, 6, 4, 6);
                updTextBlock.FontWeight = FontWeights.Bold;

                this.ShowWork(null);
                if (!object.ReferenceEquals(null, result.ResultUpdates))
                {
                    // Tells AppOptions whether the update message has any segments.
                    AppOptions.UpdatesCheckComplete((result.ResultUpdates.ProdUpdateMsg.MsgSegments.Length > 0));

                    bool
                        msgSegs = false;

                    // A single non-null segment is used as plain Text. Otherwise the segments
                    // become Runs and Hyperlinks as in the messages handler, and msgSegs records
                    // that at least one inline was added.
                    if ((result.ResultUpdates.ProdUpdateMsg.MsgSegments.Length == 1) && !object.ReferenceEquals(null, result.ResultUpdates.ProdUpdateMsg.MsgSegments[0]))
                    {
                        updTextBlock.Text = result.ResultUpdates.ProdUpdateMsg.MsgSegments[0].MsgStr;
                    }
                    else
                    {
                        ProdMsgLink
                            msgLink;
                        Hyperlink
                            prodLink;
                        Run
                            runSeg;

                        // this system assumes that the FIRST element in the set of text segments will not be a hyperlink
                        // and that there will be no more than ONE hyperlink at the END
                        foreach (ProdMsgStr msgSeg in result.ResultUpdates.ProdUpdateMsg.MsgSegments)
                        {
                            if (msgSeg is ProdMsgLink)
                            {
                                msgLink = (ProdMsgLink)msgSeg;
                                prodLink = new Hyperlink();
                                prodLink.NavigateUri = new Uri(HttpUtility.UrlDecode(msgLink.StrLink));
                                prodLink.Inlines.Add(new Run(msgLink.MsgStr));
                                prodLink.Click += new RoutedEventHandler(this.HyperLink_Click);
                                updTextBlock.Inlines.Add(prodLink);
                            }
                            else
                            {
                                runSeg = new Run(msgSeg.MsgStr);
                                updTextBlock.Inlines.Add(runSeg);
                            }

                            msgSegs = true;
                        }
                    }

                    // Falls back to a fixed line when neither Text nor any inline was produced, as
                    // with an empty segment array.
                    if (string.IsNullOrEmpty(updTextBlock.Text) && !msgSegs)
                    {
                        updTextBlock.Text = "No update information was found for this product.";
                    }

                    displayText = true;
                }
                else if (!string.IsNullOrEmpty(result.ErrorString))
                {
                    // After a failed request the fixed text is followed by a blank line and the
                    // worker's error text, and the proxy grid is shown. With neither a reply nor
                    // an error, displayText stays false and nothing is added.
                    updTextBlock.Text = string.Format("Update information could not found for this product.  Please check again later.{0}{0}{1}", Environment.NewLine, result.ErrorString);
                    this.ConfigProxyGrid.Visibility = System.Windows.Visibility.Visible;
                    displayText = true;
                }

                if (displayText)
                {
                    // The update block is appended after any message blocks, and the border is
                    // made visible.
                    this.MessagesPanel.Children.Add(updTextBlock);
                    this.MessagesBorder.Visibility = System.Windows.Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// A user-started check posts the "Checking for messages..." notice, unlike the automatic
        /// check at load.
        /// </summary>
        private void CheckForMessagesButton_Click(object sender, RoutedEventArgs e)
        {
            this.CheckForMessages(true);
        }

        /// <summary>
        /// Opens the proxy dialog modally. Each later request reads the proxy address and bypass
        /// flag from FSUtil when it runs.
        /// </summary>
        private void SetProxyButton_Click(object sender, RoutedEventArgs e)
        {
            new WebProxy() { Owner = this }.ShowDialog();
        }
    }
}
