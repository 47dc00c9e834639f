/*
 * Exercises MainForm end to end against a small boot file that is built in memory and written to a
 * temporary path. One test checks that each mode shows its own entries, that new entries get their
 * default values, and that a truncated file is refused without replacing what is shown. The other
 * test edits entries through the grids, saves, then checks the header, name sharing, the name
 * table bytes and a full reopen.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.ComponentModel;
using PSP_Boot_Configurator;
using Xunit;

public class MainFormTests
{
	/// <summary>
	/// Lays out a 64-byte header, then two modes and three boot entries of 32 bytes each, then the
	/// names: 64 + 2·32 = 128 and 128 + 3·32 = 224 give the offsets.
	/// </summary>
	private static byte[ ] BootFile( )
	{
		// The names sit at offsets 1, 16 and 40, which are the third words of the three entry
		// records below.
		string sNames = "\0/kd/sysmem.prx\0/vsh/module/vshmain.prx\0/kd/loadcore.prx\0";
		MemoryStream objStream = new MemoryStream( );
		BinaryWriter objWriter = new BinaryWriter( objStream );
		// After the first two values come the mode table offset, mode count, boot table offset,
		// entry count, name table offset and file length; the last two are at bytes 24 and 28,
		// which the save test reads back.
		foreach(uint iHeaderField in new uint[ ] { 0x0F803001, 0, 64, 2, 128, 3, 224, 224 + (uint)sNames.Length })
		{
			objWriter.Write( iHeaderField );
		}
		objWriter.Write( new byte[ 32 ] );
		// The modes' last two words, 0/2 and 2/1, give the first mode two entries and the second
		// mode one; each entry's 0xABCD word yields 205 as its first digest byte.
		ushort[ ][ ] objRecords =
		{
			new ushort[ ] { 1, 0, 0, 0, 0, 0, 0, 2 },
			new ushort[ ] { 2, 0, 0, 0, 0, 0, 2, 1 },
			new ushort[ ] { 1, 0x8001, 1, 0, 0, 0, 0, 0, 0xABCD },
			new ushort[ ] { 1, 0x0004, 16, 0, 0, 0, 0, 0, 0xABCD },
			new ushort[ ] { 2, 0x8002, 40, 0, 0, 0, 0, 0, 0xABCD }
		};
		foreach(ushort[ ] objRecord in objRecords)
		{
			// Pads every record to 16 words, which is 32 bytes.
			for(int i = 0; i < 16; i++)
			{
				objWriter.Write( i < objRecord.Length ? objRecord[ i ] : (ushort)0 );
			}
		}
		objWriter.Write( Encoding.ASCII.GetBytes( sNames ) );
		return objStream.ToArray( );
	}

	/// <summary>
	/// The form is shown before Open so that binding fills the grids with rows the tests can
	/// select.
	/// </summary>
	private static MainForm OpenForm( string p_sFilename )
	{
		MainForm objForm = new MainForm( );
		objForm.Show( );
		Assert.True( objForm.Open( p_sFilename ) );
		return objForm;
	}

	private static BindingList<BootConfigBootEntry> ActivateMode( MainForm p_objForm, int p_iMode )
	{
		// Moving the current cell fires the mode grid's row activation, which rebinds the lower
		// grid.
		p_objForm.m_objModeGrid.CurrentCell = p_objForm.m_objModeGrid.Rows[ p_iMode ].Cells[ 0 ];
		return (BindingList<BootConfigBootEntry>)p_objForm.m_objBootEntryGrid.DataSource;
	}

	private static string[ ] Describe( BindingList<BootConfigBootEntry> p_objBootEntries )
	{
		return p_objBootEntries.Select( objBootEntry => objBootEntry.Mode + " " + objBootEntry.Filename + " " + objBootEntry.LoadType + " " + objBootEntry.MemorySpace + " " + objBootEntry.Md5Digest[ 0 ] ).ToArray( );
	}

	[Fact]
	public void OpenShowsEachModesBootEntriesAndRejectsATruncatedFile( )
	{
		string sFilename = Path.GetTempFileName( );
		byte[ ] pBootFile = BootFile( );
		File.WriteAllBytes( sFilename, pBootFile );
		MainForm objForm = OpenForm( sFilename );

		Assert.Equal( new[ ] { "Vsh /kd/sysmem.prx Load Kernel 205", "Vsh /vsh/module/vshmain.prx LoadStartVsh User 205" }, Describe( ActivateMode( objForm, 0 ) ) );
		BindingList<BootConfigBootEntry> objBootEntries = ActivateMode( objForm, 1 );
		Assert.Equal( new[ ] { "Game /kd/loadcore.prx LoadStart Kernel 205" }, Describe( objBootEntries ) );
		// An added entry defaults to Kernel memory and a Load load type.
		BootConfigBootEntry objNewEntry = objBootEntries.AddNew( );
		Assert.Equal( MemorySpace.Kernel, objNewEntry.MemorySpace );
		Assert.Equal( LoadType.Load, objNewEntry.LoadType );

		object objModes = objForm.m_objModeGrid.DataSource;
		// Dropping four bytes leaves the file shorter than its FileLength, so Open must fail and
		// keep the earlier modes bound.
		File.WriteAllBytes( sFilename, pBootFile.Take( pBootFile.Length - 4 ).ToArray( ) );
		Assert.False( objForm.Open( sFilename ) );
		Assert.Same( objModes, objForm.m_objModeGrid.DataSource );
	}

	[Fact]
	public void SaveWritesTheEditedEntriesBack( )
	{
		string sFilename = Path.GetTempFileName( );
		File.WriteAllBytes( sFilename, BootFile( ) );
		MainForm objForm = OpenForm( sFilename );
		BindingList<BootConfigBootEntry> objBootEntries = ActivateMode( objForm, 1 );
		// A new name, a repeated name and a null name cover adding a name, sharing a name and the
		// empty-name case.
		objBootEntries.AddNew( ).Filename = "/kd/new.prx";
		objBootEntries.AddNew( ).Filename = "/kd/sysmem.prx";
		objBootEntries.AddNew( );
		ActivateMode( objForm, 0 );
		objForm.m_objBootEntryGrid.CurrentCell = objForm.m_objBootEntryGrid.Rows[ 1 ].Cells[ "LoadType" ];
		objForm.m_objBootEntryGrid.BeginEdit( true );
		objForm.m_objBootEntryGrid.EditingControl.Text = "LoadStart";
		// The edit is left uncommitted, so Save itself must commit it.
		objForm.m_objBootEntryGrid.NotifyCurrentCellDirty( true );

		objForm.Save( sFilename );

		byte[ ] pSaved = File.ReadAllBytes( sFilename );
		Assert.Equal( 0x0F803001u, BitConverter.ToUInt32( pSaved, 0 ) );
		Assert.Equal( (uint)pSaved.Length, BitConverter.ToUInt32( pSaved, 28 ) );
		// The repeated "/kd/sysmem.prx" must be stored only once.
		Assert.Single( Encoding.ASCII.GetString( pSaved ).Split( '\0' ), sName => sName == "/kd/sysmem.prx" );
		int iNameTableOffset = BitConverter.ToInt32( pSaved, 24 );
		MemoryStream objNameTable = new MemoryStream( );
		// Reading the saved name table and writing it out again must give the same bytes.
		BootConfigNameTable.Read( new MemoryStream( pSaved, iNameTableOffset, pSaved.Length - iNameTableOffset ), (uint)( pSaved.Length - iNameTableOffset ) ).Write( objNameTable );
		Assert.Equal( pSaved.Skip( iNameTableOffset ), objNameTable.ToArray( ) );
		objForm = OpenForm( sFilename );
		Assert.Equal( new[ ] { "Vsh /kd/sysmem.prx Load Kernel 205", "Vsh /vsh/module/vshmain.prx LoadStart User 205" }, Describe( ActivateMode( objForm, 0 ) ) );
		// The entry added without a filename comes back with an empty name and zero mode and
		// digest.
		Assert.Equal( new[ ] { "Game /kd/loadcore.prx LoadStart Kernel 205", "0 /kd/new.prx Load Kernel 0", "0 /kd/sysmem.prx Load Kernel 0", "0  Load Kernel 0" }, Describe( ActivateMode( objForm, 1 ) ) );
	}
}
