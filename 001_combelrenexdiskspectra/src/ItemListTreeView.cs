/*
 * Shows a hierarchy of ItemListData objects in a WPF TreeView built entirely in code, where each
 * node's children come from its ChildItems, and keeps each container's IsExpanded in step with its
 * data item's Expanded flag. To find the container for a data item, the code walks the item's
 * ParentItem chain down from the root. Where virtualization has not yet created a container, it
 * scrolls the tree until the container appears. Selection is asynchronous. A refresh records the
 * selected item's root-to-leaf path, collapses the roots, then re-expands one level per
 * ExpandedCompleted callback until the last path element is selected. A selection whose parent is
 * still collapsed waits in m_PendingSelectedItem until that parent finishes expanding. A
 * volume-size processor is created or dropped when the usage-tree option changes and is shared
 * through DiskFolder.FolderDataUpdater.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

using com.belrenex.diskspectra.link;

namespace com.belrenex.diskspectra
{
    //===========================================================================================================================
    //
    // ItemListTreeView
    //
    //===========================================================================================================================

    class ItemListTreeView : ItemListView
    {
        //===========================================================================================================================
        //
        // ScrollableTreeView
        //
        //===========================================================================================================================

        private class ScrollableTreeView : TreeView
        {
            /// <summary>
            /// Cached ScrollViewer from the tree's control template; it stays null until
            /// TreeScrollViewer first finds it.
            /// </summary>
            private ScrollViewer m_ScrollViewer;
            //-----------------------------------------------------------------------------------------------------------------------
            private ScrollViewer TreeScrollViewer
            {
                get
                {
                    // The lookup expects the template's first visual child to contain the
                    // ScrollViewer as its own first child; if the cast fails, the cache stays null
                    // and the search is tried again on the next access.
                    if (m_ScrollViewer == null)
                    {
                        DependencyObject MainBorder = VisualTreeHelper.GetChild(this, 0);
                        if (MainBorder != null)
                            m_ScrollViewer = VisualTreeHelper.GetChild(MainBorder, 0) as ScrollViewer;
                    }
                    return m_ScrollViewer;
                }
            }
            //-----------------------------------------------------------------------------------------------------------------------
            public TreeViewItem GetLogicalDataChildItem(TreeViewItem ParentItem, ItemListData DataItem)
            {
                // Returns the container generated for DataItem under ParentItem, scrolling the
                // tree when needed, because virtualization only creates containers for rows near
                // the viewport. The result is null when ParentItem is null, or when both scroll
                // ends were visited without the container appearing.
                TreeViewItem Item = null;
                if (ParentItem == null)
                    return null;

                // Expanding a collapsed parent and forcing layout lets its generator create child
                // containers before the first lookup is tried.
                if (ParentItem.IsExpanded == false)
                {
                    ParentItem.IsExpanded = true;
                    UpdateLayout();
                }

                ScrollViewer Viewer = TreeScrollViewer;
                if (Viewer != null)
                {
                    bool Repeat = false;
                    double StartOffset = Viewer.VerticalOffset;
                    bool ScrollTopReached = false;
                    bool ScrollBottomReached = false;
                    // The first direction depends on which half the view starts in. Example:
                    // ScrollableHeight 1000 and offset 600 gives 600 >= 500, so the search scrolls
                    // up first; offset 200 scrolls down first.
                    bool ScrollUp = (StartOffset >= (Viewer.ScrollableHeight / 2));

                    // Each pass tries the lookup, then moves one step. The loop ends when the
                    // container is found, or once the second end has been reached after the first,
                    // so each end is visited at most once.
                    do
                    {
                        Repeat = false;
                        Item = ParentItem.ItemContainerGenerator.ContainerFromItem(DataItem) as TreeViewItem;
                        if (Item != null)
                            return Item;

                        if (ScrollUp == true)
                        {
                            // Offsets within 2 units of the top count as already at the top, so
                            // tiny leftover offsets do not cause endless single steps.
                            if (Viewer.VerticalOffset > 2)
                            {
                                // Each step moves 80% of the viewport, so successive views overlap
                                // and no row is skipped. Example: offset 500 and viewport 300
                                // gives 260; offset 200 gives -40, which is at or below 0, so the
                                // view jumps to the top.
                                double Offset = Viewer.VerticalOffset - (Viewer.ViewportHeight * 0.8);
                                if (Offset <= 0)
                                    Viewer.ScrollToTop();
                                else
                                    Viewer.ScrollToVerticalOffset(Offset);
                                Repeat = true;
                                // Layout must run after each scroll so the generator realizes the
                                // newly visible rows before the next ContainerFromItem call.
                                UpdateLayout();
                            }
                            else
                            {
                                // Reaching the top reverses the search. It continues downward only
                                // if the bottom has not been visited yet; otherwise the whole
                                // range has been covered and the loop stops.
                                ScrollTopReached = true;
                                ScrollUp = false;
                                if (ScrollBottomReached == false)
                                    Repeat = true;
                            }
                        }
                        else
                        {
                            if (Viewer.VerticalOffset < (Viewer.ScrollableHeight - 2))
                            {
                                // Example: offset 500, viewport 300, ScrollableHeight 700 gives
                                // 740, which is at or past 700, so the view jumps to the bottom
                                // instead.
                                double Offset = Viewer.VerticalOffset + (Viewer.ViewportHeight * 0.8);
                                if (Offset >= Viewer.ScrollableHeight)
                                    Viewer.ScrollToBottom();
                                else
                                    Viewer.ScrollToVerticalOffset(Offset);
                                Repeat = true;
                                UpdateLayout();
                            }
                            else
                            {
                                // Reaching the bottom reverses the search upward, unless the top
                                // was already visited.
                                ScrollBottomReached = true;
                                ScrollUp = true;
                                if (ScrollTopReached == false)
                                    Repeat = true;
                            }
                        }
                    } while (Repeat == true);

                    // On failure the view returns to its starting offset, so an unsuccessful
                    // search leaves the visible scroll position unchanged.
                    if (Item == null)
                        Viewer.ScrollToVerticalOffset(StartOffset);
                }

                return Item;
            }
        }

        //===========================================================================================================================
        //
        // Class Implementation
        //
        //===========================================================================================================================

        #region Private Storage

        private ScrollableTreeView              m_TreeView;
        /// <summary>
        /// Source passed to the base; it is cast to FSListSource when the volume-size processor is
        /// built.
        /// </summary>
        private ItemListSource                  m_ListSource;
        /// <summary>
        /// Container of the latest selection. RefreshSelectedItem uses it as the path to replay and
        /// then clears it; UpdateSelectedItem and SelectDataItem refill it.
        /// </summary>
        private TreeViewItem                    m_LastSelectedItem;
        /// <summary>
        /// Item whose selection waits for its collapsed parent to finish expanding;
        /// ItemData_ExpandedCompleted consumes it, and CancelPendingSelect discards it.
        /// </summary>
        private ItemListData                    m_PendingSelectedItem;
        /// <summary>
        /// Implicit template for ItemListData rows, built in the constructor and registered in the
        /// tree's resources.
        /// </summary>
        private HierarchicalDataTemplate        m_DataTemplate;
        /// <summary>
        /// Starts true and is cleared by the first UpdateView call.
        /// </summary>
        private bool                            m_New = true;
        /// <summary>
        /// Root-first path replayed by a refresh. It is non-null only while a refresh runs, and
        /// CancelRefreshSelectedItem raises the refresh-complete notification only when it is set.
        /// </summary>
        private List<ItemListData>              m_AutoExpandList;
        /// <summary>
        /// Index in m_AutoExpandList of the item whose expansion the replay is waiting on.
        /// </summary>
        private int                             m_AutoExpandIndex;
        /// <summary>
        /// Current volume-size processor. The same instance is stored in
        /// DiskFolder.FolderDataUpdater, and every place here that clears one clears both in the
        /// same statement.
        /// </summary>
        private ProcessVolumeSizes              m_VolumeSizeProcessor;
        /// <summary>
        /// Volume link handed to each new ProcessVolumeSizes.
        /// </summary>
        private FileVolumeLinkInfo              m_VolumeLink;
        /// <summary>
        /// Becomes true when the first row panel loads, so only that first row triggers the initial
        /// select-and-expand.
        /// </summary>
        private bool                            m_OriginalItemExpanded;

        #endregion

        #region Implementation

        //---------------------------------------------------------------------------------------------------------------------------
        private void StartVolumeSizeProcessing()
        {
            // The field is null if the usage tree option was turned off, or never turned on,
            // before this deferred call ran.
            if (ReferenceEquals(null, m_VolumeSizeProcessor) == false)
                m_VolumeSizeProcessor.StartProcessing();
        }
        //---------------------------------------------------------------------------------------------------------------------------
        protected override void DoDisposeWork(bool Disposing)
        {
            // Clears the local and the shared updater in one assignment. The handlers are detached
            // so the static AppOptions and ItemListData events no longer reference this view.
            DiskFolder.FolderDataUpdater = m_VolumeSizeProcessor = null;
            if (ReferenceEquals(null, m_TreeView) == false)
            {
                m_TreeView.SelectedItemChanged -= TreeView_SelectedItemChanged;
            }
            AppOptions.ShowVolumeUseTreeChanged	-= AppOptions_ShowVolumeUseTreeChanged;
            ItemListData.ItemReplacement                -= ItemListData_ItemReplacement;
            base.DoDisposeWork(Disposing);
        }
        //---------------------------------------------------------------------------------------------------------------------------
        public ItemListTreeView(FileVolumeLinkInfo VolumeLink, Grid ContainerGrid, ItemListSource ListSource, FSObjTypeDesc TypeDesc) 
                : base(ContainerGrid, ListSource, TypeDesc)
        {
            // Builds the tree control, its row template and its bindings in code, then puts it
            // into ContainerGrid in place of any TreeView already there.
            m_VolumeLink                                = VolumeLink;
            m_ListSource                                = ListSource;
            m_TreeView                                  = new ScrollableTreeView();
            m_TreeView.Margin                           = new Thickness(0.0D);
            m_TreeView.BorderBrush                      = null;
            m_TreeView.Background                       = null;
            m_TreeView.ItemContainerStyle               = ContainerGrid.FindResource("DirectoryTreeItemStyle") as Style;
            // Passing true for handledEventsToo lets these handlers see expand and collapse events
            // even when an inner element has already marked them handled.
            m_TreeView.AddHandler(TreeViewItem.ExpandedEvent, new RoutedEventHandler(HandleItemExpanded), true);
            m_TreeView.AddHandler(TreeViewItem.CollapsedEvent, new RoutedEventHandler(HandleItemCollapsed), true);
            AppOptions.ShowVolumeUseTreeChanged         += AppOptions_ShowVolumeUseTreeChanged;
            // The template is keyed to the ItemListData type, so once it is added under its
            // DataTemplateKey it applies to every row without being named.
            m_DataTemplate                              = new HierarchicalDataTemplate(typeof(ItemListData));
            ItemListData.ItemReplacement                += ItemListData_ItemReplacement;

            // Each row is a horizontal panel holding an icon and three text blocks, all bound to
            // properties of the row's data item.
            FrameworkElementFactory TopElement          = new FrameworkElementFactory(typeof(StackPanel));
            TopElement.SetValue(StackPanel.MarginProperty, new Thickness(2.0D, 0.0D, 2.0D, 0.0D));
            TopElement.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            TopElement.SetValue(StackPanel.VerticalAlignmentProperty, VerticalAlignment.Center);
            TopElement.SetBinding(StackPanel.ToolTipProperty, new Binding("TipText"));
            // HandlePanelLoaded reads the panel's Tag as an ItemListData, so the data's Tag value
            // decides whether the initial selection fires.
            TopElement.SetBinding(StackPanel.TagProperty, new Binding("Tag"));
            TopElement.SetBinding(StackPanel.OpacityProperty, new Binding("DisplayOpacity"));
            TopElement.SetBinding(StackPanel.BackgroundProperty, new Binding("ItemBackgroundBrush"));
            // Passing true for handledEventsToo makes the Loaded handler run for every realized
            // row; the handler itself lets only the first one through.
            TopElement.AddHandler(StackPanel.LoadedEvent, new RoutedEventHandler(HandlePanelLoaded), true);

            FrameworkElementFactory IconElement         = new FrameworkElementFactory(typeof(Image));
            IconElement.SetBinding(Image.SourceProperty, new Binding("Image"));
            // Width and height share the ImageSize binding, so icons stay square.
            IconElement.SetBinding(Image.HeightProperty, new Binding("ImageSize"));
            IconElement.SetBinding(Image.WidthProperty, new Binding("ImageSize"));
            IconElement.SetBinding(Image.VisibilityProperty, new Binding("ImageVisibility")); 
            IconElement.SetValue(Image.StyleProperty, ContainerGrid.FindResource("SelectListImageAlignStyle") as Style);
            IconElement.SetValue(Image.VerticalAlignmentProperty, VerticalAlignment.Center);
            TopElement.AppendChild(IconElement);

            // Name text, with its visibility and brush each supplied by the data item.
            FrameworkElementFactory NameElement         = new FrameworkElementFactory(typeof(TextBlock));
            NameElement.SetBinding(TextBlock.TextProperty, new Binding("DisplayName"));
            NameElement.SetBinding(TextBlock.VisibilityProperty, new Binding("DisplayNameVisibility"));
            NameElement.SetBinding(TextBlock.ForegroundProperty, new Binding("DisplayNameBrush"));
            NameElement.SetValue(TextBlock.StyleProperty, ContainerGrid.FindResource("SelectListDisplayNameStyle") as Style);
            NameElement.SetValue(TextBlock.VerticalAlignmentProperty, VerticalAlignment.Center);
            TopElement.AppendChild(NameElement);

            // Title text, shown or hidden by the data item independently of the name.
            FrameworkElementFactory TitleElement        = new FrameworkElementFactory(typeof(TextBlock));
            TitleElement.SetBinding(TextBlock.TextProperty, new Binding("TitleText"));
            TitleElement.SetBinding(TextBlock.VisibilityProperty, new Binding("TitleTextVisibility"));
            TitleElement.SetBinding(TextBlock.ForegroundProperty, new Binding("DisplayTitleBrush"));
            TitleElement.SetValue(TextBlock.StyleProperty, ContainerGrid.FindResource("SelectListTitleStyle") as Style);
            TitleElement.SetValue(TextBlock.VerticalAlignmentProperty, VerticalAlignment.Center);
            TopElement.AppendChild(TitleElement);

            // Note text, the last element in the row.
            FrameworkElementFactory NoteElement         = new FrameworkElementFactory(typeof(TextBlock));
            NoteElement.SetBinding(TextBlock.TextProperty, new Binding("NoteText"));
            NoteElement.SetBinding(TextBlock.VisibilityProperty, new Binding("NoteTextVisibility"));
            NoteElement.SetBinding(TextBlock.ForegroundProperty, new Binding("DisplayNoteBrush"));
            NoteElement.SetValue(TextBlock.StyleProperty, ContainerGrid.FindResource("SelectListNoteStyle") as Style);
            NoteElement.SetValue(TextBlock.VerticalAlignmentProperty, VerticalAlignment.Center);
            TopElement.AppendChild(NoteElement);

            m_DataTemplate.VisualTree                   = TopElement;
            // Binding ItemsSource to ChildItems makes the same template repeat at every level of
            // nesting.
            m_DataTemplate.ItemsSource                  =  new Binding("ChildItems");
            m_TreeView.Resources.Add(m_DataTemplate.DataTemplateKey, m_DataTemplate);

            // A binding with only a Source set to an ObjectDataProvider yields the provider's
            // data, so the root items come from the list source.
            ObjectDataProvider ItemSource               = ListSource.DataProvider;
            Binding TreeBinding                         = new Binding();
            TreeBinding.Source                          = ItemSource;
            m_TreeView.SetBinding(TreeView.ItemsSourceProperty, TreeBinding);

            // The old trees are gathered first and removed afterwards, so the Children collection
            // is not changed while it is being enumerated.
            List<TreeView>                              ToRemove = new List<TreeView>();
            foreach (UIElement Child in ContainerGrid.Children)
            {
                if (Child is TreeView)
                    ToRemove.Add(Child as TreeView);
            }
            foreach (TreeView Tree in ToRemove)
            {
                ContainerGrid.Children.Remove(Tree);
            }
            ContainerGrid.Children.Add(m_TreeView);

            // With virtualization on, containers exist only for rows near the viewport, which is
            // why lookups fall back to scrolling in GetLogicalDataChildItem.
            VirtualizingPanel.SetIsVirtualizing(m_TreeView, true);

            // Subscribed last, after the tree is in the grid and bound.
            m_TreeView.SelectedItemChanged              += TreeView_SelectedItemChanged;

            // Forcing layout here realizes the first containers so root lookups can succeed right
            // after construction.
            m_TreeView.UpdateLayout();
            ContainerGrid.UpdateLayout();
        }
        //---------------------------------------------------------------------------------------------------------------------------
        void ItemListData_ItemReplacement(object sender, ItemListData.ItemReplacementEventArgs args)
        {
            // Only replacements flagged ForceCollapse are acted on. The container found for the
            // old item is collapsed and the replacement's Expanded is cleared, so view and data
            // agree. If no container is found, nothing changes.
            if (args.ForceCollapse == false)
                return;

            TreeViewItem ExpandedItem = GetItemDataTreeItem(args.OrigItem);
            if (ReferenceEquals(null, ExpandedItem))
                return;
            ExpandedItem.IsExpanded = false;
            args.NewItem.Expanded = false;
        }
        //---------------------------------------------------------------------------------------------------------------------------
        void AppOptions_ShowVolumeUseTreeChanged(object sender, EventArgs e)
        {
            // Any earlier processor is dropped before the new setting is read, so turning the
            // option off leaves neither reference set.
            DiskFolder.FolderDataUpdater = m_VolumeSizeProcessor = null;
            if (AppOptions.ShowVolumeUseTree == false)
                return;

            FSListSource    ListSource  = m_ListSource as FSListSource;
            DiskFolder      VolumeRoot  = AppOptions.ShowVolumeUseRootFolder;
            // Without an FSListSource or a root folder, a processor cannot be built; the user is
            // told and the option is written back as off.
            if (ReferenceEquals(null, ListSource) || ReferenceEquals(null, VolumeRoot))
            {
                System.Windows.MessageBox.Show("Folder use highlighting can not be enabled.  Volume information is not available.", 
                    "Usage Highlighting Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                AppOptions.SetVolumeUseTreeOption(false, null, null, SizeUseProcessType.None, false, int.MaxValue);
                return;
            }

            // The new processor is stored in both places in one statement, so folder updates reach
            // the processor that was just created.
            DiskFolder.FolderDataUpdater = m_VolumeSizeProcessor = new ProcessVolumeSizes(m_VolumeLink,
                    ListSource.DriveData, VolumeRoot, AppOptions.ShowVolumeUseTreeQuotaUser, AppOptions.VolumeUseCalcType,
                    AppOptions.SortVolumeUseWhileProcessing, AppOptions.ShowVolumeUseMaxSubfolders);

            // The base is told about the processor before processing is started.
            OnDataProcessorCreated(m_VolumeSizeProcessor);

            // Starting at Background priority lets pending UI work run first.
            // StartVolumeSizeProcessing reads the field again when it runs, so it does nothing if
            // the option was turned off in the meantime.
            Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background,
                    new System.Threading.ThreadStart(() =>
            {
                StartVolumeSizeProcessing();
            }));
        }
        //---------------------------------------------------------------------------------------------------------------------------
        public TreeViewItem GetTreeViewItemParent(TreeViewItem Item)
        {
            // The parent is found through the data item's ParentItem rather than the visual tree.
            // A root item, or a DataContext that is not ItemListData, gives null.
            if (ReferenceEquals(null, Item))
                return null;
            return GetItemDataTreeItem(Item.DataContext is ItemListData ? ((ItemListData)Item.DataContext).ParentItem : null);
        }
        //---------------------------------------------------------------------------------------------------------------------------
        private static bool GetTreeViewItemDepObjChildren(DependencyObject ChkObj, List<TreeViewItem> FillList)
        {
            // Depth-first search under ChkObj for the first element whose first visual child is a
            // TreeViewItem. Every TreeViewItem child of that element is added to FillList and true
            // is returned; false means no such element was found. Only index 0 is tested, so a
            // TreeViewItem at a later index is searched into rather than taken as the start of a
            // group.
            if (ReferenceEquals(null, ChkObj))
                return false;

            for (int ChkIndex = 0;ChkIndex < VisualTreeHelper.GetChildrenCount(ChkObj);ChkIndex++)
            {
                DependencyObject ChkChild = VisualTreeHelper.GetChild(ChkObj, ChkIndex);
                if ((ChkIndex == 0) && (ChkChild is TreeViewItem))
                {
                    for (int ChildIndex = 0;ChildIndex < VisualTreeHelper.GetChildrenCount(ChkObj);ChildIndex++)
                    {
                        TreeViewItem Child = VisualTreeHelper.GetChild(ChkObj, ChildIndex) as TreeViewItem;
                        if (ReferenceEquals(null, Child) == false)
                            FillList.Add(Child);
                    }
                    return true;
                }
                if (GetTreeViewItemDepObjChildren(ChkChild, FillList) == true)
                    return true;
            }

            return false;
        }
        //---------------------------------------------------------------------------------------------------------------------------
        private static List<TreeViewItem> GetTreeViewRootItems(ScrollableTreeView Tree)
        {
            // Only roots whose containers have been generated are returned, so under
            // virtualization the list can be shorter than Tree.Items, or empty. The foreach cast
            // expects every root to be an ItemListData.
            List<TreeViewItem> Items = new List<TreeViewItem>();
            if (ReferenceEquals(null, Tree) == false)
            {
                ItemContainerGenerator ParentGenerator = Tree.ItemContainerGenerator;
                foreach (ItemListData ChildItem in Tree.Items)
                {
                    TreeViewItem ChildContainer = ParentGenerator.ContainerFromItem(ChildItem) as TreeViewItem;
                    if (ReferenceEquals(null, ChildContainer) == false)
                        Items.Add(ChildContainer);
                }
            }
            return Items;
        }
        //---------------------------------------------------------------------------------------------------------------------------
        public List<TreeViewItem> GetTreeViewItemChildren(TreeViewItem Item)
        {
            // Same rule as for roots: children without a generated container are left out, and a
            // null Item gives an empty list.
            List<TreeViewItem> AddItems = new List<TreeViewItem>();
            if (ReferenceEquals(null, Item) == false)
            {
                ItemContainerGenerator ParentGenerator = Item.ItemContainerGenerator;
                foreach (ItemListData ChildItem in Item.Items)
                {
                    TreeViewItem ChildContainer = ParentGenerator.ContainerFromItem(ChildItem) as TreeViewItem;
                    if (ReferenceEquals(null, ChildContainer) == false)
                        AddItems.Add(ChildContainer);
                }
            }
            return AddItems;
        }
        //---------------------------------------------------------------------------------------------------------------------------
        private void CollapseChildren(TreeViewItem TreeItem, bool ClearItemsList)
        {
            // Collapses expanded descendants recursively, working on each child's subtree before
            // collapsing the child itself. Already-collapsed children are skipped together with
            // their subtrees.
            List<TreeViewItem> Items = GetTreeViewItemChildren(TreeItem);
            foreach (TreeViewItem ChildItem in Items)
            {
                if (ChildItem.IsExpanded == false)
                    continue;

                ItemListData DataItem = ChildItem.DataContext as ItemListData;
                // For direct children, the data's Expanded flag is cleared only when
                // ClearItemsList is true; deeper levels are always cleared because the recursion
                // passes true.
                if ((ClearItemsList == true) && (ReferenceEquals(null, DataItem) == false))
                    DataItem.Expanded = false;

                CollapseChildren(ChildItem, true);
                ChildItem.IsExpanded = false;
            }
        }
        //---------------------------------------------------------------------------------------------------------------------------
        void HandleItemCollapsed(object sender, RoutedEventArgs e)
        {
            // The handler is attached to the tree and the event bubbles, so OriginalSource, not
            // sender, is the item that actually collapsed.
            TreeViewItem CollapsedItem = e.OriginalSource as TreeViewItem;
            bool WasExpanded = false;

            if (ReferenceEquals(null, CollapsedItem))
                return;

            ItemListData ItemData = CollapsedItem.DataContext as ItemListData;
            if (ItemData == null)
                return;

            // The notification is raised only if the data still thought it was expanded. Collapses
            // already mirrored in the data, such as CollapseChildren clearing Expanded before
            // setting IsExpanded, produce no notification.
            WasExpanded = ItemData.Expanded;
            ItemData.Expanded = false;
            m_TreeView.UpdateLayout();
            if (WasExpanded == true)
                OnItemCollapsed(ItemPath(CollapsedItem));
        }
        //---------------------------------------------------------------------------------------------------------------------------
        private void CollapseItemCallback(TreeViewItem CollapseItem)
        {
            // Runs later from the dispatcher, after the Expanded event that scheduled it has
            // finished.
            if (ReferenceEquals(null, CollapseItem))
                return;
            CollapseItem.IsExpanded = false;
        }
        //---------------------------------------------------------------------------------------------------------------------------
        void HandleItemExpanded(object sender, RoutedEventArgs e)
        {
            TreeViewItem ExpandedItem = e.OriginalSource as TreeViewItem;
            if (ReferenceEquals(null, ExpandedItem))
                return;

            ItemListData ItemData = ExpandedItem.DataContext as ItemListData;
            if (ReferenceEquals(null, ItemData))
                return;
            // An item that cannot expand is collapsed again through a queued dispatcher call
            // rather than inside its own Expanded event, and the event is marked handled so it
            // goes no further.
            if (ItemData.IsExpandable == false)
            {
                Application.Current.Dispatcher.BeginInvoke(new System.Threading.ThreadStart(() =>
                {
                    CollapseItemCallback(ExpandedItem);
                }));
                e.Handled = true;
                return;
            }

            // The data item loads its children and raises ExpandedCompleted; the handler removes
            // itself when that happens.
            ItemData.ExpandedCompleted += ItemData_ExpandedCompleted;
            ItemData.Expanded = true;
        }
        //---------------------------------------------------------------------------------------------------------------------------
        void HandlePanelLoaded(object sender, RoutedEventArgs e)
        {
            // The flag is set before the call, so the first row panel to load triggers exactly one
            // select-and-expand and every later panel returns at once.
            if (m_OriginalItemExpanded == true)
                return;

            StackPanel Panel = sender as StackPanel;
            if (ReferenceEquals(null, Panel))
                return;
            ItemListData ItemData = Panel.Tag as ItemListData;
            if (ReferenceEquals(null, ItemData))
                return;

            m_OriginalItemExpanded = true;
            SelectAndExpandDataItem(ItemData);
        }
        //---------------------------------------------------------------------------------------------------------------------------
        void ItemData_ExpandedCompleted(object sender, System.ComponentModel.AsyncCompletedEventArgs ResultArgs)
        {
            // Each subscription is one-shot; the handler detaches itself before doing anything
            // else.
            ItemListData ItemData = sender as ItemListData;
            if (ReferenceEquals(null, ItemData) == false)
                ItemData.ExpandedCompleted -= ItemData_ExpandedCompleted;

            // On error a message names the failing item when one is known, and no replay step or
            // pending selection is processed.
            if (ReferenceEquals(null, ResultArgs.Error) == false)
            {
                if (ReferenceEquals(null, ItemData))
                    System.Windows.MessageBox.Show(string.Format("Error expanding item.{0}{1}",
                            Environment.NewLine, ResultArgs.Error.Message), ObjTypeDesc.Name + " Error",
                            MessageBoxButton.OK, MessageBoxImage.Hand);
                else
                    System.Windows.MessageBox.Show(string.Format("Error expanding {0}{1}{2}",
                            ItemData.FullPathName, Environment.NewLine, ResultArgs.Error.Message), ObjTypeDesc.Name + " Error",
                            MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }

            // A refresh replay step. Example with path [Root, A, B]: Root is expanded first. Its
            // completion matches index 0, which is not the last, so the index becomes 1 and A's
            // container is expanded. A's completion matches index 1; the index becomes 2, which is
            // the last, so the refresh ends and B is selected without being expanded. Any missing
            // container ends the refresh early.
            TreeViewItem TreeItem = GetItemDataTreeItem(ItemData);
            if (ReferenceEquals(null, m_AutoExpandList) == false)
            {
                // Completions for items other than the one at the current index do not advance the
                // replay.
                if (ItemData.Equals(m_AutoExpandList[m_AutoExpandIndex]) == true)
                {
                    if (ReferenceEquals(null, TreeItem))
                        CancelRefreshSelectedItem();
                    else
                    {
                        m_TreeView.UpdateLayout();
                        // Brings the tree control into view after each replay layout pass.
                        m_TreeView.BringIntoView();
                        if (m_AutoExpandIndex == (m_AutoExpandList.Count - 1))
                        {
                            CancelRefreshSelectedItem();
                            SelectDataItem(ItemData);
                        }
                        else
                        {
                            ItemListData NextExpandItem = m_AutoExpandList[++m_AutoExpandIndex];
                            TreeViewItem ExpandTreeItem = GetItemDataTreeItem(NextExpandItem);
                            if (ReferenceEquals(null, ExpandTreeItem))
                                CancelRefreshSelectedItem();
                            else
                            {
                                if (m_AutoExpandIndex == (m_AutoExpandList.Count - 1))
                                {
                                    CancelRefreshSelectedItem();
                                    SelectDataItem(ExpandTreeItem.DataContext as ItemListData);
                                }
                                else
                                {
                                    ExpandTreeItem.IsExpanded = true;
                                }
                            }
                        }
                    }
                }
            }

            // Observers receive the root-first path of the expanded container, or null when no
            // container was found.
            OnItemExpanded(ItemPath(TreeItem));

            if (ReferenceEquals(null, m_PendingSelectedItem) == false)
            {
                // A pending selection is completed only when the item that finished expanding is
                // its parent. The field is cleared before selecting, and layout is forced so the
                // child container exists.
                if (ReferenceEquals(ItemData, m_PendingSelectedItem.ParentItem))
                {
                    ItemListData PendingItem = m_PendingSelectedItem;
                    m_PendingSelectedItem = null;
                    m_TreeView.UpdateLayout();
                    SelectDataItem(PendingItem);
                }
            }
        }
        //---------------------------------------------------------------------------------------------------------------------------
        private List<ItemListData> ItemPath(TreeViewItem GetItem)
        {
            // Builds a root-first list by walking ParentItem upward and reversing the walk with a
            // stack. Example: C with parent B and root A pushes C, B, A and pops to [A, B, C]. A
            // null container gives null; a container without ItemListData data gives an empty
            // list.
            if (ReferenceEquals(null, GetItem))
                return null;

            List<ItemListData> ItemPath     = new List<ItemListData>();
            ItemListData Item               = GetItem.DataContext as ItemListData;
            if (ReferenceEquals(null, Item) == false)
            {
                Stack<ItemListData> PathStack = new Stack<ItemListData>();
                for (; ReferenceEquals(null, Item) == false; )
                {
                    PathStack.Push(Item);
                    Item = Item.ParentItem;
                }

                while (PathStack.Count > 0)
                    ItemPath.Add(PathStack.Pop());
            }

            return ItemPath;
        }
        //---------------------------------------------------------------------------------------------------------------------------
        private void UpdateSelectedItem(object SelectedValue)
        {
            // SelectedValue may be a container or a data item. A bound TreeView reports data
            // items, so the fallback maps those to containers.
            TreeViewItem    LastSel             = m_LastSelectedItem;
            m_LastSelectedItem = SelectedValue as TreeViewItem;
            if (ReferenceEquals(null, m_LastSelectedItem))
                m_LastSelectedItem = GetItemDataTreeItem(SelectedValue as ItemListData);
            ItemListData Item = ReferenceEquals(null, m_LastSelectedItem) ? null : m_LastSelectedItem.DataContext as ItemListData;

            // When the selection has not changed, there is no earlier container to return to.
            if (ReferenceEquals(LastSel, m_LastSelectedItem))
                LastSel = null;

            if (ReferenceEquals(null, Item) == false)
            {
                Item.ResetHasChild(false);
                // An item that is neither display-enabled nor a data-processing root is not kept
                // selected. Selection moves to the nearest ancestor that is, or back to the
                // previous container, and no change is reported here because the new selection
                // raises its own. Example: selecting disabled C under enabled B selects B instead.
                if ((Item.IsDisplayEnabled == false) && (Item.IsDataProcessingRoot == false))
                {
                    for (ItemListData ParentItem = Item.ParentItem; ReferenceEquals(null, ParentItem) == false;
                            ParentItem = ParentItem.ParentItem)
                    {
                        if ((ParentItem.IsDisplayEnabled == true) || (ParentItem.IsDataProcessingRoot == true))
                        {
                            SelectDataItem(ParentItem);
                            return;
                        }
                    }

                    // With no suitable ancestor and no previous container, the code falls through
                    // and reports the disabled item.
                    if (ReferenceEquals(null, LastSel) == false)
                    {
                        LastSel.IsSelected = true;
                        return;
                    }
                }
            }

            // Any running refresh ends once a selection change is reported.
            CancelRefreshSelectedItem();
            OnSelectedItemChanged(ItemPath(m_LastSelectedItem));
        }
        //---------------------------------------------------------------------------------------------------------------------------
        internal void CancelRefreshSelectedItem()
        {
            // The completion notification goes out only if a replay was running. The replay state,
            // status text and cursor are always reset, and RefreshSelectedItem also calls this
            // before starting.
            if (ReferenceEquals(null, m_AutoExpandList) == false)
                OnSelectedItemRefreshComplete();

            m_AutoExpandIndex                           = 0;
            m_AutoExpandList                            = null;
            ((MainWindow)System.Windows.Application.Current.MainWindow).ClearStatusText(StatusMsgType.ItemFolderTreeOperation);
            m_TreeView.Cursor = System.Windows.Input.Cursors.Arrow;
        }
        //---------------------------------------------------------------------------------------------------------------------------
        private void CallbackRefreshItem(TreeViewItem SelectItem)
        {
            try
            {
                // The path comes from the container saved by RefreshSelectedItem; the field itself
                // was cleared once the replay was scheduled.
                List<ItemListData> AutoExpandList           = ItemPath(SelectItem);
                if (ReferenceEquals(null, AutoExpandList))
                {
                    CancelRefreshSelectedItem();
                    return;
                }

                // The root containers are taken before collapsing, then all roots are collapsed.
                // The replay then reopens the tree from the path's root along the saved path.
                List<TreeViewItem> RootItems                = GetTreeViewRootItems(m_TreeView);

                // Layout is brought up to date before collapsing so the gathered containers match
                // the current tree.
                m_TreeView.UpdateLayout();

                foreach (TreeViewItem Child in RootItems)
                {
                    // Collapsing only the root containers fires HandleItemCollapsed for each
                    // expanded one, which clears its data's Expanded flag.
                    Child.IsExpanded = false;
                }

                m_TreeView.UpdateLayout();

                // The replay state is set only after the collapse, so collapse events cannot be
                // mistaken for replay steps.
                m_AutoExpandList                            = AutoExpandList;
                m_AutoExpandIndex                           = 0;

                if (RootItems.Count > 0)
                {
                    // The start root is the one whose data equals the path's first element; if
                    // none matches, the first gathered root is used.
                    TreeViewItem SendItem = RootItems[0];
                    foreach (TreeViewItem Root in RootItems)
                        if (AutoExpandList[0].Equals(Root.DataContext))
                            SendItem = Root;

                    // Expansion is deferred to ContextIdle so the collapse layout finishes first.
                    // The replay expects the path to start at the root expanded here.
                    System.Windows.Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ContextIdle,
                            new System.Threading.ThreadStart(() =>
                    {
                        ExpandItem(SendItem);
                    }));
                }
            }
            catch (Exception Exc)
            {
                // Any failure during the replay setup is shown to the user, with the exception
                // text after a blank line.
                System.Windows.MessageBox.Show(string.Format("A general processing error has occurred.  We are sorry for the inconvenience.{0}" +
                        "You may wish to stop and restart Disk Spectra before proceeding.{0}" +
                        "If you continue to see this error, please report the problem to VZ Systems.{0}{0}{1}",
                        Environment.NewLine, Exc.Message), "Processing Error", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }
        //---------------------------------------------------------------------------------------------------------------------------
        private void ExpandItem(TreeViewItem ItemInstance)
        {
            try
            {
                // Setting IsExpanded raises Expanded, which HandleItemExpanded turns into the
                // data-side expansion whose completion drives the next replay step.
                ItemInstance.IsExpanded = true;
            }
            catch (Exception Exc)
            {
                System.Windows.MessageBox.Show(string.Format("A general processing error has occurred.  We are sorry for the inconvenience.{0}" +
                        "You may wish to stop and restart Disk Spectra before proceeding.{0}" +
                        "If you continue to see this error, please report the problem to VZ Systems.{0}{0}{1}",
                        Environment.NewLine, Exc.Message), "Processing Error", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }
        //---------------------------------------------------------------------------------------------------------------------------
        internal void RefreshSelectedItem()
        {
            // Any earlier replay is ended first. The wait cursor and status text set here stay
            // until CancelRefreshSelectedItem resets them.
            CancelRefreshSelectedItem();
            m_TreeView.Cursor                           = System.Windows.Input.Cursors.Wait;
            ((MainWindow)System.Windows.Application.Current.MainWindow).SetStatusText(StatusMsgType.ItemFolderTreeOperation,
                    "Refreshing Volume Contents Tree...");

            TreeViewItem PassItem                       = m_LastSelectedItem;
            // With no recorded selection, the replay starts from the first root container.
            if (ReferenceEquals(null, PassItem))
                PassItem = GetTreeViewRootItems(m_TreeView)[0];

            // Deferred to ApplicationIdle so pending input and rendering complete before the tree
            // is collapsed and rebuilt.
            System.Windows.Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle,
                    new System.Threading.ThreadStart(() =>
            {
                CallbackRefreshItem(PassItem);
            }));
            // Cleared after scheduling. The queued call already captured PassItem, and the next
            // selection change refills the field.
            m_LastSelectedItem                          = null;
        }
        //---------------------------------------------------------------------------------------------------------------------------
        private DiskFolder FindDirectoryItem(DiskFolder CheckItem, System.IO.DirectoryInfo DirItem)
        {
            // Descends only into folders whose uppercased full path is a prefix of the target, so
            // the search is case-insensitive and prunes unrelated branches. Example: checking
            // "X:\DATA" for "X:\DATA\LOGS" is not equal, but the prefix matches, so the children
            // are searched and the child "X:\DATA\LOGS" is returned. Only children already present
            // in ChildItems are searched.
            if (ReferenceEquals(null, CheckItem))
                return null;
            if (ReferenceEquals(null, DirItem))
                return null;

            string FullName1 = CheckItem.FullPathName.ToUpper();
            string FullName2 = DirItem.FullName.ToUpper();

            // A folder path longer than the target cannot be an ancestor of it, so the search
            // stops here at once.
            if (FullName1.Length > FullName2.Length)
                return null;
            if (FullName1 == FullName2)
                return CheckItem;

            if (FullName2.Substring(0, FullName1.Length) != FullName1)
                return null;

            foreach (ItemListData ChildItem in CheckItem.ChildItems)
            {
                DiskFolder SubFolder = ChildItem as DiskFolder;
                if (ReferenceEquals(null, SubFolder) == false)
                {
                    DiskFolder SearchFolder = FindDirectoryItem(SubFolder, DirItem);
                    if (ReferenceEquals(null, SearchFolder) == false)
                        return SearchFolder;
                }
            }

            return null;
        }
        //---------------------------------------------------------------------------------------------------------------------------
        public DiskFolder GetDirectoryItem(System.IO.DirectoryInfo DirInfo)
        {
            // Searches down from each root that has a container. A root whose data is not a
            // DiskFolder casts to null, and FindDirectoryItem returns null for it.
            List<TreeViewItem>  RootItems               = GetTreeViewRootItems(m_TreeView);

            foreach (TreeViewItem RootItem in RootItems)
            {
                DiskFolder FoundFolder = FindDirectoryItem(RootItem.DataContext as DiskFolder, DirInfo);
                if (ReferenceEquals(null, FoundFolder) == false)
                    return FoundFolder;
            }

            return null;
        }
        //---------------------------------------------------------------------------------------------------------------------------
        private TreeViewItem GetItemDataTreeItem(ItemListData Item)
        {
            // First tries the tree's own generator, which succeeds for realized roots. Otherwise
            // it stacks the ParentItem chain and resolves one level at a time from the root.
            // Example A > B > C: A comes from the tree's generator, B from A's generator or by
            // scrolling, then C. It returns null at the first level that cannot be produced.
            if (ReferenceEquals(null, Item))
                return null;
            if (ReferenceEquals(null, m_TreeView))
                return null;

            TreeViewItem            TreeItem            = m_TreeView.ItemContainerGenerator.ContainerFromItem(Item) as TreeViewItem;
            if (ReferenceEquals(null, TreeItem) == false)
                return TreeItem;
            ItemContainerGenerator  Generator           = m_TreeView.ItemContainerGenerator; 
            TreeViewItem            ParentItem          = null;
            Stack<ItemListData>     ParentStack = new Stack<ItemListData>();

            ItemListData PathItem = Item;
            while (ReferenceEquals(null, PathItem) == false)
            {
                ParentStack.Push(PathItem);
                PathItem                                = PathItem.ParentItem;
            }

            while ((ParentStack.Count > 0) && (ReferenceEquals(null, Generator) == false))
            {
                PathItem                                = ParentStack.Pop();
                TreeViewItem ChildTreeItem              = Generator.ContainerFromItem(PathItem) as TreeViewItem;
                if (ReferenceEquals(null, ChildTreeItem))
                {
                    // GetLogicalDataChildItem expands the parent and may scroll, so a lookup can
                    // change the tree's expansion and scroll position. At the root level
                    // ParentItem is still null, so an unrealized root is not found.
                    ChildTreeItem                       = m_TreeView.GetLogicalDataChildItem(ParentItem, PathItem);
                    if (ReferenceEquals(null, ChildTreeItem))
                        return null;
                }

                if (ParentStack.Count == 0)
                    TreeItem                            = ChildTreeItem;
                else
                {
                    ParentItem                          = ChildTreeItem;
                    // Each deeper level is resolved through the container just found, because each
                    // container generates only its own children.
                    Generator                           = ReferenceEquals(null, ChildTreeItem) ? null : ChildTreeItem.ItemContainerGenerator;
                }
            }

            return TreeItem;
        }
        //---------------------------------------------------------------------------------------------------------------------------
        public override void CancelPendingSelect()
        {
            // Drops the deferred selection, so a later expansion of its parent no longer selects
            // it.
            m_PendingSelectedItem                       = null;
        }
        //---------------------------------------------------------------------------------------------------------------------------
        public void CheckItemExists(ItemListData Item)
        {
            // Reconciles one folder's tree entry with the disk. It only acts on DiskFolder items
            // whose parent is also a DiskFolder.
            DiskFolder Folder                           = Item as DiskFolder;
            if (ReferenceEquals(null, Folder))
                return;

            DiskFolder ParentFolder                     = Folder.ParentItem as DiskFolder;
            if (ReferenceEquals(null, ParentFolder))
                return;

            TreeViewItem TreeFolder                     = GetItemDataTreeItem(Folder);
            TreeViewItem ParentTreeFolder               = GetItemDataTreeItem(ParentFolder);

            // No container but the folder exists on disk: the parent's data is asked to check the
            // child.
            if (ReferenceEquals(null, TreeFolder))
            {
                if (System.IO.Directory.Exists(Folder.FullPathName))
                    (ParentTreeFolder.DataContext as ItemListData).CheckChildExists(Folder);
                return;
            }

            // Container present but the folder is gone: the parent checks the child and is
            // collapsed if it has no children left.
            if (System.IO.Directory.Exists(Folder.FullPathName) == false)
            {
                ParentFolder.CheckChildExists(Folder);
                if (ParentFolder.ChildItems.Count == 0)
                    ParentTreeFolder.IsExpanded = false;
            }
        }
        //---------------------------------------------------------------------------------------------------------------------------
        public void UpdateDataItemDisplay(ItemListData Item, bool CollapseItem)
        {
            // Acts only on items whose container is found and whose data is a FolderChild.
            if (ReferenceEquals(null, Item))
                return;

            TreeViewItem ItemTree = GetItemDataTreeItem(Item);
            if (ReferenceEquals(null, ItemTree))
                return;

            FolderChild FolderItem = ItemTree.DataContext as FolderChild;
            if (ReferenceEquals(null, FolderItem))
                return;

            // All display bindings are refreshed first; then the item is either cleared and
            // collapsed, or has its HasChildren state recomputed and is collapsed if none remain.
            FolderItem.OnAllDisplayPropsChanged(true);
            if (CollapseItem == true)
            {
                FolderItem.ClearChildren();
                ItemTree.IsExpanded = false;
            }
            else
            {
                FolderItem.ResetHasChild(true);
                if (FolderItem.HasChildren == false)
                    ItemTree.IsExpanded = false;
            }
        }
        //---------------------------------------------------------------------------------------------------------------------------
        public override void SelectDataItem(ItemListData Item)
        {
            if (ReferenceEquals(null, Item))
                return;

            // Items that are neither display-enabled nor data-processing roots are ignored,
            // matching the rule in UpdateSelectedItem.
            if ((Item.IsDisplayEnabled == false) && (Item.IsDataProcessingRoot == false))
                return;

            TreeViewItem ItemTree;
            if (ReferenceEquals(null, Item.ParentItem) == false)
            {
                ItemTree = GetItemDataTreeItem(Item.ParentItem);
                if (ReferenceEquals(null, ItemTree))
                    return;

                // A collapsed parent is expanded and the selection is parked.
                // ItemData_ExpandedCompleted finishes the selection once the parent's children
                // exist.
                if (ItemTree.IsExpanded == false)
                {
                    m_PendingSelectedItem = Item;
                    ItemTree.IsExpanded = true;
                    return;
                }
            }

            ItemTree = GetItemDataTreeItem(Item);
            if (ReferenceEquals(null, ItemTree))
            {
                // The user is told when the item's container cannot be produced even with
                // scrolling.
                System.Windows.MessageBox.Show(string.Format("Selected folder '{0}' could not be found for selection in the volume contents tree",
                        Item.FullPathName), "Selected Folder Not Found", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }

            // The field is set before IsSelected, so the SelectedItemChanged that follows sees the
            // same container as both old and new and does not try to restore an earlier one.
            m_LastSelectedItem = ItemTree;
            ItemTree.IsSelected = true;
            MakeItemVisible(ItemTree);
        }
        //---------------------------------------------------------------------------------------------------------------------------
        public void SelectAndExpandDataItem(ItemListData Item)
        {
            if (ReferenceEquals(null, Item))
                return;

            if ((Item.IsDisplayEnabled == false) && (Item.IsDataProcessingRoot == false))
                return;

            // Uses the same filter as SelectDataItem, but does not wait for a collapsed parent: if
            // no container is found, nothing happens.
            TreeViewItem ItemTree = GetItemDataTreeItem(Item);
            if (ReferenceEquals(null, ItemTree))
                return;

            // Expansion is set before selection, so the selection event sees an item already
            // expanding.
            ItemTree.IsExpanded = true;
            ItemTree.IsSelected = true;
            MakeItemVisible(ItemTree);
        }
        //---------------------------------------------------------------------------------------------------------------------------
        public void ExpandDataItem(ItemListData Item)
        {
            // Unlike the select methods, this applies no display filter; any item with a reachable
            // container is expanded.
            TreeViewItem ItemTree = GetItemDataTreeItem(Item);
            if (ReferenceEquals(null, ItemTree))
                return;

            ItemTree.IsExpanded = true;
            MakeItemVisible(ItemTree);
        }
        //---------------------------------------------------------------------------------------------------------------------------
        public void SelectRootItem(bool WithExpand)
        {
            // Uses the first root that has a generated container; with none, nothing happens.
            List<TreeViewItem> Items = GetTreeViewRootItems(m_TreeView);
            if (Items.Count > 0)
            {
                if (WithExpand == true)
                    SelectAndExpandDataItem(Items[0].DataContext as ItemListData);
                else
                    SelectDataItem(Items[0].DataContext as ItemListData);
            }
        }
        //---------------------------------------------------------------------------------------------------------------------------
        private void MakeItemVisible(object ShowItem)
        {
            // Accepts a container or a data item. A data item is first resolved to its container;
            // any other type is ignored.
            if (ReferenceEquals(null, ShowItem))
                return;

            if (ShowItem is TreeViewItem)
                (ShowItem as TreeViewItem).BringIntoView();
            else if (ShowItem is ItemListData)
                MakeItemVisible(GetItemDataTreeItem(ShowItem as ItemListData));
        }
        //---------------------------------------------------------------------------------------------------------------------------
        void TreeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // Every selection change in the tree goes through UpdateSelectedItem, including
            // changes made in code here.
            UpdateSelectedItem(e.NewValue);
        }
        //---------------------------------------------------------------------------------------------------------------------------
        public override void UpdateView(bool Refresh)
        {
            // Before construction finishes, the tree is null and there is nothing to update.
            if (ReferenceEquals(null, m_TreeView))
                return;

            if (m_New == true)
            {
                m_New       = false;
            }
            // Re-runs selection handling on the tree's current SelectedItem, a data item that
            // UpdateSelectedItem maps to its container.
            UpdateSelectedItem(m_TreeView.SelectedItem);
        }
        #endregion
    }
}
