/*
 * Abstract base for the items of a hierarchical WPF list. Each item has a parent, observable child
 * collections, display text, brushes and visibility for binding, and an optional processing result
 * from a shared updater. Items order themselves by that result when they have one and by
 * case-insensitive display name otherwise, and the equality operators are built on that ordering.
 * The static constructor reads default brushes from the main window's resources. The shared
 * DataUpdater is held under a class-wide lock, and ReplacingDataItem raises a static event when
 * one item replaces another. The nested tracker counts outstanding GUI updates for one updater,
 * collects deferred child sorts, and hands them over once the count reaches zero.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Threading;
using com.belrenex.diskspectra.link;

namespace com.belrenex.diskspectra
  {
   /// <summary>
   /// The debugger shows the private DebuggerDisplayString, which is ToString and so the item's
   /// FullPathName.
   /// </summary>
   [DebuggerDisplay ( "{DebuggerDisplayString,nq}" )]
   public abstract class ItemListData : IComparable,
                                        IDisposable
    {
     /// <summary>
     /// Carries the item being replaced, its replacement, and whether the displayed item should be
     /// collapsed.
     /// </summary>
     public class ItemReplacementEventArgs : EventArgs
      {
       public bool ForceCollapse { get; private set; }
       public ItemListData OrigItem { get; private set; }
       public ItemListData NewItem { get; private set; }
       /// <summary>
       /// With only two items given, the display is always collapsed.
       /// </summary>
       public ItemReplacementEventArgs ( ItemListData CurrentItem, ItemListData ReplacementItem )
        {
         OrigItem = CurrentItem;
         NewItem = ReplacementItem;
         ForceCollapse = true;
        }
       public ItemReplacementEventArgs ( ItemListData CurrentItem, ItemListData ReplacementItem, bool CollapseDisplayItem )
        {
         OrigItem = CurrentItem;
         NewItem = ReplacementItem;
         // The display stays expanded only when CollapseDisplayItem is false and NewItem has
         // children and is already Expanded. For example, false with HasChildren true and Expanded
         // true gives false, but false with no children gives true.
         ForceCollapse = CollapseDisplayItem ||
                         ( NewItem.HasChildren ? ( !NewItem.Expanded ) : ( true ) );
        }
      }
     public delegate void ItemReplacementNotifyFunc ( object sender,
                                                      ItemReplacementEventArgs args );
     /// <summary>
     /// Static, so one subscription hears replacements for every item; ReplacingDataItem raises it
     /// with a null sender.
     /// </summary>
     public static event ItemReplacementNotifyFunc ItemReplacement;
     /// <summary>
     /// Changed only through Interlocked in IncPendingDataUpdates and DecPendingDataUpdates.
     /// </summary>
     private int m_PendingDataUpdates = 0;
     /// <summary>
     /// Guards s_ActiveDataUpdater through the DataUpdater property.
     /// </summary>
     static private object s_ClassLock = new object ( );
     static private SolidColorBrush s_DefaultNameDisplayBrush = null;
     static private SolidColorBrush s_DefaultTitleDisplayBrush = null;
     static private SolidColorBrush s_DefaultNoteDisplayBrush = null;
     static private ItemListDataUpdater s_ActiveDataUpdater = null;
     /// <summary>
     /// Cleared on Dispose, after which ParentIndex returns -1.
     /// </summary>
     private ItemListData m_ParentItem = null;
     private bool m_Disposed = false;
     /// <summary>
     /// Does nothing when either item is null. The event is copied to a local first, so a handler
     /// removed after the null check cannot cause a null invocation.
     /// </summary>
     internal static void ReplacingDataItem ( ItemListData CurrentItem, ItemListData NewItem, bool ForceCollapse )
      {
       if ( ( null == CurrentItem ) || ( null == NewItem ) )
        {
         return;
        }
       ItemListData.ItemReplacementNotifyFunc HandlerFunc = ItemReplacement;
       if ( null == HandlerFunc )
        {
         return;
        }
       ItemListData.ItemReplacementEventArgs RepArgs = new ItemReplacementEventArgs ( CurrentItem, NewItem, ForceCollapse );
       HandlerFunc ( null, RepArgs );
      }
     /// <summary>
     /// Returns a leading space and a parenthesised percentage, with more decimals as the value
     /// shrinks. Any value below 0.0001, negatives included, gives " (&lt;0.0001%)", except exactly
     /// zero, which gives an empty string. For example, 0.005 uses N3 to give " (0.005%)", and 25
     /// uses N1 to give " (25.0%)".
     /// </summary>
     protected static string GetPercentValueString ( double PercentValue )
      {
       if ( PercentValue < 0.0001 )
        {
         if ( 0.0 == PercentValue )
          {
           return ( string.Empty );
          }
         return ( @" (<0.0001%)" );
        }
       string ValueFormat = @"{0:N2}";
       // The order of tests matters: 0.001 itself takes N4, and values from 0.01 up to 10 keep N2.
       if ( PercentValue <= 0.001 )
        {
         ValueFormat = @"{0:N4}";
        }
       else if ( PercentValue <= 0.01 )
        {
         ValueFormat = @"{0:N3}";
        }
       else if ( PercentValue >= 50.0 )
        {
         ValueFormat = @"{0:N}";
        }
       else if ( PercentValue >= 10.0 )
        {
         ValueFormat = @"{0:N1}";
        }
       // Values of 99 or more show as 99, so 99.7 or 100 prints as 99 with N's default decimals.
       if ( PercentValue >= 99.0 )
        {
         PercentValue = 99.0;
        }
       // The inner Format builds a pattern such as " ({0:N2}%)", and the outer one applies it to
       // the value.
       return ( string.Format ( string.Format ( @" ({0}%)", ValueFormat ), PercentValue ) );
      }
     /// <summary>
     /// The tracker overload takes an ItemListUpdaterGUIUpdateTracker that counts the GUI updates
     /// this request starts.
     /// </summary>
     internal abstract void UpdateDataProcessorStatus ( bool UpdateAllChildItems,
                                                        bool RegisterChildrenAsWaitItems,
                                                        bool TrackUpates,
                                                        ItemListData.ProcessingPriority CallPriority );

     internal abstract void UpdateDataProcessorStatus ( bool UpdateAllChildItems,
                                                        bool RegisterChildrenAsWaitItems,
                                                        ItemListData.ItemListUpdaterGUIUpdateTracker Tracker,
                                                        int CallDepth,
                                                        ItemListData.ProcessingPriority CallPriority,
                                                        EventsMonitor EventsTimer );

     /// <summary>
     /// CompareTo uses this whenever this item HasDataProcessingResult.
     /// </summary>
     protected abstract int DataProcessingCompareTo ( ItemListData CmpItem );
     protected abstract int IndexOf ( ItemListData ChildItem );
     protected abstract void TriggerPropertyChanged( string propertyName, bool ForceAsynchNotify );
     internal abstract void ResetHasChild ( bool ReloadChildList );
     protected abstract VolumeSizeProcessingResult LoadProcessingResult ( bool ResortParent );
     public abstract bool UpdateInternalChildList ( bool? ForceInlineSort, bool SortWhileProcessing, bool AllowFullSort, int MaxSubfolderDisplay, out bool MidListStop );
     public abstract bool SortStatusChanged ( DateTime SinceTime );
     public abstract void ClearChildren ( );
     internal abstract void OnAllDisplayPropsChanged ( bool DoResetData );
     public abstract string TipText { get; }
     public abstract bool HasChildren { get; }
     public abstract void CheckChildExists ( ItemListData CheckChildItem );
     public abstract string DisplayName { get; }
     public abstract string TitleText { get; }
     public abstract bool DisplayChildItems { get; }
     public abstract string NoteText { get; }
     public abstract string FullPathName { get; }
     public abstract bool Expanded { get; set; }
     public abstract bool IsDataProcessing { get; protected set; }
     public abstract bool IsDataProcessingOrPending { get; }
     public abstract bool IsDataProcessingRoot { get; }
     public abstract bool RecentUpdate { get; }
     public abstract bool HasDataProcessingResult { get; }
     public abstract bool ChildListSorted { get; }
     public abstract ObservableCollection<ItemListData> ChildItems { get; protected set; }
     public abstract ObservableCollection<ItemListData> InternalChildItems { get; protected set; }
     public abstract BitmapImage Image { get; }
     public abstract double ImageSize { get; }
     /// <summary>
     /// Runs before the type is first used. App.Current.MainWindow must already be a MainWindow
     /// whose resources hold all three keys, or FindResource throws and the type cannot be
     /// initialised.
     /// </summary>
     static ItemListData ( )
      {
       s_DefaultNameDisplayBrush = (SolidColorBrush) ( ( MainWindow ) App.Current.MainWindow ).FindResource ( @"SelectListDisplayNameStdBrush" );
       s_DefaultTitleDisplayBrush = (SolidColorBrush)( (MainWindow)App.Current.MainWindow ).FindResource(@"SelectListTitleStdBrush");
       s_DefaultNoteDisplayBrush = (SolidColorBrush)( (MainWindow)App.Current.MainWindow ).FindResource(@"SelectListNoteStdBrush");
      }
     /// <summary>
     /// Only detaches the parent. Later calls are no-ops once m_Disposed is set.
     /// </summary>
     private void Dispose ( bool Disposing )
      {
       if ( !m_Disposed )
        {
         m_ParentItem = null;
         m_Disposed = true;
        }
      }
     /// <summary>
     /// Per-instance lock, exposed to subclasses as ObjLock.
     /// </summary>
     private Object m_LockObj = new object ( );
     /// <summary>
     /// Both processing IDs are write-once: their setters ignore new values while one is held,
     /// until ResetProcessingID clears both.
     /// </summary>
     private UInt64? m_ProcessingID = null;
     private UInt64? m_ParentProcessingID = null;
     protected ItemListData ( ItemListData ItemParent )
      {
       m_ParentItem = ItemParent;
      }
     ~ItemListData()
      {
       Dispose(false);
       System.GC.SuppressFinalize(this);
      }
     protected static Object ClassLock { get { return ( s_ClassLock ); } }
     protected Object ObjLock { get { return ( m_LockObj ); } }
     /// <summary>
     /// Reads and writes are serialised on the class lock, which is shared by every item.
     /// </summary>
     public static ItemListDataUpdater DataUpdater
      {
       get { lock ( ClassLock ) { return ( s_ActiveDataUpdater ); } }
       set { lock ( ClassLock ) { s_ActiveDataUpdater = value; } }
      }
     public enum ProcessingPriority : int
      {
       Low = 0,
       LowNormal = 1,
       Normal = 2,
       ImmediateNormal = 3,
       ImmediateLowNormal = 4,
       Immediate = 5,
      }
     public event AsyncCompletedEventHandler ExpandedCompleted;
     /// <summary>
     /// Maps a two-stage priority to its first stage: LowNormal becomes Low, and both Immediate
     /// combinations become Immediate; the others are returned unchanged.
     /// </summary>
     public static ProcessingPriority InitialPriority ( ProcessingPriority CheckPriority )
      {
       switch ( CheckPriority )
        {
         case ProcessingPriority.LowNormal:
           { return ( ProcessingPriority.Low ); }
         case ProcessingPriority.ImmediateNormal:
         case ProcessingPriority.ImmediateLowNormal:
           { return ( ProcessingPriority.Immediate ); }
        }
       return ( CheckPriority );
      }
     /// <summary>
     /// Maps a two-stage priority to its next stage. ImmediateLowNormal starts at Immediate,
     /// promotes to LowNormal, and InitialPriority maps that in turn to Low.
     /// </summary>
     public static ProcessingPriority PromotePriority ( ProcessingPriority CheckPriority )
      {
       switch ( CheckPriority )
        {
         case ProcessingPriority.LowNormal:
         case ProcessingPriority.ImmediateNormal:
           { return ( ProcessingPriority.Normal ); }
         case ProcessingPriority.ImmediateLowNormal:
           { return ( ProcessingPriority.LowNormal ); }
        }
       return ( CheckPriority );
      }
     protected void ResetProcessingID ( )
      {
       m_ProcessingID = null;
       m_ParentProcessingID = null;
      }
     protected void FireExpandedComplete ( object sender, AsyncCompletedEventArgs Args )
      {
       // Copied to a local so the null check and the call see the same handler list.
       AsyncCompletedEventHandler HandlerFunc = ExpandedCompleted;
       if ( null != HandlerFunc )
        {
         HandlerFunc ( sender, Args );
        }
      }
     protected void TriggerPropertyChanged ( string propertyName )
      {
       // The single-argument form never forces an asynchronous notification.
       TriggerPropertyChanged ( propertyName, false );
      }
     protected virtual bool DataProcessingUpdated { get { return ( false ); } }
     public virtual void UpdateDisplayableProperty ( )
      {
      }
     /// <summary>
     /// Returns -1 without a parent; otherwise the parent's IndexOf for this item.
     /// </summary>
     public int ParentIndex { get { return ( null == ParentItem ) ? ( -1 ) : ( ParentItem.IndexOf ( this ) ); } }
     public bool DataUpdatesPending { get { return ( 0 < m_PendingDataUpdates ); } }
     public virtual void IncPendingDataUpdates ( )
      {
       Interlocked.Increment ( ref m_PendingDataUpdates );
      }
     public virtual void DecPendingDataUpdates ( )
      {
       // If the decrement goes below zero it is undone, so surplus decrements leave the count at
       // zero rather than negative.
       if ( Interlocked.Decrement ( ref m_PendingDataUpdates ) < 0 )
        {
         Interlocked.Increment ( ref m_PendingDataUpdates );
        }
      }
     public virtual bool ChildListFullSorted { get { return ( false ); } }
     public virtual bool IsDisplayEnabled { get { return ( true ); } }
     public virtual bool IsExpandable { get { return ( true ); } }
     public virtual double DisplayOpacity { get { return ( 1.0 ); } }
     /// <summary>
     /// The three text visibilities collapse when their text is null or empty, so blank lines take
     /// no space.
     /// </summary>
     public virtual Visibility DisplayNameVisibility { get { return ( string.IsNullOrEmpty ( DisplayName ) ? Visibility.Collapsed : Visibility.Visible ); } }
     public virtual Visibility TitleTextVisibility { get { return ( string.IsNullOrEmpty ( TitleText ) ? Visibility.Collapsed : Visibility.Visible ); } }
     public virtual Visibility NoteTextVisibility { get { return ( string.IsNullOrEmpty ( NoteText ) ? Visibility.Collapsed : Visibility.Visible ); } }
     public virtual SolidColorBrush ItemBackgroundBrush { get { return ( System.Windows.Media.Brushes.Transparent ); } }
     public virtual SolidColorBrush DisplayNameBrush { get { return ( s_DefaultNameDisplayBrush ); } }
     public virtual SolidColorBrush DisplayTitleBrush { get { return ( s_DefaultTitleDisplayBrush ); } }
     public virtual SolidColorBrush DisplayNoteBrush { get { return ( s_DefaultNoteDisplayBrush ); } }
     public ItemListData ParentItem
      {
       get { return ( m_ParentItem ); }
       protected set { m_ParentItem = value; }
      }
     /// <summary>
     /// Returns the item itself, so bindings can reach the item through Tag.
     /// </summary>
     public object Tag { get { return ( this ); } }
     internal UInt64? ProcessingID
      {
       get { return ( m_ProcessingID ); }
       set { if ( m_ProcessingID.HasValue ) return; m_ProcessingID = value; }
      }
     internal UInt64? ParentProcessingID
      {
       get { return ( m_ParentProcessingID ); }
       set { if ( m_ParentProcessingID.HasValue ) return; m_ParentProcessingID = value; }
      }
     /// <summary>
     /// Collapsed when there is no image or ImageSize is exactly 0.0.
     /// </summary>
     public virtual Visibility ImageVisibility { get { return ( ( null == Image ) ? ( Visibility.Collapsed ) : ( ( 0.0 == ImageSize ) ? ( Visibility.Collapsed ) : ( Visibility.Visible ) ) ); } }
     /// <summary>
     /// Reference-equal operands, including two nulls, are equal, and a single null is unequal.
     /// Otherwise this falls to Equals, which means CompareTo returns zero, so two items without
     /// results and with the same name in different case are equal.
     /// </summary>
     public static bool operator== ( ItemListData Op1, ItemListData Op2 )
      {
       if ( object.ReferenceEquals ( Op1, Op2 ) ) { return ( true ); } if ( ( object.ReferenceEquals ( Op1, null ) ) || ( object.ReferenceEquals ( Op2, null ) ) ) { return ( false ); }
       return ( Op1.Equals ( Op2 ) );
      }
     public static bool operator != ( ItemListData Op1, ItemListData Op2 )
      {
       return ( ! ( Op1 == Op2 ) );
      }
     /// <summary>
     /// A null Op1 is less than any non-null item. A non-null Op1 against a null Op2 gives false,
     /// because CompareTo(null) returns 1.
     /// </summary>
     public static bool operator< ( ItemListData Op1, ItemListData Op2 )
      {
       if ( object.ReferenceEquals ( Op1, Op2 ) ) { return ( false ); }
       if ( object.ReferenceEquals ( Op1, null ) ) { return ( true ); }
       if ( Op1.CompareTo ( Op2 ) >= 0 ) { return ( false ); }
       return ( true );
      }
     /// <summary>
     /// A null Op1 is never greater.
     /// </summary>
     public static bool operator> ( ItemListData Op1, ItemListData Op2 )
      {
       if ( object.ReferenceEquals ( Op1, Op2 ) ) { return ( false ); }
       if ( object.ReferenceEquals ( Op1, null ) ) { return ( false ); }
       if ( Op1.CompareTo ( Op2 ) <= 0 ) { return ( false ); }
       return ( true );
      }
     /// <summary>
     /// A null Op1 is always less than or equal.
     /// </summary>
     public static bool operator <= ( ItemListData Op1, ItemListData Op2 )
      {
       if ( object.ReferenceEquals ( Op1, Op2 ) ) { return ( true ); } if ( object.ReferenceEquals ( Op1, null ) ) { return ( true ); }
       if ( Op1.CompareTo ( Op2 ) > 0 ) { return ( false ); }
       return ( true );
      }
     /// <summary>
     /// A null Op1 is greater than or equal only when Op2 is also null.
     /// </summary>
     public static bool operator >= ( ItemListData Op1, ItemListData Op2 )
      {
       if ( object.ReferenceEquals ( Op1, Op2 ) ) { return ( true ); } if ( object.ReferenceEquals ( Op1, null ) ) { return ( false ); }
       if ( Op1.CompareTo ( Op2 ) < 0 ) { return ( false ); }
       return ( true );
      }
     public override bool Equals ( object obj )
      {
       return ( 0 == CompareTo ( obj ) );
      }
     /// <summary>
     /// The hash comes from FullPathName, while Equals uses CompareTo.
     /// </summary>
     public override int GetHashCode ( )
      {
       return ( FullPathName.GetHashCode ( ) );
      }
     public override string ToString ( )
      {
       return ( FullPathName );
      }
     private string DebuggerDisplayString { get { return ( ToString ( ) ); } }
     /// <summary>
     /// Null or a non-item object returns 1, so this item sorts after it. Only this item's
     /// HasDataProcessingResult decides whether DataProcessingCompareTo is used. Otherwise the
     /// upper-cased names are compared culture-sensitively, so "docs" against "Data" compares
     /// "DOCS" with "DATA" and is positive.
     /// </summary>
     public int CompareTo ( object obj )
      {
       if ( null == obj ) { return ( 1 ); }
       ItemListData CmpListData = obj as ItemListData; if ( null == CmpListData ) { return ( 1 ); }
       if ( HasDataProcessingResult )
        {
         return ( DataProcessingCompareTo ( CmpListData ) );
        }
       string Item1DisplayStr = DisplayName.ToUpper ( );
       string Item2DisplayStr = CmpListData.DisplayName.ToUpper ( );
       return ( Item1DisplayStr.CompareTo ( Item2DisplayStr ) );
      }
     public void Dispose ( )
      {
       Dispose ( true );
      }
     /// <summary>
     /// Registers with the updater on creation. It unregisters once, whether through DecUpdateItem
     /// reaching zero, Reset or finalisation, because whichever path runs first nulls m_Updater
     /// under the lock.
     /// </summary>
     public class ItemListUpdaterGUIUpdateTracker
      {
       private ItemListDataUpdater m_Updater;
       private List<ItemListData> m_PendingSortItems;
       private Object m_LockObj = new object ( );
       /// <summary>
       /// Starts at 1, which counts the creator itself. A caller must call DecUpdateItem once for
       /// that plus once for each unit added through IncUpdateItem.
       /// </summary>
       private int m_ItemCount = 1;
       private Object ObjLock { get { return ( m_LockObj ); } }

       public ItemListUpdaterGUIUpdateTracker ( ItemListDataUpdater Updater )
        {
         m_Updater = Updater;
         if ( null != m_Updater )
          {
           m_Updater.IncGUIUpdateTrackers ( );
          }
        }
       /// <summary>
       /// Releases the registration if neither DecUpdateItem nor Reset already did.
       /// </summary>
       ~ItemListUpdaterGUIUpdateTracker()
        {
         ItemListDataUpdater CurUpdater = null;
         lock ( ObjLock )
          {
           CurUpdater = m_Updater;
           m_Updater = null;
           m_ItemCount = 0;
          }
         if ( null != CurUpdater )
          {
           CurUpdater.DecGUIUpdateTrackers ( );
          }
        }
       public void IncUpdateItem ( int UpdateCount )
        {
         // Zero or negative counts are ignored.
         if ( 0 >= UpdateCount ) { return; }
         lock ( ObjLock )
          {
           m_ItemCount += UpdateCount;
          }
        }
       public void DecUpdateItem ( )
        {
         ItemListDataUpdater CurUpdater = null; List<ItemListData> SortItems = null;
         lock ( ObjLock )
          {
           // Calls after the count reaches zero do nothing.
           if ( 0 < m_ItemCount )
            {
             if ( 0 == --m_ItemCount )
              {
               if ( null != m_Updater )
                {
                 CurUpdater = m_Updater; SortItems = m_PendingSortItems;
                 m_Updater = null; m_PendingSortItems = null;
                }
              }
            }
          }
         // The updater is called only after the lock is released.
         if ( null != CurUpdater )
          {
           if ( null != SortItems )
            {
             // The pending sorts are queued only when the updater is a ProcessVolumeSizes. Its
             // pending-sort count then drops by the number queued, matching the increments made in
             // QueueChildItemSort.
             ProcessVolumeSizes Proc = ( CurUpdater as ProcessVolumeSizes );
             if ( null != Proc )
              {
               foreach ( ItemListData CurItem in SortItems )
                {
                 Proc.QueueChildItemSort ( CurItem, false );
                }
               Proc.DecGUIUpdatePendingSorts ( SortItems.Count );
              }
            }
           CurUpdater.DecGUIUpdateTrackers ( );
          }
        }
       /// <summary>
       /// Each instance is added once, by reference, and every addition increments the updater's
       /// pending-sort count. After release m_Updater is null, so no items are added.
       /// </summary>
       public void QueueChildItemSort ( ItemListData ItemInstance )
        {
         lock ( ObjLock )
          {
           if ( null == m_PendingSortItems )
            {
             m_PendingSortItems = new List<ItemListData> ( );
            }
           if ( ( null != m_Updater ) &&
                !m_PendingSortItems.Exists ( CurItem => object.ReferenceEquals ( CurItem, ItemInstance ) ) )
            {
             m_Updater.IncGUIUpdatePendingSorts ( );
             m_PendingSortItems.Add ( ItemInstance );
            }
          }
        }

       /// <summary>
       /// Drops the count to zero and unregisters, passing the error to the updater. Unlike
       /// DecUpdateItem, it queues none of the collected sorts.
       /// </summary>
       public void Reset ( Exception ErrInstance )
        {
         ItemListDataUpdater CurUpdater = null;
         lock ( ObjLock )
          {
           m_ItemCount = 0;
           if ( null != m_Updater )
            {
             CurUpdater = m_Updater;
             m_Updater = null;
            }
          }
         if ( null != CurUpdater )
          {
           CurUpdater.DecGUIUpdateTrackers ( ErrInstance );
          }
        }
      }
    }
  }
