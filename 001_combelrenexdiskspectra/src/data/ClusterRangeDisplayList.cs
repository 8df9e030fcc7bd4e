/*
 * Holds the cluster ranges of one attribute for display: it copies the source list, sorts the
 * copy, and keeps only ranges with a positive cluster count. A weak listener is subscribed to the
 * three hex-display option events, so that an option change raises a Reset notification and bound
 * views redraw. The static events hold only the listener, not the list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;

namespace com.belrenex.diskspectra.data {
   internal class ClusterRangeDisplayList : ObservableCollection<ClusterRange> {
      public ClusterRangeDisplayList(List<ClusterRange> SourceList) {
         WeakOptionsListener Listener = new WeakOptionsListener(this);
         AppOptions.ShowHexClusterCountsChanged += Listener.OnChanged;
         AppOptions.ShowHexClustersChanged += Listener.OnChanged;
         AppOptions.ShowHexSizesChanged += Listener.OnChanged;

         // Sorting a copy leaves the caller's list in its own order.
         List<ClusterRange> LocalSourceList = new List<ClusterRange>(SourceList);

         // Sorting happens under AppOptions.OptionsLock, the same lock FileAttributeInfo holds
         // around its own range sort.
         lock (AppOptions.OptionsLock) { LocalSourceList.Sort(); }

         foreach (ClusterRange item in LocalSourceList) {
            // Ranges whose ClusterCount is 0 are dropped, so Count can be lower than the source
            // list's.
            if (item.ClusterCount > 0) { Add(item); }
         }

      }

      private void AppOptions_ValueDisplayOptionsChanged(object sender, EventArgs e) {
         // The items themselves are unchanged and only their formatting depends on the options, so
         // a Reset asks bound views to redraw everything.
         OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
      }

      // Forwards option changes without keeping the list alive; detaches once the list is collected.
      private sealed class WeakOptionsListener {
         private readonly WeakReference<ClusterRangeDisplayList> Target;

         public WeakOptionsListener(ClusterRangeDisplayList target) {
            Target = new WeakReference<ClusterRangeDisplayList>(target);
         }

         public void OnChanged(object sender, EventArgs e) {
            ClusterRangeDisplayList list;
            if (Target.TryGetTarget(out list)) {
               list.AppOptions_ValueDisplayOptionsChanged(sender, e);
            } else {
               AppOptions.ShowHexClusterCountsChanged -= OnChanged;
               AppOptions.ShowHexClustersChanged -= OnChanged;
               AppOptions.ShowHexSizesChanged -= OnChanged;
            }
         }
      }
   }

}
