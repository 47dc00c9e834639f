/*
 * Loads a boot configuration file into two linked grids, lets the user edit it, and writes it
 * back. Open reads the header, then uses its offsets to read the name table, the flat boot entry
 * table and the mode table, handing each mode the slice of boot entries it owns. The upper grid is
 * bound to the modes, and activating a row binds the lower grid to that mode's entry list. Save
 * flattens the modes' entries back into one table, rebuilds the name table, recomputes the offsets
 * in the loaded header and writes header, modes, entries and names in that order.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Infragistics.Win.UltraWinGrid;
using System.ComponentModel;
using System.Collections.Generic;

namespace PSP_Boot_Configurator
{
	internal class MainForm : Form
	{
		/// <summary>
		/// The tests reach both grids directly to select rows and edit cells.
		/// </summary>
		internal UltraGrid m_objModeGrid = new UltraGrid( );
		internal UltraGrid m_objBootEntryGrid = new UltraGrid( );
		/// <summary>
		/// Header from the last successful Open, and null until then; the Save menu checks for
		/// this, since Save rewrites this object's offsets and counts.
		/// </summary>
		private BootConfigHeader m_objHeader;
		/// <summary>
		/// Modes bound to the upper grid; each one holds the list the lower grid shows while that
		/// mode's row is active.
		/// </summary>
		private BindingList<BootConfigMode> m_objModes;

		public MainForm( )
		{
			Text = "PSP Boot Configurator";
			Width = 800;
			Height = 600;

			m_objModeGrid.Dock = DockStyle.Fill;
			// Mode rows can be edited but not added or removed, so only the entry lists change in
			// size.
			m_objModeGrid.AllowUserToAddRows = false;
			m_objModeGrid.AllowUserToDeleteRows = false;
			m_objModeGrid.AfterRowActivate += new EventHandler( m_objModeGrid_AfterRowActivate );
			m_objBootEntryGrid.Dock = DockStyle.Fill;

			SplitContainer objSplitContainer = new SplitContainer( );
			objSplitContainer.Dock = DockStyle.Fill;
			objSplitContainer.Orientation = Orientation.Horizontal;
			objSplitContainer.Panel1.Controls.Add( m_objModeGrid );
			objSplitContainer.Panel2.Controls.Add( m_objBootEntryGrid );

			ToolStripMenuItem objFileMenu = new ToolStripMenuItem( "&File" );
			objFileMenu.DropDownItems.Add( "&Open...", null, new EventHandler( OpenMenuItem_Click ) );
			objFileMenu.DropDownItems.Add( "&Save...", null, new EventHandler( SaveMenuItem_Click ) );
			MenuStrip objMenuStrip = new MenuStrip( );
			objMenuStrip.Items.Add( objFileMenu );

			Controls.Add( objSplitContainer );
			// Adding the menu strip after the fill-docked split container lets it take the top
			// edge before the fill claims the rest.
			Controls.Add( objMenuStrip );
			MainMenuStrip = objMenuStrip;
		}

		/// <summary>
		/// Everything is read into locals, and the fields and grid change only after every table
		/// has read, so a false return leaves the previous file on screen.
		/// </summary>
		internal bool Open( string p_sFilename )
		{
			BootConfigHeader objHeader;
			BindingList<BootConfigMode> objModes = new BindingList<BootConfigMode>( );

			using(Stream objBootFile = File.OpenRead( p_sFilename ))
			{
				objHeader = BootConfigHeader.Read( objBootFile );
				if(objHeader == null)
				{
					return false;
				}

				objBootFile.Seek( objHeader.ModuleNameTableOffset, SeekOrigin.Begin );
				// The name table runs from its offset to the header's FileLength; boot entries
				// resolve their filenames through it, so it must be read before the boot table.
				BootConfigNameTable objNameTable = BootConfigNameTable.Read( objBootFile, objHeader.FileLength - objHeader.ModuleNameTableOffset );
				if(objNameTable == null)
				{
					return false;
				}

				objBootFile.Seek( objHeader.BootTableOffset, SeekOrigin.Begin );
				List<BootConfigBootEntry> objBootTable = new List<BootConfigBootEntry>( );
				for(uint i = 0; i < objHeader.BootEntryCount; i++)
				{
					BootConfigBootEntry objBootEntry = BootConfigBootEntry.Read( objBootFile, objNameTable );
					if(objBootEntry == null)
					{
						return false;
					}
					objBootTable.Add( objBootEntry );
				}

				objBootFile.Seek( objHeader.ModeTableOffset, SeekOrigin.Begin );
				for(uint i = 0; i < objHeader.ModeCount; i++)
				{
					BootConfigMode objMode = BootConfigMode.Read( objBootFile );
					if(objMode == null)
					{
						return false;
					}
					// Each mode owns a contiguous slice of the flat boot table; for example, start
					// 2 with count 1 takes only the third entry.
					for(int j = 0; j < objMode.BootEntryCount; j++)
					{
						objMode.BootEntries.Add( objBootTable[ objMode.BootTableStartIndex + j ] );
					}
					objMode.AfterLoad( );
					objModes.Add( objMode );
				}
			}

			m_objHeader = objHeader;
			m_objModes = objModes;
			m_objModeGrid.DataSource = objModes;
			return true;
		}

		internal void Save( string p_sFilename )
		{
			// Commits any cell still being edited so that a change that was typed but not yet left
			// is saved too.
			m_objModeGrid.UpdateData( );
			m_objBootEntryGrid.UpdateData( );

			List<BootConfigBootEntry> objBootTable = new List<BootConfigBootEntry>( );
			BootConfigNameTable objNameTable = new BootConfigNameTable( );
			// Names start at offset 1, and each new name advances the length by its size plus a
			// terminator: "/kd/sysmem.prx" (14 chars) at 1 puts the next name at 16.
			int iNameTableLength = 1;
			foreach(BootConfigMode objMode in m_objModes)
			{
				// Entries are renumbered in mode order, so a mode's start index is the number of
				// entries that come before it.
				objMode.BootTableStartIndex = (ushort)objBootTable.Count;
				objMode.BootEntryCount = (ushort)objMode.BootEntries.Count;
				foreach(BootConfigBootEntry objBootEntry in objMode.BootEntries)
				{
					// A null filename is stored as an empty name.
					string sFilename = objBootEntry.Filename ?? "";
					// Equal names share one table entry, and every entry that uses the name points
					// at the same offset.
					if(!objNameTable.Names.ContainsValue( sFilename ))
					{
						objNameTable.Names.Add( iNameTableLength, sFilename );
						iNameTableLength += sFilename.Length + 1;
					}
					objBootEntry.FilenameOffset = (ushort)objNameTable.Names.Keys[ objNameTable.Names.IndexOfValue( sFilename ) ];
					objBootTable.Add( objBootEntry );
				}
			}

			// Sections sit back to back in the order they are written below, so each offset is the
			// previous one plus the size of that section, and FileLength ends after the last name.
			m_objHeader.ModeTableOffset = BootConfigHeader.Size;
			m_objHeader.ModeCount = (uint)m_objModes.Count;
			m_objHeader.BootTableOffset = m_objHeader.ModeTableOffset + ( m_objHeader.ModeCount * BootConfigMode.Size );
			m_objHeader.BootEntryCount = (uint)objBootTable.Count;
			m_objHeader.ModuleNameTableOffset = m_objHeader.BootTableOffset + ( m_objHeader.BootEntryCount * BootConfigBootEntry.Size );
			m_objHeader.FileLength = m_objHeader.ModuleNameTableOffset + (uint)iNameTableLength;
			// The header goes out first; the remaining sections are appended after it in the same
			// order the offsets assume.
			m_objHeader.Serialise( p_sFilename );

			using(Stream objBootFile = File.Open( p_sFilename, FileMode.Append ))
			{
				foreach(BootConfigMode objMode in m_objModes)
				{
					objMode.Write( objBootFile );
				}
				foreach(BootConfigBootEntry objBootEntry in objBootTable)
				{
					objBootEntry.Write( objBootFile );
				}
				objNameTable.Write( objBootFile );
			}
		}

		private void m_objModeGrid_AfterRowActivate( object sender, EventArgs e )
		{
			// Binds the lower grid to the active mode's own list, so edits and added rows there
			// change that mode directly.
			m_objBootEntryGrid.DataSource = ( (BootConfigMode)m_objModeGrid.ActiveRow.ListObject ).BootEntries;
		}

		private void OpenMenuItem_Click( object sender, EventArgs e )
		{
			OpenFileDialog objDialog = new OpenFileDialog( );
			if(objDialog.ShowDialog( this ) == DialogResult.OK && !Open( objDialog.FileName ))
			{
				MessageBox.Show( this, objDialog.FileName + " is not a valid boot configuration.", Text );
			}
		}

		private void SaveMenuItem_Click( object sender, EventArgs e )
		{
			SaveFileDialog objDialog = new SaveFileDialog( );
			// Nothing can be saved until a file has opened, because Save needs the loaded header.
			if(m_objHeader != null && objDialog.ShowDialog( this ) == DialogResult.OK)
			{
				Save( objDialog.FileName );
			}
		}
	}
}
