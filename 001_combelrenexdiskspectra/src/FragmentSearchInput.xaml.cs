/*
 * Collects the settings for a filtered item search in a WPF dialog: a search mode (fragment index,
 * size ratio, quota ratio, alternate stream count or hard link count), a threshold picked on a
 * slider, and whether subfolders are included. Mode buttons write m_SearchMode and call
 * UpdateSelectedTypeDisplay. That method rewrites the prompts and the slider range, loads the
 * mode's stored threshold into the slider, then calls UpdateFragmentIndexDisplay to format and
 * colour it. Slider moves store the value in the current mode's own field, so each mode keeps its
 * own threshold. Display updates do nothing until the window is loaded; BaseFolder and
 * IncludeSubfolders report values only after OK.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using com.belrenex.diskspectra.link;

namespace com.belrenex.diskspectra
   {
   public partial class FragmentSearchInput : Window 
      {
      /// <summary>
      /// Stores the volume and folder for later use. Window_Loaded dereferences both without a null
      /// check, so a null argument would throw when the window loads.
      /// </summary>
      public FragmentSearchInput(FileVolumeData CurVolume, DirectoryInfo CurFolder)
         {
         m_SourceVolumeData = CurVolume;
         m_BaseFolder = CurFolder;

         this.InitializeComponent();
         }

      // Control variables for current search parameters.
      private DirectoryInfo m_BaseFolder;
      /// <summary>
      /// Source of ClusterSize (size and quota colouring), QuotasEnabled and VolumeFlags (which
      /// mode buttons are shown).
      /// </summary>
      private FileVolumeData m_SourceVolumeData;
      /// <summary>
      /// The Checked handlers write this field directly rather than going through SearchMode's
      /// setter, so a mode switch refreshes the display through UpdateSelectedTypeDisplay.
      /// </summary>
      private FragmentSearchSubMode m_SearchMode=FragmentSearchSubMode.FragmentIndex;
      /// <summary>
      /// Set while UpdateSelectedTypeDisplay reshapes the slider so Slider_ValueChanged ignores
      /// those changes. For example, switching from FragmentIndex at 80 (range 0-100) to
      /// MaxSizeRatio lowers Maximum to 20. The slider coerces its value to 20, and without this
      /// flag that 20 would overwrite m_MaxSizeRatio's stored 10.
      /// </summary>
      private bool UpdatingDisplayType { get; set; }

      private void F1HelpExecuted(object sender, ExecutedRoutedEventArgs e)
         {
         // F1 opens the help topic for this dialog inside the compiled help file.
         HelpHelper.ShowHelpContextTopic("DiskSpectraHelp.chm", "IndexRatio_Search");
         }

      // Returned user input values.
      public DirectoryInfo BaseFolder
         {
         get
            {
            // DialogResult is a nullable bool. It stays null while the dialog is open or closed
            // without a result, so the folder is returned only after OK set it to true.
            if ((DialogResult != null) && (bool)DialogResult)
               return m_BaseFolder;

            return null;
            }
         }

      /// <summary>
      /// Only MinSizeRatio applies a minimum item size of 4 clusters. Every other mode reports 0,
      /// and the same number is quoted in the note text built for MinSizeRatio.
      /// </summary>
      internal int MinFilterClusterUse
         {
         get
            {
            if (m_SearchMode == FragmentSearchSubMode.MinSizeRatio)
               return 4;
            return 0;
            }
         }

      /// <summary>
      /// Exposes the current mode whatever the dialog result. The private setter refreshes the
      /// value display only when the mode actually changes.
      /// </summary>
      internal FragmentSearchSubMode SearchMode
      {
      get { return m_SearchMode; }
      private set 
         {
         if (m_SearchMode == value)
            return;
         else
            {
            m_SearchMode = value;
            UpdateFragmentIndexDisplay();
            }
         }
      }

      /// <summary>
      /// True only when the dialog was accepted and the box is checked. A null (indeterminate)
      /// IsChecked counts as false.
      /// </summary>
      public Boolean IncludeSubfolders
         {
         get
            {
            if (DialogResult != null)
               {
               if (((bool)DialogResult) && (IncludeSubfoldersClick.IsChecked != null))
                  return ((bool)IncludeSubfoldersClick.IsChecked);
               }

            return false;
            }
         }

      /// <summary>
      /// Returns the stored threshold for the current mode, in slider units. It gives 0 once the
      /// dialog is closed with a false result. While DialogResult is still null (dialog open) it
      /// returns the live value, which is what the display code reads.
      /// </summary>
      public int FragmentIndexValue
      {
      get
         {
         if (DialogResult != null)
            {
            if (!((bool)DialogResult))
               return 0;
            }

         switch(m_SearchMode)
            {
            case FragmentSearchSubMode.FragmentIndex:
               return m_FragmentIndex;

            case FragmentSearchSubMode.MinSizeRatio:
               return m_MinSizeRatio;

            case FragmentSearchSubMode.MaxSizeRatio:
               return m_MaxSizeRatio;

            case FragmentSearchSubMode.MinQuotaRatio:
               return m_MinQuotaRatio;

            case FragmentSearchSubMode.MaxQuotaRatio:
               return m_MaxQuotaRatio;

            case FragmentSearchSubMode.HasDataStreams:
               return m_AltDataStreams;

            case FragmentSearchSubMode.HasHardLinks:
               return m_HardLinks;
            }

         // Reached only by a mode value outside the cases above, which yields 0.
         return 0;
         }
      }

      /// <summary>
      /// Per-mode thresholds in slider units, kept separately so switching modes and back restores
      /// each one. Ratio and index modes are shown divided by 10, so a default of 10 displays as
      /// 1.0 and the fragment index default of 1 displays as 0.1. Stream and link counts show
      /// as-is.
      /// </summary>
      private int m_FragmentIndex = 1;
      private int m_MinSizeRatio  = 10;
      private int m_MaxSizeRatio  = 10;
      private int m_MinQuotaRatio = 10;
      private int m_MaxQuotaRatio = 10;
      private int m_AltDataStreams = 1;
      private int m_HardLinks = 1;

      /// <summary>
      /// Fires on every slider change, including changes made in code by the increment and
      /// decrement buttons.
      /// </summary>
      private void Slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
         {
         if (UpdatingDisplayType)
            return;

         // Convert.ToInt32 rounds a dragged fractional value to the nearest integer, with ties
         // going to even: 12.5 becomes 12 and 13.5 becomes 14.
         int UpdateValue = Convert.ToInt32(FragmentIndexValueSlider.Value);

         switch(m_SearchMode)
            {
            case FragmentSearchSubMode.FragmentIndex:
               m_FragmentIndex = UpdateValue;
               break;

            case FragmentSearchSubMode.MinSizeRatio:
               m_MinSizeRatio = UpdateValue;
               break;


            case FragmentSearchSubMode.MaxSizeRatio:
               m_MaxSizeRatio = UpdateValue;
               break;


            case FragmentSearchSubMode.MinQuotaRatio:
               m_MinQuotaRatio = UpdateValue;
               break;


            case FragmentSearchSubMode.MaxQuotaRatio:
               m_MaxQuotaRatio = UpdateValue;
               break;

            case FragmentSearchSubMode.HasDataStreams:
               m_AltDataStreams = UpdateValue;
               break;

            case FragmentSearchSubMode.HasHardLinks:
               m_HardLinks = UpdateValue;
               break;
            }

         // Refreshes the number text, colours and button states for the new value.
         UpdateFragmentIndexDisplay();
         }

      private void OKButton_Click(object sender, RoutedEventArgs e)
         {
         // Setting DialogResult closes a window shown with ShowDialog and makes the public result
         // properties return the chosen values.
         DialogResult = true;
         }

      /// <summary>
      /// Rebuilds the mode-dependent prompt text, the optional note and the slider range. It then
      /// restores the mode's saved value and hands off to UpdateFragmentIndexDisplay.
      /// </summary>
      private void UpdateSelectedTypeDisplay()
         {
         // Avoid running this prematurely
         if (!IsLoaded)
            return;

         string SubFolderStr = string.Empty;

         // Adds " and subfolders" to the prompt sentence when the box is checked, and nothing when
         // it is unchecked or indeterminate.
         SubFolderStr = (IncludeSubfoldersClick.IsChecked ?? false) ? " and subfolders" : string.Empty;

         // The note is hidden by default, and only the MinSizeRatio case shows it again, so stale
         // note text never carries over to another mode.
         SearchNoteText.Text       = string.Empty;
         SearchNoteText.Visibility = System.Windows.Visibility.Collapsed;

         UpdatingDisplayType = true;

         switch(m_SearchMode)
            {
            case FragmentSearchSubMode.FragmentIndex:
               WindowPromptText.Text  = String.Format("The item selection list will contain only items " +
                                                      "from the current folder{0} with a fragment index " +
                                                      "greater than or equal to the selected value.", SubFolderStr);

               SliderPromptText.Text = "Display items with a minimum fragment index of:";

               // Slider ranges are in slider units. For the index and ratio modes, a maximum of
               // 100, 50 or 20 displays as 10.0, 5.0 or 2.0.
               FragmentIndexValueSlider.Minimum    = 0;
               FragmentIndexValueSlider.Maximum    = 100;
               FragmentIndexValueSlider.SmallChange = 1;
               FragmentIndexValueSlider.LargeChange = 5;
               FragmentIndexValueSlider.TickFrequency = 10;
               break;

            case FragmentSearchSubMode.MinSizeRatio:
               WindowPromptText.Text  = String.Format("The item selection list will contain only items " +
                                                      "from the current folder{0} with a size ratio " +
                                                      "greater than the selected value.", SubFolderStr);

               SliderPromptText.Text = "Display items with a size ratio above:";

               // With MinFilterClusterUse at 4, the note reads "at least 4 clusters". A value of 1
               // would drop the plural "s".
               string MinFilterText = String.Format("(NOTE: Small items can have high size " +
                                                    "ratios that can skew the results of "     +
                                                    "this search.  To help maximize the "      +
                                                    "effectiveness of this search, only "      +
                                                    "items using at least {0} cluster{1} will "+
                                                    "be included in the results)",
                                                    MinFilterClusterUse,
                                                    MinFilterClusterUse == 1 ? string.Empty : "s");

               SearchNoteText.Text        = MinFilterText;
               SearchNoteText.Visibility  = System.Windows.Visibility.Visible;
               FragmentIndexValueSlider.Minimum    = 0;
               FragmentIndexValueSlider.Maximum    = 50;
               FragmentIndexValueSlider.SmallChange = 1;
               FragmentIndexValueSlider.LargeChange = 5;
               FragmentIndexValueSlider.TickFrequency = 10;
               break;

            case FragmentSearchSubMode.MaxSizeRatio:
               WindowPromptText.Text  = String.Format("The item selection list will contain only items " +
                                                      "from the current folder{0} with a size ratio " +
                                                      "less than the selected value.", SubFolderStr);

               SliderPromptText.Text = "Display items with a size ratio below:";
               FragmentIndexValueSlider.Minimum    = 0;
               FragmentIndexValueSlider.Maximum    = 20;
               FragmentIndexValueSlider.SmallChange = 1;
               FragmentIndexValueSlider.LargeChange = 2;
               FragmentIndexValueSlider.TickFrequency = 2;
               break;

            case FragmentSearchSubMode.MinQuotaRatio:
               WindowPromptText.Text  = String.Format("The item selection list will contain only items " +
                                                      "from the current folder{0} with a quota ratio " +
                                                      "greater than the selected value.", SubFolderStr);

               SliderPromptText.Text = "Display items with a quota ratio above:";

               FragmentIndexValueSlider.Minimum    = 0;
               FragmentIndexValueSlider.Maximum    = 50;
               FragmentIndexValueSlider.SmallChange = 1;
               FragmentIndexValueSlider.LargeChange = 5;
               FragmentIndexValueSlider.TickFrequency = 10;
               break;

            case FragmentSearchSubMode.MaxQuotaRatio:
               WindowPromptText.Text  = String.Format("The item selection list will contain only items " +
                                                      "from the current folder{0} with a quota ratio " +
                                                      "less than the selected value.", SubFolderStr);

               SliderPromptText.Text = "Display items with a quota ratio below:";
               FragmentIndexValueSlider.Minimum    = 0;
               FragmentIndexValueSlider.Maximum    = 20;
               FragmentIndexValueSlider.SmallChange = 1;
               FragmentIndexValueSlider.LargeChange = 2;
               FragmentIndexValueSlider.TickFrequency = 2;
               break;

            case FragmentSearchSubMode.HasDataStreams:
               WindowPromptText.Text  = String.Format("The item selection list will contain only " +
                                                      "items from the current folder{0} with a " +
                                                      "number of alternate data streams " +
                                                      "greater than or equal to the selected value.", SubFolderStr);

               SliderPromptText.Text = "Display items with a minimum number of alternate data streams:";

               FragmentIndexValueSlider.Minimum    = 0;
               FragmentIndexValueSlider.Maximum    = 20;
               FragmentIndexValueSlider.SmallChange = 1;
               FragmentIndexValueSlider.LargeChange = 2;
               FragmentIndexValueSlider.TickFrequency = 5;
               break;

            case FragmentSearchSubMode.HasHardLinks:
               WindowPromptText.Text  = String.Format("The item selection list will contain only " +
                                                      "items from the current folder{0} with a " +
                                                      "number of hard links " +
                                                      "greater than or equal to the selected value.", SubFolderStr);

               SliderPromptText.Text = "Display items with a minimum number of hard links:";

               FragmentIndexValueSlider.Minimum    = 0;
               FragmentIndexValueSlider.Maximum    = 50;
               FragmentIndexValueSlider.SmallChange = 1;
               FragmentIndexValueSlider.LargeChange = 5;
               FragmentIndexValueSlider.TickFrequency = 5;
               break;
            }

         // Loads this mode's remembered threshold after the new range is set. This runs while
         // UpdatingDisplayType is still true, so the assignment is not written back into the
         // field.
         FragmentIndexValueSlider.Value = FragmentIndexValue;

         // Cleared before the refresh so later user slider moves are stored again.
         UpdatingDisplayType = false;

         UpdateFragmentIndexDisplay();
         }

      /// <summary>
      /// Formats the current threshold and styles its text by mode. It also enables the step
      /// buttons and the OK button to match the value.
      /// </summary>
      private void UpdateFragmentIndexDisplay()
         {
         // Avoid running this prematurely
         if (!IsLoaded)
            return;

         // Get the current slider value
         float CurValue = FragmentIndexValue;

         // Configure the button accessability status.
         SliderIncrementButton.IsEnabled = (CurValue < FragmentIndexValueSlider.Maximum);
         // Compared in raw slider units, before any division by 10. At the range limit the
         // matching step button is disabled.
         SliderDecrementButton.IsEnabled = (CurValue > FragmentIndexValueSlider.Minimum);

         // Start out with the formatting used by all modes
         // except Alt Stream count and hard link count.
         if (m_SearchMode == FragmentSearchSubMode.HasDataStreams ||
             m_SearchMode == FragmentSearchSubMode.HasHardLinks)
            {
            FragmentIndexText.Text = String.Format("{0}", CurValue);
            }
         else
            {
            // Converts slider units to the displayed ratio or index: 25 becomes 2.5, formatted
            // with one decimal by N1 using the current culture's separator.
            CurValue /= 10.0f;

            FragmentIndexText.Text = String.Format("{0:N1}", CurValue);
            }

         FragmentIndexText.Foreground = Brushes.Black;

         switch(m_SearchMode)
            {
            case FragmentSearchSubMode.FragmentIndex:
               // Multiplies back by 10 so the fragment index helpers receive the raw slider value,
               // for example 2.5 becomes 25.
               FragmentIndexText.FontWeight = FSUtil.GetClusterFragmentIndexWeight(CurValue*10);
               FragmentIndexText.Background = FSUtil.GetClusterFragmentIndexBackgroundBrush(CurValue*10);

               // Display a 0 fragment index is equiv a full search.
               OKButton.IsEnabled           = (FragmentIndexValue > 0);
               break;

            case FragmentSearchSubMode.MinSizeRatio:
            case FragmentSearchSubMode.MaxSizeRatio:
               FragmentIndexText.FontWeight = FontWeights.Normal;
               // The size ratio colour is computed from the displayed value and a byte figure of
               // four times the volume's cluster size.
               FragmentIndexText.Background = FSUtil.GetSizeRatioBackgroundBrush(CurValue, m_SourceVolumeData.ClusterSize * 4,false);

               // Display a 0 fragment index is equiv a full search.
               OKButton.IsEnabled           = (FragmentIndexValue > 0);
               break;

            case FragmentSearchSubMode.MinQuotaRatio:
               FragmentIndexText.FontWeight = FontWeights.Normal;
               // A minimum quota ratio of 1.0 or less (slider 10 or below) gets no highlight. Its
               // text uses the prompt's colour instead of the black set above.
               if (CurValue <= 1)
                  {
                  FragmentIndexText.Background = null;
                  FragmentIndexText.Foreground = this.SliderPromptText.Foreground;
                  }
               else
                  FragmentIndexText.Background = FSUtil.GetQuotaRatioBackgroundBrush(CurValue,m_SourceVolumeData.ClusterSize * 4,false);

               // Display a 0 fragment index is equiv a full search.
               OKButton.IsEnabled           = (FragmentIndexValue > 0);
               break;

            case FragmentSearchSubMode.MaxQuotaRatio:
               FragmentIndexText.FontWeight = FontWeights.Normal;
               // For the maximum quota search the plain style applies from 1.0 upward, so
               // colouring is used only below 1.0.
               if (CurValue >= 1)
                  {
                  FragmentIndexText.Background = null;
                  FragmentIndexText.Foreground = this.SliderPromptText.Foreground;
                  }
               else
                  FragmentIndexText.Background = FSUtil.GetQuotaRatioBackgroundBrush(CurValue,m_SourceVolumeData.ClusterSize * 4,false);

               // Display a 0 fragment index is equiv a full search.
               OKButton.IsEnabled           = (FragmentIndexValue > 0);
               break;

            case FragmentSearchSubMode.HasDataStreams:
               FragmentIndexText.FontWeight = FontWeights.Normal;
               // Count modes never colour the value. They always use the prompt's text colour and
               // no background.
               FragmentIndexText.Foreground = this.SliderPromptText.Foreground;
               FragmentIndexText.Background = null;

               // Display a 0 fragment index is equiv a full search.
               OKButton.IsEnabled           = (FragmentIndexValue > 0);
               break;

            case FragmentSearchSubMode.HasHardLinks:
               FragmentIndexText.FontWeight = FontWeights.Normal;
               FragmentIndexText.Foreground = this.SliderPromptText.Foreground;
               FragmentIndexText.Background = null;

               // Display a 0 fragment index is equiv a full search.
               OKButton.IsEnabled           = (FragmentIndexValue > 0);
               break;
            }
         }

      /// <summary>
      /// Disables an element and dims it to half opacity, or restores full opacity when re-enabled.
      /// </summary>
      private void SetElementEnable(UIElement Instance, bool Enable)
         {
         Instance.IsEnabled = Enable;
         // Opacity is changed as well so disabled sub-options look clearly inactive.
         Instance.Opacity      = (Enable ? 1.0 : .5);
         }

      /// <summary>
      /// Runs once the window is loaded: it fills in the folder path, shows or hides the mode
      /// groups, binds F1 to help, and does the first display pass.
      /// </summary>
      private void Window_Loaded(object sender, RoutedEventArgs e)
         {
         CurrentFolderText.Text = m_BaseFolder.FullName;

         // Without the advanced size filter feature only the fragment index search is offered and
         // the mode group is hidden. With it, quota options appear only on volumes with quotas,
         // and the link and stream count buttons appear only when the matching bit of VolumeFlags
         // is set.
         if (FileSLink.AppFeatureSupported(AppFeature.AdvancedSizeFilter))
            {
            WindowTitleText.Text = "Index/Ratio Search";
            SearchTypeGroup.Visibility = System.Windows.Visibility.Visible;

            // Quota stuff *only* visible if
            // quotas enabled on the current volume.
            if (m_SourceVolumeData.QuotasEnabled)
               QuotaRatioGrid.Visibility = System.Windows.Visibility.Visible;
            else
               QuotaRatioGrid.Visibility = System.Windows.Visibility.Collapsed;

            // Hard link stuff only visible if
            // the current volume type supports it.
            if (((uint)m_SourceVolumeData.VolumeFlags & 0x00400000) == 0x00400000)
               LinkCountButton.Visibility = System.Windows.Visibility.Visible;
            else
               LinkCountButton.Visibility = System.Windows.Visibility.Collapsed;

            // Alt stream stuff only visible if
            // the current volume type supports it.
            if (((uint)m_SourceVolumeData.VolumeFlags & 0x00040000) == 0x00040000)
               AltStreamCountButton.Visibility = System.Windows.Visibility.Visible;
            else
               AltStreamCountButton.Visibility = System.Windows.Visibility.Collapsed;
            }
         else
            {
            WindowTitleText.Text       = "Fragment Index Search";
            SearchTypeGroup.Visibility = System.Windows.Visibility.Collapsed;
            }
      
         // Set the callback for the Help click.
         CommandBindings.Add(new CommandBinding(ApplicationCommands.Help,
                                                new ExecutedRoutedEventHandler(F1HelpExecuted)));

         // This is the first call that actually updates the display, because every earlier call
         // returned while IsLoaded was false.
         UpdateSelectedTypeDisplay();
         }

      /// <summary>
      /// Returns before load, so XAML-initialised check states cannot change the mode or touch
      /// controls too early.
      /// </summary>
      private void FragmentIndexButton_Checked(object sender, RoutedEventArgs e)
         {
         // Avoid running this prematurely
         if (!IsLoaded)
            return;

         m_SearchMode = FragmentSearchSubMode.FragmentIndex;

         UpdateSelectedTypeDisplay();
         }

      private void SizeRatioButton_Checked(object sender, RoutedEventArgs e)
         {
         // Avoid running this prematurely
         if (!IsLoaded)
            return;

         // Re-enables the Min/Max choices that SizeRatioButton_Unchecked dimmed when another group
         // was chosen.
         SetElementEnable(SizeRatioMaxButton, true);
         SetElementEnable(SizeRatioMinButton, true);

         // Keeps whichever sub-choice is already checked. If neither is, it checks Min, and this
         // method then leaves m_SearchMode unchanged; it changes only through the handler for the
         // Min button's Checked event.
         if ((SizeRatioMinButton.IsChecked == true))
            m_SearchMode = FragmentSearchSubMode.MinSizeRatio;
         else if ((SizeRatioMaxButton.IsChecked == true))
            m_SearchMode = FragmentSearchSubMode.MaxSizeRatio;
         else
            SizeRatioMinButton.IsChecked = true;

         UpdateSelectedTypeDisplay();
         }

      private void QuotaRatioButton_Checked(object sender, RoutedEventArgs e)
         {
         // Avoid running this prematurely
         if (!IsLoaded)
            return;

         // Same pattern as the size ratio group: re-enable both sub-choices, then take the mode
         // from whichever is checked.
         SetElementEnable(QuotaRatioMaxButton, true);
         SetElementEnable(QuotaRatioMinButton, true);

         if ((QuotaRatioMinButton.IsChecked == true))
            m_SearchMode = FragmentSearchSubMode.MinQuotaRatio;
         else if ((QuotaRatioMaxButton.IsChecked == true))
            m_SearchMode = FragmentSearchSubMode.MaxQuotaRatio;
         else
            QuotaRatioMinButton.IsChecked = true;

         UpdateSelectedTypeDisplay();
         }

      /// <summary>
      /// Unlike the group handlers this has no IsLoaded guard. Before load it still writes the
      /// mode, while UpdateSelectedTypeDisplay returns without touching controls.
      /// </summary>
      private void SizeRatioMinButton_Checked(object sender, RoutedEventArgs e)
         {
         m_SearchMode = FragmentSearchSubMode.MinSizeRatio;

         UpdateSelectedTypeDisplay();
         }

      private void SizeRatioMaxButton_Checked(object sender, RoutedEventArgs e)
         {
         m_SearchMode = FragmentSearchSubMode.MaxSizeRatio;

         UpdateSelectedTypeDisplay();
         }

      private void QuotaRatioMinButton_Checked(object sender, RoutedEventArgs e)
         {
         m_SearchMode = FragmentSearchSubMode.MinQuotaRatio;

         UpdateSelectedTypeDisplay();
         }

      private void QuotaRatioMaxButton_Checked(object sender, RoutedEventArgs e)
         {
         m_SearchMode = FragmentSearchSubMode.MaxQuotaRatio;

         UpdateSelectedTypeDisplay();
         }

      /// <summary>
      /// Only dims the sub-choices. The handler of the newly checked group sets the new mode.
      /// </summary>
      private void SizeRatioButton_Unchecked(object sender, RoutedEventArgs e)
         {
         // Disabled through SetElementEnable so they also look inactive, at half opacity.
         SetElementEnable(SizeRatioMaxButton, false);
         SetElementEnable(SizeRatioMinButton, false);

         UpdateSelectedTypeDisplay();
         }

      private void QuotaRatioButton_Unchecked(object sender, RoutedEventArgs e)
         {
         SetElementEnable(QuotaRatioMaxButton, false);
         SetElementEnable(QuotaRatioMinButton, false);

         UpdateSelectedTypeDisplay();
         }

      /// <summary>
      /// Selecting the stream count mode shows whole-number counts on a 0-20 range.
      /// </summary>
      private void AltStreamCountButton_Checked(object sender, RoutedEventArgs e)
         {
         // Avoid running this prematurely
         if (!IsLoaded)
            return;

         m_SearchMode = FragmentSearchSubMode.HasDataStreams;
         UpdateSelectedTypeDisplay();
         }

      /// <summary>
      /// Selecting the hard link mode shows whole-number counts on a 0-50 range.
      /// </summary>
      private void LinkCountButton_Checked(object sender, RoutedEventArgs e)
         {
         // Avoid running this prematurely
         if (!IsLoaded)
            return;

         m_SearchMode = FragmentSearchSubMode.HasHardLinks;
         UpdateSelectedTypeDisplay();
         }

      /// <summary>
      /// Toggling subfolders changes only the prompt wording. The stored thresholds and mode stay
      /// the same.
      /// </summary>
      private void IncludeSubfoldersClick_Checked(object sender, RoutedEventArgs e)
         {
         UpdateSelectedTypeDisplay();
         }

      private void IncludeSubfoldersClick_Unchecked(object sender, RoutedEventArgs e)
         {
         UpdateSelectedTypeDisplay();
         }

      /// <summary>
      /// Steps the slider up by SmallChange and clamps at Maximum. The resulting ValueChanged
      /// stores the value, for example 49 becomes 50 in a 0-50 range, which then disables this
      /// button.
      /// </summary>
      private void SliderIncrementButton_Click(object sender, RoutedEventArgs e)
         {
         if (FragmentIndexValueSlider.Value < FragmentIndexValueSlider.Maximum)
            {
            FragmentIndexValueSlider.Value += FragmentIndexValueSlider.SmallChange;

            if ( FragmentIndexValueSlider.Value > FragmentIndexValueSlider.Maximum)
               FragmentIndexValueSlider.Value = FragmentIndexValueSlider.Maximum;
            }
         }

      /// <summary>
      /// Steps down by SmallChange and clamps at Minimum. At 0 the decrement button is then
      /// disabled by UpdateFragmentIndexDisplay.
      /// </summary>
      private void SliderDecrementButton_Click(object sender, RoutedEventArgs e)
         {
         if (FragmentIndexValueSlider.Value > FragmentIndexValueSlider.Minimum)
            {
            FragmentIndexValueSlider.Value -= FragmentIndexValueSlider.SmallChange;

            if ( FragmentIndexValueSlider.Value < FragmentIndexValueSlider.Minimum)
               FragmentIndexValueSlider.Value = FragmentIndexValueSlider.Minimum;
            }
         }
      }
   }
