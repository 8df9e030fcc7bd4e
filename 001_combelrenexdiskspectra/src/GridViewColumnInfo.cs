/*
 * Wraps a grid view column with flags that decide whether it is shown. A forced-visible column
 * always reports visible and displayable. Any other column is displayable only when its license
 * flag, volume flag and visibility are all true.
 */
using System.Windows.Controls;

namespace com.belrenex.diskspectra
{
   public class GridViewColumnInfo
   {
      private bool m_IsVisible;

      public GridViewColumnInfo(GridViewColumn WorkColumn, bool ForceVisible, bool Visible, bool LicenseEnabled)
      {
         this.Column = WorkColumn;
         this.IsForceVisible = ForceVisible;
         // A forced column's stored visibility is pinned to true whatever Visible says.
         this.m_IsVisible = this.IsForceVisible ? true : Visible;
         this.IsLicenseEnabled = LicenseEnabled;
      }

      /// <summary>
      /// The copy also carries IsVolumeEnabled, which the other constructor leaves false.
      /// </summary>
      public GridViewColumnInfo(GridViewColumnInfo Src)
      {
         this.Column = Src.Column;
         this.IsForceVisible = Src.IsForceVisible;
         this.m_IsVisible = Src.m_IsVisible;
         this.IsLicenseEnabled = Src.IsLicenseEnabled;
         this.IsVolumeEnabled = Src.IsVolumeEnabled;
      }

      public GridViewColumn Column
      {
         get;
         private set;
      }

      public bool IsForceVisible
      {
         get;
         private set;
      }

      public string HeaderName
      {
         get
         {
            // A header that is not a string, or is null or empty, yields an empty name.
            string msg = this.Column.Header as string;
            if(string.IsNullOrEmpty(msg))
            {
               return string.Empty;
            }

            return msg;
         }
      }

      public bool IsVisible
      {
         get
         {
            return (this.IsForceVisible || this.m_IsVisible);
         }

         set
         {
            // Setting false on a forced column is ignored.
            if(this.IsForceVisible)
            {
               this.m_IsVisible = true;
            }
            else
            {
               this.m_IsVisible = value;
            }
         }
      }

      public bool IsLicenseEnabled
      {
         get;
         set;
      }

      public bool IsVolumeEnabled
      {
         get;
         set;
      }

      public bool IsDisplayable
      {
         get
         {
            return (this.IsForceVisible || (this.IsLicenseEnabled && this.IsVolumeEnabled && this.IsVisible));
         }
      }
   }
}
