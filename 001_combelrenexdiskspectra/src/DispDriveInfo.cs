/*
 * Copies a DriveInfo's name, type, readiness, format, label and sizes into fields once, at
 * construction, so later reads never query the drive again. A drive that is not ready keeps the
 * defaults: empty strings and zero sizes. CompareTo orders instances by their upper-cased name.
 */
namespace com.belrenex.diskspectra {
	using System;
	using System.IO;
	using System.Diagnostics;

	[DebuggerDisplay("{DebuggerDisplayString,nq}")]
	internal class DispDriveInfo: IComparable {
		private DriveType m_DriveType;
		private bool      m_Ready       = false;
		private UInt64    m_TotalSize   = 0;
		private UInt64    m_FreeSpace   = 0;
		private string    m_Name        = string.Empty;
		private string    m_Format      = string.Empty;
		private string    m_VolumeLabel = string.Empty;

		public DispDriveInfo(DriveInfo SrcData) {
			m_Name      = SrcData.Name.ToUpper();
			m_DriveType = SrcData.DriveType;
			m_Ready     = SrcData.IsReady;
			// Format, label and sizes are read only for a ready drive, because DriveInfo throws
			// for these on a drive that is not ready.
			if(m_Ready) {
				try {
					m_Format = SrcData.DriveFormat.ToUpper();
				} catch {
					m_Format = string.Empty;
				}
				try {
					m_VolumeLabel = SrcData.VolumeLabel;
				} catch {
					m_VolumeLabel = string.Empty;
				}
				// If the total size fails, both sizes count as unknown (total 0, free MaxValue).
				// If only the free space fails, the total is kept.
				try {
					// Convert.ToUInt64 throws OverflowException on a negative value, which lands
					// in the catch below.
					m_TotalSize = Convert.ToUInt64(SrcData.TotalSize);
					try {
						m_FreeSpace = Convert.ToUInt64(SrcData.TotalFreeSpace);
					} catch {
						m_FreeSpace = UInt64.MaxValue;
					}
				} catch {
					m_TotalSize = 0;
					m_FreeSpace = UInt64.MaxValue;
				}
			}
		}

		private string DebuggerDisplayString {
			get {
				return Name;
			}
		}

		public string Name {
			get {
				return m_Name;
			}
		}

		public string DriveFormat {
			get {
				return m_Format;
			}
		}

		public string VolumeLabel {
			get {
				return m_VolumeLabel;
			}
		}

		public DriveType DriveType {
			get {
				return m_DriveType;
			}
		}

		public bool IsReady {
			get {
				return m_Ready;
			}
		}

		public UInt64 TotalSize {
			get {
				return m_TotalSize;
			}
		}

		// Stored as MaxValue if can't retrieve it.
		public UInt64 FreeSpace {
			get {
				return m_FreeSpace;
			}
		}

		/// <summary>
		/// Null or a non-DispDriveInfo argument returns 1, so such items sort before every drive.
		/// </summary>
		public int CompareTo(object obj) {
			if(object.ReferenceEquals(null, obj)) {
				return 1;
			}

			DispDriveInfo ddiFullySpecced = obj as DispDriveInfo;
			if(object.ReferenceEquals(null, ddiFullySpecced)) {
				return 1;
			}
			// Uses culture-sensitive string comparison, so "C:\" sorts before "D:\".
			return this.Name.CompareTo(ddiFullySpecced.Name);
		}
	}
}
