namespace com.belrenex.diskspectra.data
{
	using System;
	using System.Collections.Generic;
	using System.Collections.ObjectModel;
	using System.Collections.Specialized ;

	/// ----------------------------------------------------------------
	/// <summary>
	///	Sorted list of files allocating clusters in order of LCN
	/// </summary>
	/// ----------------------------------------------------------------
	internal class ClusterRangeDisplayList : ObservableCollection<ClusterRange>
	{
		/// -------------------------------------------------------
		/// <summary>
		///	Constructor to sort clusterrange list into a
		/// list of ClusterRanges ordered by LCN
		/// </summary>
		/// <param name="SourceList"></param>
		/// -------------------------------------------------------
		public ClusterRangeDisplayList(List<ClusterRange> SourceList)
		{
			// Handlers are added on the static AppOptions events, which hold this list only
			// weakly and remove themselves once the list has been collected.
			WeakReference WeakSelf = new WeakReference(this) ;
			EventHandler Handler = null ;
			Handler = delegate(object sender, EventArgs e)
			{
				ClusterRangeDisplayList Target = WeakSelf.Target as ClusterRangeDisplayList ;
				if(Target != null)
				{
					Target.AppOptions_ValueDisplayOptionsChanged(sender, e) ;
				}
				else
				{
					AppOptions.ShowHexClusterCountsChanged -= Handler ;
					AppOptions.ShowHexClustersChanged -= Handler ;
					AppOptions.ShowHexSizesChanged -= Handler ;
				}
			} ;
			AppOptions.ShowHexClusterCountsChanged += Handler ;
			AppOptions.ShowHexClustersChanged += Handler ;
			AppOptions.ShowHexSizesChanged += Handler ;
			List<ClusterRange> SortedList = new List<ClusterRange>(SourceList) ;

			// Sorting reads AppOptions.DisplayVCNOrderedClusters in every compare, so the lock
			// keeps the order steady during the sort.
			lock(AppOptions.OptionsLock)
			{
				SortedList.Sort() ;
			}

			foreach(ClusterRange ClusterInfo in SortedList)
			{
				// Ranges with no on-disk clusters, holes only, are left out of the display.
				if(ClusterInfo.ClusterCount > 0)
				{
					Add(ClusterInfo) ;
				}
			}
		}

		private void AppOptions_ValueDisplayOptionsChanged(object sender, EventArgs e)
		{
			// A Reset makes bound views re-read every row, so the count, range and size texts pick
			// up the new number format.
			OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
		}
	} ;
}
