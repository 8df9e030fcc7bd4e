/*
 * WPF dialog in which the user picks which grid columns are visible and in what order. The
 * constructor keeps its own list of GridViewColumnInfo objects built from the input, and the
 * caller reads that list back through Columns after OK sets DialogResult. Window_Loaded adds one
 * row per licensed column, tagging the row and its checkbox with the object they stand for. The
 * check handlers set IsVisible through that tag, the move buttons swap both the rows and the list
 * entries, and SelectionChanged enables the move buttons by the selected row's position.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using com.belrenex.diskspectra.link;

namespace com.belrenex.diskspectra
{
    /// <summary>
    /// Interaction logic for SelectColumnsWindow.xaml
    /// </summary>
    public partial class SelectColumnsWindow : Window
    {
        /// <summary>
        /// Holds every column passed in, unlicensed ones too, in the order Columns hands back to
        /// the caller.
        /// </summary>
        private List<GridViewColumnInfo> m_ColumnList;

        /// <summary>
        /// Bound to ApplicationCommands.Help in Window_Loaded, so the Help command (F1 by default)
        /// opens this dialog's help topic.
        /// </summary>
        private void F1HelpExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            HelpHelper.ShowHelpContextTopic("DiskSpectraHelp.chm", "Select_Display_Columns");
        }

        public SelectColumnsWindow(List<GridViewColumnInfo> Columns)
        {
            // The list is new and filled with new GridViewColumnInfo objects, so moving rows
            // reorders this list and not the caller's; a null Columns throws here.
            m_ColumnList = new List<GridViewColumnInfo>(Columns.Count);
            foreach (GridViewColumnInfo colInfo in Columns)
            {
                m_ColumnList.Add(new GridViewColumnInfo(colInfo));
            }
            InitializeComponent();
        }

        public List<GridViewColumnInfo> Columns
        {
            get
            {
                return m_ColumnList;
            }
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult to true closes a window opened with ShowDialog and makes
            // ShowDialog return true; the list in Columns holds any changes whether or not OK is
            // pressed.
            this.DialogResult = true;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Unlicensed columns get no list row, so list indexes only match m_ColumnList indexes
            // while every column is licensed; the Move buttons go by the column each row holds.
            foreach (GridViewColumnInfo currInfo in m_ColumnList)
            {
                if (currInfo.IsLicenseEnabled == false)
                    continue;
                CheckBox newBox = new CheckBox();
                StackPanel newFullBox = new StackPanel();
                TextBlock newTextBlock = new TextBlock();
                newFullBox.Orientation = Orientation.Horizontal;
                // A header that is not a string leaves the label text null, so the row shows an
                // empty label.
                newTextBlock.Text = currInfo.Column.Header as string;
                newTextBlock.VerticalAlignment = VerticalAlignment.Center;
                newTextBlock.Margin = new Thickness(4.0, 0.0, 0.0, 0.0);
                // IsChecked is set before the handlers are attached, so this starting value does
                // not raise Checked and write IsVisible back.
                newBox.IsChecked = currInfo.IsVisible;
                newBox.VerticalAlignment = VerticalAlignment.Center;
                // The checkbox tag lets the check handlers find their column; the panel tag lets
                // ColumnIndex map a row to its list position.
                newBox.Tag = currInfo;
                newBox.Checked += AddBox_Checked;
                newBox.Unchecked += AddBox_Unchecked;
                newFullBox.Tag = currInfo;
                // Disabling the whole row panel, checkbox included, keeps a force-visible column
                // from being unchecked.
                newFullBox.IsEnabled = !currInfo.IsForceVisible;
                newFullBox.Children.Add(newBox);
                newFullBox.Children.Add(newTextBlock);
                ColumnSelectList.Items.Add(newFullBox);
            }

            CommandBindings.Add(new CommandBinding(ApplicationCommands.Help, F1HelpExecuted));
        }

        void AddBox_Unchecked(object sender, RoutedEventArgs e)
        {
            CheckBox cBox = sender as CheckBox;
            GridViewColumnInfo currInfoItem = null==cBox ? null : cBox.Tag as GridViewColumnInfo;
            if (ReferenceEquals(null, currInfoItem))
                return;
            currInfoItem.IsVisible = false;
        }

        void AddBox_Checked(object sender, RoutedEventArgs e)
        {
            CheckBox cBox = sender as CheckBox;
            GridViewColumnInfo currInfoItem = null == cBox ? null : cBox.Tag as GridViewColumnInfo;
            if (ReferenceEquals(null, currInfoItem))
                return;
            currInfoItem.IsVisible = true;
        }

        private void MoveDownButton_Click(object sender, RoutedEventArgs e)
        {
            int CurrentIndex = ColumnSelectList.SelectedIndex;
            int NewIndex = CurrentIndex + 1;
            // No selection (-1) or the last row has no row below to swap with; with 5 rows, index
            // 4 returns here.
            if (CurrentIndex < 0 || CurrentIndex >= ColumnSelectList.Items.Count - 1)
                return;
            // List positions come from the row tags, not the row indexes: if rows 1 and 2 map to
            // list positions 1 and 3, the unlicensed entry at 2 stays where it is and only 1 and 3
            // swap.
            int CurrentColumn = ColumnIndex(CurrentIndex), NewColumn = ColumnIndex(NewIndex);
            GridViewColumnInfo currInfoItem = m_ColumnList[CurrentColumn];
            object currItem = ColumnSelectList.Items[CurrentIndex];
            m_ColumnList[CurrentColumn] = m_ColumnList[NewColumn];
            m_ColumnList[NewColumn] = currInfoItem;
            ColumnSelectList.Items.RemoveAt(CurrentIndex);
            ColumnSelectList.Items.Insert(NewIndex, currItem);
            // Reselecting the moved row lets the user keep moving it and raises SelectionChanged,
            // which sets the buttons for its new position.
            ColumnSelectList.SelectedIndex = NewIndex;
            ColumnSelectList.UpdateLayout();
        }

        private void MoveUpButton_Click(object sender, RoutedEventArgs e)
        {
            int CurrentIndex = ColumnSelectList.SelectedIndex;
            int NewIndex = CurrentIndex - 1;
            // Row 0 has nothing above it and -1 means no selection, so both return early.
            if (CurrentIndex < 1 || CurrentIndex >= ColumnSelectList.Items.Count)
                return;
            int CurrentColumn = ColumnIndex(CurrentIndex), NewColumn = ColumnIndex(NewIndex);
            GridViewColumnInfo currInfoItem = m_ColumnList[CurrentColumn];
            object currItem = ColumnSelectList.Items[CurrentIndex];
            m_ColumnList[CurrentColumn] = m_ColumnList[NewColumn];
            m_ColumnList[NewColumn] = currInfoItem;
            ColumnSelectList.Items.RemoveAt(CurrentIndex);
            ColumnSelectList.Items.Insert(NewIndex, currItem);
            ColumnSelectList.SelectedIndex = NewIndex;
            ColumnSelectList.UpdateLayout();
        }

        /// <summary>Where the column that a row holds (its Tag) stands in m_ColumnList.</summary>
        private int ColumnIndex(int Row)
        {
            // The tag is the same object stored in m_ColumnList, so IndexOf finds its entry.
            return m_ColumnList.IndexOf((GridViewColumnInfo)((StackPanel)ColumnSelectList.Items[Row]).Tag);
        }

        private void ColumnSelectList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            int CurrentIndex = ColumnSelectList.SelectedIndex;
            // Buttons follow the selected row: neither with no selection, only Down on the first
            // row, only Up on the last, both in between; the first-row test runs before the
            // last-row test.
            if (CurrentIndex < 0 || CurrentIndex >= ColumnSelectList.Items.Count)
            {
                MoveDownButton.IsEnabled = false;
                MoveUpButton.IsEnabled = false;
            }
            else if (CurrentIndex == 0)
            {
                MoveDownButton.IsEnabled = true;
                MoveUpButton.IsEnabled = false;
            }
            else if (CurrentIndex == ColumnSelectList.Items.Count - 1)
            {
                MoveDownButton.IsEnabled = false;
                MoveUpButton.IsEnabled = true;
            }
            else
            {
                MoveDownButton.IsEnabled = true;
                MoveUpButton.IsEnabled = true;
            }
        }
    }
}
