/*
 * Shows a modal WPF prompt with message text, a caption, an optional icon, a row of result
 * buttons, an optional check box and an optional Help button, and returns the button the user
 * picked. Every public static Show overload builds an instance through the single private
 * constructor, which replaces missing arguments with fallbacks, and then calls Run, which blocks
 * inside ShowDialog. When the window loads, Window_Loaded fills the XAML controls from the stored
 * fields and creates one button per entry of m_Buttons. Button_Click either stores the clicked
 * button's enum tag as the result or sends a Help click to TriggerHelp, which calls the shared
 * static help callback. Overloads with a ref check-box flag push it into the check box before Run
 * and read it back after the dialog has closed.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Input;
using System.Security;

namespace com.belrenex.diskspectra
{
    public partial class MessagePrompt : Window
    {
        /// <summary>
        /// Never null after construction, because a null or empty argument is stored as an empty
        /// string.
        /// </summary>
        private string m_MessagePromptText;
        private string m_Caption;
        /// <summary>
        /// Controls the check box: null hides it entirely, an empty string shows it but keeps
        /// whatever content the XAML gives it, and any other text becomes its label.
        /// </summary>
        private string m_OptionCheckText;
        /// <summary>
        /// A non-empty topic adds a Help button and an F1 binding. Button_Click also compares a
        /// clicked button's string Tag against this value to recognise the Help button.
        /// </summary>
        private string m_HelpTopicName;
        /// <summary>
        /// After construction this always holds at least one element, so reading its last entry in
        /// the constructor is always in range.
        /// </summary>
        private MessagePromptButton[] m_Buttons;
        private MsgIconType m_Icon;
        /// <summary>
        /// Marked IsDefault and given focus in Window_Loaded, and also returned when the dialog
        /// closes without a result-button click.
        /// </summary>
        private MessagePromptButton m_DefaultResult;
        /// <summary>
        /// Optional per-button labels. A missing or empty entry falls back to the built-in label
        /// for that value.
        /// </summary>
        private Dictionary<MessagePromptButton, string> m_ButtonNames;
        /// <summary>
        /// The constructor always overwrites this Cancel initializer with m_DefaultResult. A prompt
        /// closed from the title bar or through the Help button therefore returns the default
        /// result, not Cancel.
        /// </summary>
        private MessagePromptButton m_SelectedButton = MessagePromptButton.Cancel;

        /// <summary>
        /// Replaces every missing argument with a fallback so later code never meets a null field.
        /// A null owner leaves the window unowned. Example: Buttons {Yes, No} with no DefaultResult
        /// makes No the default, and m_SelectedButton starts as No. InitializeComponent runs last,
        /// so the named controls such as OptionCheckBox exist when the Show overloads set
        /// OptionChecked right after construction.
        /// </summary>
        private MessagePrompt(
            Window WndOwner,
            string MessagePromptText,
            string Caption,
            MessagePromptButton[] Buttons,
            MsgIconType? Icon,
            MessagePromptButton? DefaultResult,
            Dictionary<MessagePromptButton, string> ButtonNames,
            string OptionCheckText,
            string HelpTopicName
            )
        {
            if (WndOwner != null)
            {
                this.Owner = WndOwner;
            }

            m_MessagePromptText = string.IsNullOrEmpty(MessagePromptText) ? string.Empty : MessagePromptText;
            m_Caption = string.IsNullOrEmpty(Caption) ? string.Empty : Caption;
            m_OptionCheckText = OptionCheckText;
            // A null or empty array becomes a one-element array holding the enum's default value,
            // so indexing the last element on the next line cannot go out of range.
            m_Buttons = Buttons != null && Buttons.Length > 0 ? Buttons : new MessagePromptButton[1];
            // A null icon becomes the enum's default value. Window_Loaded hides the image whenever
            // no bitmap comes back for that value.
            m_Icon = Icon.GetValueOrDefault();
            m_DefaultResult = DefaultResult ?? m_Buttons[m_Buttons.Length - 1];
            m_ButtonNames = ButtonNames == null ? new Dictionary<MessagePromptButton, string>() : ButtonNames;
            m_SelectedButton = m_DefaultResult;
            m_HelpTopicName = HelpTopicName;
            InitializeComponent();
        }

        /// <summary>
        /// Works only when option text was given. Otherwise get always returns false and set does
        /// nothing, so a ref flag passed through a Show overload with null option text comes back
        /// false. An indeterminate (null) IsChecked also reads as false.
        /// </summary>
        private bool OptionChecked
        {
            get
            {
                if (m_OptionCheckText != null)
                {
                    bool? isChecked = OptionCheckBox.IsChecked;
                    return isChecked.HasValue == false ? false : OptionCheckBox.IsChecked.Value;
                }
                return false;
            }
            set
            {
                if (m_OptionCheckText != null)
                {
                    // Only display option checkbox if text is not null
                    OptionCheckBox.IsChecked = value;
                }
            }
        }

        /// <summary>
        /// Holds the default result until a non-help button is clicked, and then holds that
        /// button's value.
        /// </summary>
        private MessagePromptButton Result
        {
            get { return m_SelectedButton; }
        }

        /// <summary>
        /// Bound to ApplicationCommands.Help in Window_Loaded only when a help topic exists. Unlike
        /// the Help button, pressing F1 shows help without closing the dialog.
        /// </summary>
        private void F1HelpExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            TriggerHelp();
        }

        /// <summary>
        /// Passes the topic name to the static callback shared by all prompts. It returns quietly
        /// when there is no topic or no callback is registered. Any exception the callback throws
        /// is shown in an error box instead of escaping from the click or command handler.
        /// </summary>
        private void TriggerHelp()
        {
            try
            {
                if (string.IsNullOrEmpty(m_HelpTopicName))
                {
                    return;
                }
                // Copying the static delegate into a local means the null check and the call use
                // the same delegate, even if F1HelpCallback is replaced in between.
                F1MessagePromptHit hitter = s_HelpCallback;
                if (hitter == null)
                {
                    return;
                }
                hitter(m_HelpTopicName);
            }
            catch (Exception Ex)
            {
                MessageBox.Show(Ex.Message, "Help Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Runs once the XAML tree exists and builds the dynamic parts of the window in order:
        /// icon, check box, title and text, optional Help button, then one button per entry of
        /// m_Buttons. Adding the buttons in that order puts Help first in ButtonsPanel, ahead of
        /// the result buttons.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Set icon.
            System.Windows.Media.Imaging.BitmapImage theIcon = FSUtil.GetMsgImageInstance(m_Icon);
            // Set inside the loop to the button for m_DefaultResult. If an explicit default
            // matches no entry of m_Buttons, it stays null and no button gets focus.
            UIElement elementToFocus = null;
            // A missing bitmap collapses the image, so it takes up no layout space.
            if (theIcon == null)
            {
                IconImage.Visibility = Visibility.Collapsed;                
            }
            else
            {
                IconImage.Source = theIcon;
                IconImage.Visibility = Visibility.Visible;
            }

            // Check Box option chekbox
            if (m_OptionCheckText != null)
            {
                // An empty string still shows the box but leaves its XAML content in place.
                if (string.IsNullOrEmpty(m_OptionCheckText) == false)
                {
                    OptionCheckBox.Content = m_OptionCheckText;
                }
                OptionCheckBox.Visibility = Visibility.Visible;
            }
            else
            {
                OptionCheckBox.Visibility = Visibility.Collapsed;
            }

            // Set text.
            this.Title = m_Caption;
            TextDisplay.Text = m_MessagePromptText;
            // The Help button's Tag is the topic string, while result buttons carry an enum value.
            // Button_Click tells the two kinds apart by that difference.
            if (string.IsNullOrEmpty(m_HelpTopicName) == false)
            {
                Button btnHelp = new Button();
                btnHelp.Width = 75;
                btnHelp.Margin = new Thickness(15, 0, 0, 0);
                // A leading underscore marks the next letter as the WPF access key, so Alt+H
                // activates the button. The built-in labels below use the same convention.
                btnHelp.Content = "_Help";
                btnHelp.Tag = m_HelpTopicName;
                btnHelp.Click += new RoutedEventHandler(Button_Click);
                ButtonsPanel.Children.Add(btnHelp);
                // Makes F1 reach TriggerHelp through F1HelpExecuted while this prompt has focus.
                this.CommandBindings.Add(new CommandBinding(ApplicationCommands.Help, F1HelpExecuted));
            }
            // Buttons
            foreach (MessagePromptButton Button in m_Buttons)
            {
                Button btnResult = new Button();
                // A custom label wins when present and non-empty. Otherwise the switch supplies a
                // built-in label, and any value the switch does not list ends up with an empty
                // caption.
                string ButtonText = m_ButtonNames.ContainsKey(Button) ? m_ButtonNames[Button] : string.Empty;
                if (string.IsNullOrEmpty(ButtonText))
                {
                    switch (Button)
                    {
                        case MessagePromptButton.Cancel:
                            ButtonText = "_Cancel";
                            break;
                        case MessagePromptButton.No:
                            ButtonText = "_No";
                            break;
                        case MessagePromptButton.OK:
                            ButtonText = "_OK";
                            break;
                        case MessagePromptButton.Yes:
                            ButtonText = "_Yes";
                            break;
                        default:
                            break;
                    }
                }
                btnResult.Width = 75;
                btnResult.Margin = new Thickness(15, 0, 0, 0);
                btnResult.Content = ButtonText;
                // Every button equal to the default gets IsDefault, so Enter clicks it. If
                // m_Buttons repeats the default value, the last copy is the one that gets focus.
                if (m_DefaultResult == Button)
                {
                    btnResult.IsDefault = true;
                    elementToFocus = btnResult;
                }
                // Button_Click casts this stored enum value back to produce the result.
                btnResult.Tag = Button;
                btnResult.Click += new RoutedEventHandler(Button_Click);
                ButtonsPanel.Children.Add(btnResult);
            }

            // Focus on default button
            if (elementToFocus != null)
            {
                // Moves focus to the default button so keyboard input starts there as soon as the
                // prompt appears.
                elementToFocus.Focus();
                Keyboard.Focus(elementToFocus);
            }
        }

        /// <summary>
        /// Shared by the Help button and every result button. A string Tag equal to the help topic
        /// means Help: it runs TriggerHelp, then sets DialogResult to false, which closes the
        /// dialog with m_SelectedButton unchanged, so the caller gets the default result. Any other
        /// tag is cast to the enum, stored as the result, and DialogResult is set to true, which
        /// also closes the dialog.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Button btnClicked = sender as Button;
            if (btnClicked != null)
            {
                string tagValue = btnClicked.Tag as string;
                // With an empty help topic no Help button exists, so this test lets only the Help
                // button's string tag through.
                if ((string.IsNullOrEmpty(tagValue) == false)
                    && (tagValue == m_HelpTopicName))
                {
                    this.TriggerHelp();
                    this.DialogResult = false;
                }
                else
                {
                    // Tags set in Window_Loaded are either the help string or an enum value, so
                    // anything reaching here is an enum value.
                    m_SelectedButton = (MessagePromptButton)btnClicked.Tag;
                    this.DialogResult = true;
                }
            }
        }

        /// <summary>
        /// ShowDialog blocks until a click or any other close ends the dialog. Its bool? result is
        /// ignored and the stored selection is returned instead, which is still the default result
        /// when no result button was clicked.
        /// </summary>
        private MessagePromptButton Run()
        {
            this.ShowDialog();
            return Result;
        }

        #region help callout methods

        /// <summary>
        /// Simplest form: no owner, an empty caption, and a one-element button array holding the
        /// enum's default value. The constructor therefore makes that single button the default
        /// result too.
        /// </summary>
        [SecurityCritical]
        public static MessagePromptButton Show(string MessagePromptText)
        {
            MessagePrompt msgPrompt = new MessagePrompt(null, MessagePromptText, null, new MessagePromptButton[1], null, null, null, null, null);
            return msgPrompt.Run();
        }

        /// <summary>
        /// Every ref overload follows this pattern: seed the check box from the caller's flag, run
        /// the dialog, then write the box's final state back through the ref parameter.
        /// </summary>
        [SecurityCritical]
        public static MessagePromptButton Show(string MessagePromptText, string OptionCheckText, ref bool OptionChecked)
        {
            MessagePrompt msgPrompt = new MessagePrompt(null, MessagePromptText, null, new MessagePromptButton[1], null, null, null, OptionCheckText, null);
            msgPrompt.OptionChecked = OptionChecked;
            MessagePromptButton result = msgPrompt.Run();
            OptionChecked = msgPrompt.OptionChecked;
            return result;
        }


        /// <summary>
        /// Same as the text-only form, but with a window title.
        /// </summary>
        [SecurityCritical]
        public static MessagePromptButton Show(string MessagePromptText, string Caption)
        {
            MessagePrompt msgPrompt = new MessagePrompt(null, MessagePromptText, Caption, new MessagePromptButton[1], null, null, null, null, null);
            return msgPrompt.Run();
        }

        [SecurityCritical]
        public static MessagePromptButton Show(string MessagePromptText, string Caption, string OptionCheckText, ref bool OptionChecked)
        {
            MessagePrompt msgPrompt = new MessagePrompt(null, MessagePromptText, Caption, new MessagePromptButton[1], null, null, null, OptionCheckText, null);
            msgPrompt.OptionChecked = OptionChecked;
            MessagePromptButton result = msgPrompt.Run();
            OptionChecked = msgPrompt.OptionChecked;
            return result;
        }

        /// <summary>
        /// A non-empty HelpTopic adds a Help button and F1 support. Clicking Help shows the topic
        /// and closes the prompt, returning the default result.
        /// </summary>
        [SecurityCritical]
        public static MessagePromptButton Show(string MessagePromptText, string Caption, string OptionCheckText, ref bool OptionChecked, string HelpTopic)
        {
            MessagePrompt msgPrompt = new MessagePrompt(null, MessagePromptText, Caption, new MessagePromptButton[1], null, null, null, OptionCheckText, HelpTopic);
            msgPrompt.OptionChecked = OptionChecked;
            MessagePromptButton result = msgPrompt.Run();
            OptionChecked = msgPrompt.OptionChecked;
            return result;
        }

        /// <summary>
        /// A non-null Owner makes the prompt owned by that window. Overloads without an Owner
        /// parameter pass null, leaving the prompt unowned.
        /// </summary>
        [SecurityCritical]
        public static MessagePromptButton Show(Window Owner, string MessagePromptText)
        {
            MessagePrompt msgPrompt = new MessagePrompt(Owner, MessagePromptText, null, new MessagePromptButton[1], null, null, null, null, null);
            return msgPrompt.Run();
        }


        [SecurityCritical]
        public static MessagePromptButton Show(Window Owner, string MessagePromptText, string OptionCheckText, ref bool OptionChecked)
        {
            MessagePrompt msgPrompt = new MessagePrompt(Owner, MessagePromptText, null, new MessagePromptButton[1], null, null, null, OptionCheckText, null);
            msgPrompt.OptionChecked = OptionChecked;
            MessagePromptButton result = msgPrompt.Run();
            OptionChecked = msgPrompt.OptionChecked;
            return result;
        }

        [SecurityCritical]
        public static MessagePromptButton Show(Window Owner, string MessagePromptText, string OptionCheckText, ref bool OptionChecked, string HelpTopic)
        {
            MessagePrompt msgPrompt = new MessagePrompt(Owner, MessagePromptText, null, new MessagePromptButton[1], null, null, null, OptionCheckText, HelpTopic);
            msgPrompt.OptionChecked = OptionChecked;
            MessagePromptButton result = msgPrompt.Run();
            OptionChecked = msgPrompt.OptionChecked;
            return result;
        }

        /// <summary>
        /// Buttons may be null or empty, and the constructor then falls back to a one-element
        /// array. Without DefaultResult, the last array entry is the default: {OK, Cancel} focuses
        /// Cancel and also returns Cancel if the window is closed without a click.
        /// </summary>
        [SecurityCritical]
        public static MessagePromptButton Show(string MessagePromptText, string Caption, MessagePromptButton[] Buttons)
        {
            MessagePrompt msgPrompt = new MessagePrompt(null, MessagePromptText, Caption, Buttons, null, null, null, null, null);
            return msgPrompt.Run();
        }

        [SecurityCritical]
        public static MessagePromptButton Show(string MessagePromptText, string Caption, MessagePromptButton[] Buttons, string OptionCheckText, ref bool OptionChecked)
        {
            MessagePrompt msgPrompt = new MessagePrompt(null, MessagePromptText, Caption, Buttons, null, null, null, OptionCheckText, null);
            msgPrompt.OptionChecked = OptionChecked;
            MessagePromptButton result = msgPrompt.Run();
            OptionChecked = msgPrompt.OptionChecked;
            return result;
        }


        [SecurityCritical]
        public static MessagePromptButton Show(string MessagePromptText, string Caption, MessagePromptButton[] Buttons, string OptionCheckText, ref bool OptionChecked, string HelpTopic)
        {
            MessagePrompt msgPrompt = new MessagePrompt(null, MessagePromptText, Caption, Buttons, null, null, null, OptionCheckText, HelpTopic);
            msgPrompt.OptionChecked = OptionChecked;
            MessagePromptButton result = msgPrompt.Run();
            OptionChecked = msgPrompt.OptionChecked;
            return result;
        }


        /// <summary>
        /// Owned version of the caption overload, still with the single default-value button.
        /// </summary>
        [SecurityCritical]
        public static MessagePromptButton Show(Window Owner, string MessagePromptText, string Caption)
        {
            MessagePrompt msgPrompt = new MessagePrompt(Owner, MessagePromptText, Caption, new MessagePromptButton[1], null, null, null, null, null);
            return msgPrompt.Run();
        }

        [SecurityCritical]
        public static MessagePromptButton Show(Window Owner, string MessagePromptText, string Caption, string OptionCheckText, ref bool OptionChecked)
        {
            MessagePrompt msgPrompt = new MessagePrompt(Owner, MessagePromptText, Caption, new MessagePromptButton[1], null, null, null, OptionCheckText, null);
            msgPrompt.OptionChecked = OptionChecked;
            MessagePromptButton result = msgPrompt.Run();
            OptionChecked = msgPrompt.OptionChecked;
            return result;
        }


        [SecurityCritical]
        public static MessagePromptButton Show(Window Owner, string MessagePromptText, string Caption, string OptionCheckText, ref bool OptionChecked, string HelpTopic)
        {
            MessagePrompt msgPrompt = new MessagePrompt(Owner, MessagePromptText, Caption, new MessagePromptButton[1], null, null, null, OptionCheckText, HelpTopic);
            msgPrompt.OptionChecked = OptionChecked;
            MessagePromptButton result = msgPrompt.Run();
            OptionChecked = msgPrompt.OptionChecked;
            return result;
        }

        /// <summary>
        /// From here on Icon is a required argument. Only the overloads without it leave the
        /// constructor to use the enum's default icon value.
        /// </summary>
        [SecurityCritical]
        public static MessagePromptButton Show(string MessagePromptText, string Caption, MessagePromptButton[] Buttons, MsgIconType Icon)
        {
            MessagePrompt msgPrompt = new MessagePrompt(null, MessagePromptText, Caption, Buttons, Icon, null, null, null, null);
            return msgPrompt.Run();
        }

        [SecurityCritical]
        public static MessagePromptButton Show(string MessagePromptText, string Caption, MessagePromptButton[] Buttons, MsgIconType Icon, string HelpTopic)
        {
            MessagePrompt msgPrompt = new MessagePrompt(null, MessagePromptText, Caption, Buttons, Icon, null, null, null, HelpTopic);
            return msgPrompt.Run();
        }

        [SecurityCritical]
        public static MessagePromptButton Show(string MessagePromptText, string Caption, MessagePromptButton[] Buttons, MsgIconType Icon, string OptionCheckText, ref bool OptionChecked)
        {
            MessagePrompt msgPrompt = new MessagePrompt(null, MessagePromptText, Caption, Buttons, Icon, null, null, OptionCheckText, null);
            msgPrompt.OptionChecked = OptionChecked;
            MessagePromptButton result = msgPrompt.Run();
            OptionChecked = msgPrompt.OptionChecked;
            return result;
        }

        [SecurityCritical]
        public static MessagePromptButton Show(string MessagePromptText, string Caption, MessagePromptButton[] Buttons, MsgIconType Icon, string OptionCheckText, ref bool OptionChecked, string HelpTopic)
        {
            MessagePrompt msgPrompt = new MessagePrompt(null, MessagePromptText, Caption, Buttons, Icon, null, null, OptionCheckText, HelpTopic);
            msgPrompt.OptionChecked = OptionChecked;
            MessagePromptButton result = msgPrompt.Run();
            OptionChecked = msgPrompt.OptionChecked;
            return result;
        }

        /// <summary>
        /// Owned form of the Buttons overload, with no icon, check box or help.
        /// </summary>
        [SecurityCritical]
        public static MessagePromptButton Show(Window Owner, string MessagePromptText, string Caption, MessagePromptButton[] Buttons)
        {
            MessagePrompt msgPrompt = new MessagePrompt(Owner, MessagePromptText, Caption, Buttons, null, null, null, null, null);
            return msgPrompt.Run();
        }

        [SecurityCritical]
        public static MessagePromptButton Show(Window Owner, string MessagePromptText, string Caption, MessagePromptButton[] Buttons, string HelpTopic)
        {
            MessagePrompt msgPrompt = new MessagePrompt(Owner, MessagePromptText, Caption, Buttons, null, null, null, null, HelpTopic);
            return msgPrompt.Run();
        }

        [SecurityCritical]
        public static MessagePromptButton Show(Window Owner, string MessagePromptText, string Caption, MessagePromptButton[] Buttons, string OptionCheckText, ref bool OptionChecked)
        {
            MessagePrompt msgPrompt = new MessagePrompt(Owner, MessagePromptText, Caption, Buttons, null, null, null, OptionCheckText, null);
            msgPrompt.OptionChecked = OptionChecked;
            MessagePromptButton result = msgPrompt.Run();
            OptionChecked = msgPrompt.OptionChecked;
            return result;
        }

        [SecurityCritical]
        public static MessagePromptButton Show(Window Owner, string MessagePromptText, string Caption, MessagePromptButton[] Buttons, string OptionCheckText, ref bool OptionChecked, string HelpTopic)
        {
            MessagePrompt msgPrompt = new MessagePrompt(Owner, MessagePromptText, Caption, Buttons, null, null, null, OptionCheckText, HelpTopic);
            msgPrompt.OptionChecked = OptionChecked;
            MessagePromptButton result = msgPrompt.Run();
            OptionChecked = msgPrompt.OptionChecked;
            return result;
        }

        /// <summary>
        /// An explicit DefaultResult replaces the last-button rule. If it is not among Buttons, no
        /// button is marked default or focused, yet it is still returned when the dialog closes
        /// without a result-button click.
        /// </summary>
        [SecurityCritical]
        public static MessagePromptButton Show(string MessagePromptText, string Caption, MessagePromptButton[] Buttons, MsgIconType Icon, MessagePromptButton DefaultResult)
        {
            MessagePrompt msgPrompt = new MessagePrompt(null, MessagePromptText, Caption, Buttons, Icon, DefaultResult, null, null, null);
            return msgPrompt.Run();
        }

        [SecurityCritical]
        public static MessagePromptButton Show(string MessagePromptText, string Caption, MessagePromptButton[] Buttons, MsgIconType Icon, MessagePromptButton DefaultResult, string HelpTopic)
        {
            MessagePrompt msgPrompt = new MessagePrompt(null, MessagePromptText, Caption, Buttons, Icon, DefaultResult, null, null, HelpTopic);
            return msgPrompt.Run();
        }

        [SecurityCritical]
        public static MessagePromptButton Show(string MessagePromptText, string Caption, MessagePromptButton[] Buttons, MsgIconType Icon, MessagePromptButton DefaultResult, string OptionCheckText, ref bool OptionChecked)
        {
            MessagePrompt msgPrompt = new MessagePrompt(null, MessagePromptText, Caption, Buttons, Icon, DefaultResult, null, OptionCheckText, null);
            msgPrompt.OptionChecked = OptionChecked;
            MessagePromptButton result = msgPrompt.Run();
            OptionChecked = msgPrompt.OptionChecked;
            return result;
        }

        [SecurityCritical]
        public static MessagePromptButton Show(string MessagePromptText, string Caption, MessagePromptButton[] Buttons, MsgIconType Icon, MessagePromptButton DefaultResult, string OptionCheckText, ref bool OptionChecked, string HelpTopic)
        {
            MessagePrompt msgPrompt = new MessagePrompt(null, MessagePromptText, Caption, Buttons, Icon, DefaultResult, null, OptionCheckText, HelpTopic);
            msgPrompt.OptionChecked = OptionChecked;
            MessagePromptButton result = msgPrompt.Run();
            OptionChecked = msgPrompt.OptionChecked;
            return result;
        }


        /// <summary>
        /// Owned counterpart of the icon overloads, where the default result again falls back to
        /// the last button.
        /// </summary>
        [SecurityCritical]
        public static MessagePromptButton Show(Window Owner, string MessagePromptText, string Caption, MessagePromptButton[] Buttons, MsgIconType Icon)
        {
            MessagePrompt msgPrompt = new MessagePrompt(Owner, MessagePromptText, Caption, Buttons, Icon, null, null, null, null);
            return msgPrompt.Run();
        }

        [SecurityCritical]
        public static MessagePromptButton Show(Window Owner, string MessagePromptText, string Caption, MessagePromptButton[] Buttons, MsgIconType Icon, string HelpTopic)
        {
            MessagePrompt msgPrompt = new MessagePrompt(Owner, MessagePromptText, Caption, Buttons, Icon, null, null, null, HelpTopic);
            return msgPrompt.Run();
        }

        [SecurityCritical]
        public static MessagePromptButton Show(Window Owner, string MessagePromptText, string Caption, MessagePromptButton[] Buttons, MsgIconType Icon, string OptionCheckText, ref bool OptionChecked)
        {
            MessagePrompt msgPrompt = new MessagePrompt(Owner, MessagePromptText, Caption, Buttons, Icon, null, null, OptionCheckText, null);
            msgPrompt.OptionChecked = OptionChecked;
            MessagePromptButton result = msgPrompt.Run();
            OptionChecked = msgPrompt.OptionChecked;
            return result;
        }


        [SecurityCritical]
        public static MessagePromptButton Show(Window Owner, string MessagePromptText, string Caption, MessagePromptButton[] Buttons, MsgIconType Icon, string OptionCheckText, ref bool OptionChecked, string HelpTopic)
        {
            MessagePrompt msgPrompt = new MessagePrompt(Owner, MessagePromptText, Caption, Buttons, Icon, null, null, OptionCheckText, HelpTopic);
            msgPrompt.OptionChecked = OptionChecked;
            MessagePromptButton result = msgPrompt.Run();
            OptionChecked = msgPrompt.OptionChecked;
            return result;
        }

        /// <summary>
        /// ButtonNames relabels chosen buttons. Entries for values missing from Buttons are never
        /// looked up, and buttons without an entry keep their built-in labels.
        /// </summary>
        [SecurityCritical]
        public static MessagePromptButton Show(string MessagePromptText, string Caption, MessagePromptButton[] Buttons, MsgIconType Icon, MessagePromptButton DefaultResult, Dictionary<MessagePromptButton, string> ButtonNames)
        {
            MessagePrompt msgPrompt = new MessagePrompt(null, MessagePromptText, Caption, Buttons, Icon, DefaultResult, ButtonNames, null, null);
            return msgPrompt.Run();
        }

        [SecurityCritical]
        public static MessagePromptButton Show(string MessagePromptText, string Caption, MessagePromptButton[] Buttons, MsgIconType Icon, MessagePromptButton DefaultResult, Dictionary<MessagePromptButton, string> ButtonNames, string HelpTopic)
        {
            MessagePrompt msgPrompt = new MessagePrompt(null, MessagePromptText, Caption, Buttons, Icon, DefaultResult, ButtonNames, null, HelpTopic);
            return msgPrompt.Run();
        }

        [SecurityCritical]
        public static MessagePromptButton Show(string MessagePromptText, string Caption, MessagePromptButton[] Buttons, MsgIconType Icon, MessagePromptButton DefaultResult, Dictionary<MessagePromptButton, string> ButtonNames, string OptionCheckText, ref bool OptionChecked)
        {
            MessagePrompt msgPrompt = new MessagePrompt(null, MessagePromptText, Caption, Buttons, Icon, DefaultResult, ButtonNames, OptionCheckText, null);
            msgPrompt.OptionChecked = OptionChecked;
            MessagePromptButton result = msgPrompt.Run();
            OptionChecked = msgPrompt.OptionChecked;
            return result;
        }


        /// <summary>
        /// Supplies every constructor argument except Owner.
        /// </summary>
        [SecurityCritical]
        public static MessagePromptButton Show(string MessagePromptText, string Caption, MessagePromptButton[] Buttons, MsgIconType Icon, MessagePromptButton DefaultResult, Dictionary<MessagePromptButton, string> ButtonNames, string OptionCheckText, ref bool OptionChecked, string HelpTopic)
        {
            MessagePrompt msgPrompt = new MessagePrompt(null, MessagePromptText, Caption, Buttons, Icon, DefaultResult, ButtonNames, OptionCheckText, HelpTopic);
            msgPrompt.OptionChecked = OptionChecked;
            MessagePromptButton result = msgPrompt.Run();
            OptionChecked = msgPrompt.OptionChecked;
            return result;
        }

        /// <summary>
        /// Owned form with an explicit default result and no custom labels.
        /// </summary>
        [SecurityCritical]
        public static MessagePromptButton Show(Window Owner, string MessagePromptText, string Caption, MessagePromptButton[] Buttons, MsgIconType Icon, MessagePromptButton DefaultResult)
        {
            MessagePrompt msgPrompt = new MessagePrompt(Owner, MessagePromptText, Caption, Buttons, Icon, DefaultResult, null, null, null);
            return msgPrompt.Run();
        }

        [SecurityCritical]
        public static MessagePromptButton Show(Window Owner, string MessagePromptText, string Caption, MessagePromptButton[] Buttons, MsgIconType Icon, MessagePromptButton DefaultResult, string HelpTopic)
        {
            MessagePrompt msgPrompt = new MessagePrompt(Owner, MessagePromptText, Caption, Buttons, Icon, DefaultResult, null, null, HelpTopic);
            return msgPrompt.Run();
        }

        [SecurityCritical]
        public static MessagePromptButton Show(Window Owner, string MessagePromptText, string Caption, MessagePromptButton[] Buttons, MsgIconType Icon, MessagePromptButton DefaultResult, string OptionCheckText, ref bool OptionChecked)
        {
            MessagePrompt msgPrompt = new MessagePrompt(Owner, MessagePromptText, Caption, Buttons, Icon, DefaultResult, null, OptionCheckText, null);
            msgPrompt.OptionChecked = OptionChecked;
            MessagePromptButton result = msgPrompt.Run();
            OptionChecked = msgPrompt.OptionChecked;
            return result;
        }

        [SecurityCritical]
        public static MessagePromptButton Show(Window Owner, string MessagePromptText, string Caption, MessagePromptButton[] Buttons, MsgIconType Icon, MessagePromptButton DefaultResult, string OptionCheckText, ref bool OptionChecked, string HelpTopic)
        {
            MessagePrompt msgPrompt = new MessagePrompt(Owner, MessagePromptText, Caption, Buttons, Icon, DefaultResult, null, OptionCheckText, HelpTopic);
            msgPrompt.OptionChecked = OptionChecked;
            MessagePromptButton result = msgPrompt.Run();
            OptionChecked = msgPrompt.OptionChecked;
            return result;
        }

        /// <summary>
        /// Owned form with both an explicit default result and custom labels.
        /// </summary>
        [SecurityCritical]
        public static MessagePromptButton Show(Window Owner, string MessagePromptText, string Caption, MessagePromptButton[] Buttons, MsgIconType Icon, MessagePromptButton DefaultResult, Dictionary<MessagePromptButton, string> ButtonNames)
        {
            MessagePrompt msgPrompt = new MessagePrompt(Owner, MessagePromptText, Caption, Buttons, Icon, DefaultResult, ButtonNames, null, null);
            return msgPrompt.Run();
        }

        [SecurityCritical]
        public static MessagePromptButton Show(Window Owner, string MessagePromptText, string Caption, MessagePromptButton[] Buttons, MsgIconType Icon, MessagePromptButton DefaultResult, Dictionary<MessagePromptButton, string> ButtonNames, string HelpTopic)
        {
            MessagePrompt msgPrompt = new MessagePrompt(Owner, MessagePromptText, Caption, Buttons, Icon, DefaultResult, ButtonNames, null, HelpTopic);
            return msgPrompt.Run();
        }

        [SecurityCritical]
        public static MessagePromptButton Show(Window Owner, string MessagePromptText, string Caption, MessagePromptButton[] Buttons, MsgIconType Icon, MessagePromptButton DefaultResult, Dictionary<MessagePromptButton, string> ButtonNames, string OptionCheckText, ref bool OptionChecked)
        {
            MessagePrompt msgPrompt = new MessagePrompt(Owner, MessagePromptText, Caption, Buttons, Icon, DefaultResult, ButtonNames, OptionCheckText, null);
            msgPrompt.OptionChecked = OptionChecked;
            MessagePromptButton result = msgPrompt.Run();
            OptionChecked = msgPrompt.OptionChecked;
            return result;
        }

        /// <summary>
        /// The fullest overload: the caller supplies every constructor argument, and the check-box
        /// flag makes the same round trip as in the other ref overloads.
        /// </summary>
        [SecurityCritical]
        public static MessagePromptButton Show(Window Owner, string MessagePromptText, string Caption, MessagePromptButton[] Buttons, MsgIconType Icon, MessagePromptButton DefaultResult, Dictionary<MessagePromptButton, string> ButtonNames, string OptionCheckText, ref bool OptionChecked, string HelpTopic)
        {
            MessagePrompt msgPrompt = new MessagePrompt(Owner, MessagePromptText, Caption, Buttons, Icon, DefaultResult, ButtonNames, OptionCheckText, HelpTopic);
            msgPrompt.OptionChecked = OptionChecked;
            MessagePromptButton result = msgPrompt.Run();
            OptionChecked = msgPrompt.OptionChecked;
            return result;
        }

        #endregion
    }
}
