// Stand-in for Infragistics NetAdvantage's UltraGrid, which no package registry serves: a DataGridView
// with only the members that the PSP Boot Configurator calls beyond DataGridView's own. Its add row adds
// one item to the bound list itself: Mono's DataGridView adds items that no row shows.
using System;
using System.Windows.Forms;

namespace Infragistics.Win.UltraWinGrid
{
	public class UltraGridRow
	{
		private object m_objListObject;

		public object ListObject
		{
			get { return m_objListObject; }
		}

		public UltraGridRow( object p_objListObject )
		{
			m_objListObject = p_objListObject;
		}
	}

	public class UltraGrid : DataGridView
	{
		private object m_objActiveListObject;

		public event EventHandler AfterRowActivate;

		public UltraGridRow ActiveRow
		{
			get { return CurrentRow == null ? null : new UltraGridRow( CurrentRow.DataBoundItem ); }
		}

		public void UpdateData( )
		{
			EndEdit( );
		}

		protected override void OnCurrentCellChanged( EventArgs e )
		{
			base.OnCurrentCellChanged( e );

			object objListObject = CurrentRow == null ? null : CurrentRow.DataBoundItem;
			if(objListObject != m_objActiveListObject)
			{
				m_objActiveListObject = objListObject;
				if(objListObject != null && AfterRowActivate != null)
				{
					AfterRowActivate( this, EventArgs.Empty );
				}
			}
		}

		protected override void OnUserAddedRow( DataGridViewRowEventArgs e )
		{
			CurrencyManager objCurrencyManager = (CurrencyManager)BindingContext[ DataSource, DataMember ];
			objCurrencyManager.AddNew( );
			objCurrencyManager.EndCurrentEdit( );
		}

		protected override void OnCellFormatting( DataGridViewCellFormattingEventArgs e )
		{
			if(e.Value is Enum && !Enum.IsDefined( e.Value.GetType( ), e.Value ))
			{
				e.Value = Convert.ToInt64( e.Value ).ToString( );
				e.FormattingApplied = true;
			}
			base.OnCellFormatting( e );
		}
	}
}
