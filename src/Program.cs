/*
 * Runs the main form as the application's message loop on an STA thread.
 */
using System;
using System.Windows.Forms;

namespace PSP_Boot_Configurator
{
	internal static class Program
	{
		[STAThread]
		private static void Main( )
		{
			Application.Run( new MainForm( ) );
		}
	}
}
