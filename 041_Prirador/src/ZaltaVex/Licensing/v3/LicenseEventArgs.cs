/*
 * Carries a license command and a license state as event data. Both can be given to the
 * constructor or set later through the read-write properties.
 */
using System;
namespace ZaltaVex.Licensing.v3
{
	
	internal class LicenseEventArgs : EventArgs
	{
		
		private LicenseCommand command;
		
		private LicenseState state;
		
		public LicenseEventArgs()
		{
		}
		
		public LicenseEventArgs(LicenseCommand command, LicenseState state)
		{
			this.command = command;
			this.state = state;
		}
		
		public LicenseCommand Command
		{
			get
			{
				return this.command;
			}
			set
			{
				this.command = value;
			}
		}
		
		public LicenseState State
		{
			get
			{
				return this.state;
			}
			set
			{
				this.state = value;
			}
		}
	}
}
