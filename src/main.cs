/*
 * Reads and writes a binary boot configuration made of a 64-byte header, 32-byte mode records,
 * 32-byte boot entry records and a table of NUL-terminated ASCII module names. Each record type
 * has a static Read that fills a new object from a fixed-size buffer and an instance Write that
 * packs the same fields back at the same offsets with BitConverter, so byte order follows the
 * machine. A boot entry finds its filename by looking up its filename offset in a name table, so
 * that table must be read before the entries. BootConfigMode keeps a binding list of entries whose
 * AfterLoad hooks give new entries kernel memory and plain load defaults.
 */
using System;
using System.IO;
using Infragistics.Win;
using Infragistics.Win.UltraWinGrid;
using System.ComponentModel;
using System.Collections.Generic;
using System.Text;

namespace PSP_Boot_Configurator
{
	internal class BootConfigHeader
	{
		/// <summary>
		/// Only the first 32 bytes of the 64-byte header are decoded; Write leaves bytes 32 to 63
		/// as zero.
		/// </summary>
		internal const uint Size = 64;

		/// <summary>
		/// Kept only so Write can put back the values read at offsets 0 and 4.
		/// </summary>
		private uint m_iUnknown;
		private uint m_iUnknown2;
		private uint m_iModeTableOffset;
		private uint m_iModeCount;
		private uint m_iBootTableOffset;
		private uint m_iBootEntryCount;
		private uint m_iModuleNameTableOffset;
		/// <summary>
		/// Stored as read; nothing here recomputes it when tables change.
		/// </summary>
		private uint m_iFileLength;

		public uint ModeTableOffset
		{
			get { return m_iModeTableOffset; }
			set { m_iModeTableOffset = value; }
		}
		public uint ModeCount
		{
			get { return m_iModeCount; }
			set { m_iModeCount = value; }
		}
		public uint BootTableOffset
		{
			get { return m_iBootTableOffset; }
			set { m_iBootTableOffset = value; }
		}
		public uint BootEntryCount
		{
			get { return m_iBootEntryCount; }
			set { m_iBootEntryCount = value; }
		}
		public uint ModuleNameTableOffset
		{
			get { return m_iModuleNameTableOffset; }
			set { m_iModuleNameTableOffset = value; }
		}
		public uint FileLength
		{
			get { return m_iFileLength; }
			set { m_iFileLength = value; }
		}

		/// <summary>
		/// Creates or truncates the file and writes just the 64-byte header; the finally block
		/// closes the stream even if Write throws.
		/// </summary>
		public void Serialise( string p_sFilename )
		{
			Stream objBootFile = null;

			try
			{
				objBootFile = File.Open( p_sFilename, FileMode.Create, FileAccess.ReadWrite );

				Write( objBootFile );
			}
			finally
			{
				if(objBootFile != null)
				{
					objBootFile.Close( );
				}
			}
		}

		public static BootConfigHeader Read(Stream p_objStream)
		{
			// Read the header.
			byte[ ] pHeaderBuffer = new byte[ Size ];
			// Any short count, including end of stream, returns null rather than a partly filled
			// header.
			int iBytesRead = p_objStream.Read(pHeaderBuffer, 0, (int)Size);
			if(iBytesRead < Size)
			{
				return null;
			}

			BootConfigHeader objHeader = new BootConfigHeader( );
			objHeader.m_iUnknown				= BitConverter.ToUInt32( pHeaderBuffer, 0 );
			objHeader.m_iUnknown2				= BitConverter.ToUInt32( pHeaderBuffer, 4 );
			objHeader.m_iModeTableOffset		= BitConverter.ToUInt32( pHeaderBuffer, 8 );
			objHeader.m_iModeCount				= BitConverter.ToUInt32( pHeaderBuffer, 12 );
			objHeader.m_iBootTableOffset		= BitConverter.ToUInt32( pHeaderBuffer, 16 );
			objHeader.m_iBootEntryCount			= BitConverter.ToUInt32( pHeaderBuffer, 20 );
			objHeader.m_iModuleNameTableOffset	= BitConverter.ToUInt32( pHeaderBuffer, 24 );
			objHeader.m_iFileLength				= BitConverter.ToUInt32( pHeaderBuffer, 28 );

			return objHeader;
		}

		public void Write(Stream p_objStream)
		{
			byte[ ] pHeaderBuffer = new byte[ Size ];

			BitConverter.GetBytes( m_iUnknown				).CopyTo( pHeaderBuffer, 0 );
			BitConverter.GetBytes( m_iUnknown2				).CopyTo( pHeaderBuffer, 4 );
			BitConverter.GetBytes( m_iModeTableOffset		).CopyTo( pHeaderBuffer, 8 );
			BitConverter.GetBytes( m_iModeCount				).CopyTo( pHeaderBuffer, 12 );
			BitConverter.GetBytes( m_iBootTableOffset		).CopyTo( pHeaderBuffer, 16 );
			BitConverter.GetBytes( m_iBootEntryCount		).CopyTo( pHeaderBuffer, 20 );
			BitConverter.GetBytes( m_iModuleNameTableOffset	).CopyTo( pHeaderBuffer, 24 );
			BitConverter.GetBytes( m_iFileLength			).CopyTo( pHeaderBuffer, 28 );

			// Always writes all 64 bytes, including the zeroed tail.
			p_objStream.Write( pHeaderBuffer, 0, pHeaderBuffer.Length );
		}
	}

	/// <summary>
	/// Each value is a single bit, so a stored mode word can combine several; such a combination
	/// casts without error but matches no named member.
	/// </summary>
	internal enum ConfigMode
	{
		Vsh				= 0x01,
		Game			= 0x02,
		Updater			= 0x04,
		Pops			= 0x08,
		LicensedGame	= 0x10,
		App				= 0x20
	}

	internal class BootConfigMode
	{
		/// <summary>
		/// Only the first 16 bytes are decoded; the remaining 16 are written as zero.
		/// </summary>
		internal const uint Size = 32;

		private ConfigMode m_iMode;
		private ushort m_iUnknown;
		private uint m_iUnknown2;
		private uint m_iUnknown3;
		/// <summary>
		/// These are 16-bit, while the header's boot entry count is 32-bit.
		/// </summary>
		private ushort m_iBootTableStartIndex;
		private ushort m_iBootEntryCount;
		/// <summary>
		/// Not written by Write; entries are serialised separately.
		/// </summary>
		private BindingList<BootConfigBootEntry> m_objBootEntries;

		public ConfigMode Mode
		{
			get { return m_iMode; }
			set { m_iMode = value; }
		}
		public ushort BootTableStartIndex
		{
			get { return m_iBootTableStartIndex; }
			set { m_iBootTableStartIndex = value; }
		}
		public ushort BootEntryCount
		{
			get { return m_iBootEntryCount; }
			set { m_iBootEntryCount = value; }
		}
		internal BindingList<BootConfigBootEntry> BootEntries
		{
			get { return m_objBootEntries; }
			set { m_objBootEntries = value; }
		}

		public BootConfigMode( )
		{
			m_objBootEntries = new BindingList<BootConfigBootEntry>( );
		}

		/// <summary>
		/// Call once after filling the list: entries added before this get no defaults, calling it
		/// twice adds each handler twice, and replacing BootEntries drops the handlers.
		/// </summary>
		public void AfterLoad( )
		{
			m_objBootEntries.AddingNew += new AddingNewEventHandler(m_objBootEntries_AddingNew);
			m_objBootEntries.RaiseListChangedEvents = true;
			m_objBootEntries.ListChanged += new ListChangedEventHandler(m_objBootEntries_ListChanged);
		}

		/// <summary>
		/// ItemAdded also fires for plain Add calls, so defaults reach entries added in code as
		/// well as through AddNew.
		/// </summary>
		private void m_objBootEntries_ListChanged(object sender, ListChangedEventArgs e)
		{
			if(e.ListChangedType == ListChangedType.ItemAdded)
			{
				// Overwrites whatever the entry had, so a user-space entry passed to Add ends up
				// Kernel with Load.
				m_objBootEntries[e.NewIndex].MemorySpace = MemorySpace.Kernel;
				m_objBootEntries[e.NewIndex].LoadType = LoadType.Load;
			}
		}

		private void m_objBootEntries_AddingNew(object sender, AddingNewEventArgs e)
		{
			BootConfigBootEntry objBootEntry = e.NewObject as BootConfigBootEntry;

			// Acts only when another handler has already supplied the new object; otherwise the
			// ListChanged handler sets the defaults.
			if(objBootEntry != null)
			{
				objBootEntry.MemorySpace = MemorySpace.Kernel;
				objBootEntry.LoadType = LoadType.Load;
			}
		}

		public static BootConfigMode Read( Stream p_objStream )
		{
			// Read the mode configuration.
			byte[ ] pConfigModeBuffer = new byte[ Size ];
			int iBytesRead = p_objStream.Read( pConfigModeBuffer, 0, (int)Size );
			if(iBytesRead < Size)
			{
				return null;
			}

			BootConfigMode objConfigMode = new BootConfigMode( );
			// The mode takes only 16 bits at offset 0; bytes 2 and 3 are kept separately.
			objConfigMode.m_iMode = (ConfigMode)BitConverter.ToUInt16( pConfigModeBuffer, 0 );
			objConfigMode.m_iUnknown = BitConverter.ToUInt16( pConfigModeBuffer, 2 );
			objConfigMode.m_iUnknown2 = BitConverter.ToUInt32( pConfigModeBuffer, 4 );
			objConfigMode.m_iUnknown3 = BitConverter.ToUInt32( pConfigModeBuffer, 8 );
			objConfigMode.m_iBootTableStartIndex = BitConverter.ToUInt16( pConfigModeBuffer, 12 );
			objConfigMode.m_iBootEntryCount = BitConverter.ToUInt16( pConfigModeBuffer, 14 );

			return objConfigMode;
		}

		public void Write(Stream p_objStream)
		{
			byte[ ] pConfigModeBuffer = new byte[ Size ];

			// The cast keeps only the low 16 bits of the mode.
			BitConverter.GetBytes( (ushort)m_iMode				).CopyTo( pConfigModeBuffer, 0 );
			BitConverter.GetBytes( m_iUnknown					).CopyTo( pConfigModeBuffer, 2 );
			BitConverter.GetBytes( m_iUnknown2					).CopyTo( pConfigModeBuffer, 4 );
			BitConverter.GetBytes( m_iUnknown3					).CopyTo( pConfigModeBuffer, 8 );
			BitConverter.GetBytes( m_iBootTableStartIndex		).CopyTo( pConfigModeBuffer, 12 );
			BitConverter.GetBytes( m_iBootEntryCount			).CopyTo( pConfigModeBuffer, 14 );

			p_objStream.Write( pConfigModeBuffer, 0, pConfigModeBuffer.Length );
		}
	}

	internal enum LoadType
	{
		Load			= 0x01,
		LoadStart		= 0x02,
		LoadStartVsh	= 0x04
	}

	internal enum MemorySpace
	{
		User	= 0x00,
		Kernel	= 0x80
	}

	internal class BootConfigBootEntry
	{
		/// <summary>
		/// Layout: 0-1 mode, 2 load type, 3 memory space, 4-5 filename offset, 6-15 five 16-bit
		/// words kept as read, 16-31 MD5 digest.
		/// </summary>
		public const uint Size = 32;

		private ConfigMode m_iMode;
		private LoadType m_iLoadType;
		private MemorySpace m_iMemorySpace;
		private ushort m_iFilenameOffset;
		private ushort[] m_iUnknown = new ushort[5];
		private byte[] m_iMd5Digest = new byte[16];
		private string m_sFilename;

		public ConfigMode Mode
		{
			get { return m_iMode; }
			set { m_iMode = value; }
		}
		public LoadType LoadType
		{
			get { return m_iLoadType; }
			set { m_iLoadType = value; }
		}
		public MemorySpace MemorySpace
		{
			get { return m_iMemorySpace; }
			set { m_iMemorySpace = value; }
		}
		public ushort FilenameOffset
		{
			get { return m_iFilenameOffset; }
			set { m_iFilenameOffset = value; }
		}
		public byte[] Md5Digest
		{
			get { return m_iMd5Digest; }
			set { m_iMd5Digest = value; }
		}
		public string Filename
		{
			get { return m_sFilename; }
			set { m_sFilename = value; }
		}

		public static BootConfigBootEntry Read(Stream p_objStream, BootConfigNameTable p_objNameTable)
		{
			// Read the boot entry.
			byte[ ] pBootEntryBuffer = new byte[ Size ];
			int iBytesRead = p_objStream.Read(pBootEntryBuffer, 0, (int)Size);
			if(iBytesRead < Size)
			{
				return null;
			}

			BootConfigBootEntry objBootEntry = new BootConfigBootEntry( );
			objBootEntry.m_iMode				= (ConfigMode)BitConverter.ToUInt16( pBootEntryBuffer, 0 );
			// Single-byte fields, so values with no matching enum member are still kept and
			// written back.
			objBootEntry.m_iLoadType			= (LoadType)pBootEntryBuffer[ 2 ];
			objBootEntry.m_iMemorySpace			= (MemorySpace)pBootEntryBuffer[ 3 ];
			objBootEntry.m_iFilenameOffset		= BitConverter.ToUInt16( pBootEntryBuffer, 4 );
			for(int i = 0; i < objBootEntry.m_iUnknown.Length; i++)
			{
				objBootEntry.m_iUnknown[ i ]	= BitConverter.ToUInt16( pBootEntryBuffer, 6 + ( i * 2 ) );
			}
			for(int i = 0; i < objBootEntry.m_iMd5Digest.Length; i++)
			{
				objBootEntry.m_iMd5Digest[ i ]	= pBootEntryBuffer[ i + 16 ];
			}
			// The SortedList indexer throws KeyNotFoundException when the offset is not the start
			// of a name in the table.
			objBootEntry.m_sFilename = p_objNameTable.Names[ objBootEntry.m_iFilenameOffset ];

			return objBootEntry;
		}
		
		public void Write(Stream p_objStream)
		{
			byte[ ] pBootEntryBuffer = new byte[ Size ];

			BitConverter.GetBytes( (ushort)m_iMode			).CopyTo( pBootEntryBuffer, 0 );
			// GetBytes has no byte overload, so each byte widens to a 16-bit overload and writes
			// two bytes; on a little-endian machine the writes at offsets 3 and 4 then overwrite
			// the spare high byte, so the order of these lines matters.
			BitConverter.GetBytes( (byte)m_iLoadType		).CopyTo( pBootEntryBuffer, 2 );
			BitConverter.GetBytes( (byte)m_iMemorySpace		).CopyTo( pBootEntryBuffer, 3 );
			BitConverter.GetBytes( m_iFilenameOffset		).CopyTo( pBootEntryBuffer, 4 );
			for(int i = 0; i < m_iUnknown.Length; i++)
			{
				BitConverter.GetBytes( m_iUnknown[ i ] 		).CopyTo( pBootEntryBuffer, 6 + ( i * 2 ) );
			}
			// A digest longer than 16 bytes does not fit and CopyTo throws; a shorter one leaves
			// the rest zero.
			m_iMd5Digest							.CopyTo( pBootEntryBuffer, 16 );

			p_objStream.Write( pBootEntryBuffer, 0, pBootEntryBuffer.Length );
		}
	}

	internal class BootConfigNameTable
	{
		/// <summary>
		/// Keys are the byte offsets where each name starts within the table; sorting makes Write
		/// emit names in offset order.
		/// </summary>
		private SortedList<int, string> m_sNames = new SortedList<int, string>( );

		public SortedList<int, string> Names
		{
			get { return m_sNames; }
			set { m_sNames = value; }
		}
		public uint Length
		{
			// Last key plus the last name's length plus its NUL: names at 0 "ab" and 3 "cde" give
			// 3 + 3 + 1 = 7. With no names the index is -1 and the access throws.
			get { return (uint)(m_sNames.Keys[ m_sNames.Keys.Count - 1 ] + m_sNames.Values[ m_sNames.Values.Count - 1 ].Length + 1 ); }
		} 

		public static BootConfigNameTable Read(Stream p_objStream, uint p_iSize) 
		{
			byte[ ] pModuleNameBuffer = new byte[p_iSize];
			int iBytesRead = p_objStream.Read( pModuleNameBuffer, 0, (int)p_iSize );
			if(iBytesRead < p_iSize)
			{
				return null;
			}

			BootConfigNameTable objNameTable = new BootConfigNameTable( );
			// ASCII gives one char per byte, so string positions equal byte offsets in the table.
			string sModuleNames = Encoding.ASCII.GetString( pModuleNameBuffer );

			int iStartIndex = 0;
			int iIndex;
			// Each pass takes the text up to the next NUL, so "ab\0c\0" yields {0:"ab", 3:"c"};
			// adjacent NULs give empty names, and bytes after the last NUL are dropped.
			while( ( iIndex = sModuleNames.Substring( iStartIndex ).IndexOf( '\0' ) ) != -1 )
			{
				objNameTable.m_sNames.Add( iStartIndex, sModuleNames.Substring( iStartIndex, iIndex ) );
				iStartIndex += ( iIndex + 1 );
			}

			return objNameTable;
		}

		public void Write( Stream p_objStream )
		{
			// Names are written back to back, ignoring their keys, so output offsets match the
			// keys only when each key is the previous key plus that name's length plus one; when
			// no name starts at 0, one NUL is written first so a first name at offset 1 keeps its
			// offset.
			if(!m_sNames.ContainsKey( 0 ))
			{
				p_objStream.WriteByte( 0x00 );
			}

			foreach(KeyValuePair<int, string> objKeyValuePair in m_sNames)
			{
				// Writes one byte per character; characters outside ASCII become '?'.
				p_objStream.Write( Encoding.ASCII.GetBytes( objKeyValuePair.Value ), 0, objKeyValuePair.Value.Length );
				p_objStream.WriteByte( 0x00 );
			}

			return;
		}
	}
}
