/*
 * A window that reports progress as security settings are applied to descendent items; the owner
 * passes each ApplyEditSecResults to UpdateStatus until it returns false. The window hides itself
 * on load and appears only when a non-empty status line arrives or a second progress or item
 * report comes in. An operationComplete report sets IsDone, which keeps the window open as a
 * summary if status lines were listed and otherwise closes it. Closing before completion asks for
 * confirmation and, if accepted, marks the operation cancelled.
 */
using System;
using System.ComponentModel;
using System.ServiceModel;
using System.Windows;
using System.Windows.Controls;

using com.belrenex.diskspectra.link;

namespace com.belrenex.diskspectra {
    /// <summary>
    /// Shows the status of applying security settings to descendent items.
    /// </summary>
    public partial class ApplySecurityUpdate : Window {
        /// <summary>
        /// Set at construction and only handed back through UpdateID.
        /// </summary>
        private ulong m_EditSecUpdateID;
        private bool m_Done;
        private bool m_Cancelled;
        /// <summary>
        /// Set once any non-empty status string is listed and never reset; it decides whether
        /// completion keeps the window open.
        /// </summary>
        private bool m_StatusDisplayed;
        /// <summary>
        /// False until the first progress or item report, so that first report updates the item
        /// text without showing the window.
        /// </summary>
        private bool m_ProgressUpdated;
        /// <summary>
        /// Points at this window while it is shown and is cleared when the work is done, when
        /// closing proceeds or when the window has closed.
        /// </summary>
        private ApplySecurityUpdate m_SelfRef;

        public ApplySecurityUpdate(ulong UpdateID) {
            m_EditSecUpdateID = UpdateID;
            InitializeComponent();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e) {
            // Goes through Window_Closing, so before completion the user is asked to confirm
            // cancelling.
            this.Close();
        }

        /// <summary>
        /// Update the Status Display.
        /// </summary>
        /// <returns>true if the operation is still in progress, false if it's done.</returns>
        public bool UpdateStatus(ApplyEditSecResults UpdateResults) {
            if (!this.IsDone && !this.IsCancelled) {
                if(!object.ReferenceEquals(null,UpdateResults.StatusList) && UpdateResults.StatusList.Count > 0) {
                    foreach ( string s in UpdateResults.StatusList ) {
                        if ( !string.IsNullOrEmpty(s) ) {
                            m_StatusDisplayed = true;
                            this.StatusListBox.Items.Add(s);
                        }
                    }
                    if(m_StatusDisplayed) {
                        this.Status_GroupBox.Visibility = Visibility.Visible;
                        this.Show();
                        this.Visibility = Visibility.Visible;
                        m_SelfRef = this;
                    }
                }
                // N0 adds group separators and drops decimals, so 12345 shows as 12,345 under a
                // culture that groups with commas; a count of zero leaves the previous text.
                if(UpdateResults.UpdateCount > 0) {
                    ItemUpdateCount.Text = UpdateResults.UpdateCount.ToString("N0");
                }
                if(UpdateResults.UpdateType == ApplySecUpdateType.operationComplete) {
                    this.IsDone = true;
                } else if(UpdateResults.UpdateType == ApplySecUpdateType.progressReport || UpdateResults.UpdateType == ApplySecUpdateType.itemProcessing) {
                    if(m_ProgressUpdated) {
                        this.Show();
                        this.Visibility = Visibility.Visible;
                        m_SelfRef = this;
                    }
                    else {
                        m_ProgressUpdated = true;
                    }
                    if(!string.IsNullOrEmpty(UpdateResults.UpdateItem)) {
                        CurrentItemText.Text = UpdateResults.UpdateItem;
                    }
                }
            }
            return !this.IsCancelled && !this.IsDone;
        }

        public ulong UpdateID { get { return m_EditSecUpdateID; } }

        public bool IsDone { 
            get { return m_Done; }
            private set {
                // Only true is acted on; assigning false leaves the flag unchanged.
                if(value) {
                    m_Done = value;
                    if(m_StatusDisplayed) {
                        this.CancelButton.Content = "Close";
                        this.ApplySecurityHeaderText.Text = "Setting Security Complete";
                        this.CurrentItemText.Text = string.Empty;
                        this.CurrentItemText.Visibility = Visibility.Collapsed;
                    }
                    else {
                        m_SelfRef = null;
                        // m_Done is already true here, so Window_Closing lets the window close
                        // without the confirmation prompt.
                        this.Close();
                    }
                }
            }
        }

        public bool IsCancelled { get { return m_Cancelled; } }

        private void Window_Closing(object sender, CancelEventArgs e) {
            if (!this.IsCancelled && !this.IsDone && MessageBox.Show(string.Format("Are you sure you want to cancel applying the security settings to the descendent items?{0}{0}Stopping the propagation of security settings leads to an inconsistent state in which some objects have the settings but others don't.", Environment.NewLine), "Confirm Cancel", MessageBoxButton.YesNo, MessageBoxImage.Exclamation, MessageBoxResult.No) != MessageBoxResult.Yes) {
                e.Cancel = true;
            }
            // A close after completion does not count as cancelling, so IsCancelled stays false.
            if(!e.Cancel) { m_SelfRef = null; if(!this.IsDone) { m_Cancelled = true; } }
        }

        private void Window_Closed(object sender, EventArgs e) {
            m_SelfRef = null;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e) {
            // The window starts hidden, and UpdateStatus sets Visibility to Visible explicitly
            // whenever it shows it.
            this.Visibility = Visibility.Hidden;
        }
    }
}
