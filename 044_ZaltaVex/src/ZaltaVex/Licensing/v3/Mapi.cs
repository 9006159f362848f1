/*
 * Sends one email through the Simple MAPI MAPISendMail call to a single SMTP recipient, with at
 * most one attachment, and lets MAPI show its logon and compose dialogs. SendMail fills the
 * marshalled message and recipient structures and copies them into unmanaged memory. When
 * attachment bytes are given, it first writes them to a temporary file for MAPI to read. A
 * COMException makes it return false; otherwise it returns true.
 */
using System;
using System.IO;
using System.Security;
using System.Runtime.InteropServices;

namespace ZaltaVex.Licensing.v3
{
	internal sealed class Mapi
	{
		#region Constructor 
		private Mapi() {}	
		#endregion

		#region Public Methods
		/// <summary>
		/// attachmentName alone must name an existing file; when attachment bytes are given, only
		/// its file-name part is used, as the display name.
		/// </summary>
		public static bool SendMail(string to, string from, string subject, string message, string attachmentName, byte[] attachment)
		{
			try 
			{
				Win32.MapiMessage mesg = new Win32.MapiMessage();
				mesg.Reserved = 0;
				mesg.Subject = subject;
				mesg.NoteText = message;
				mesg.MessageType = null;
				mesg.DateReceived = null;
				mesg.ConversationID = null;
				mesg.Flags = 0;
				mesg.Originator = IntPtr.Zero;
				mesg.RecipCount = 0;
				mesg.Recips = IntPtr.Zero;
				mesg.FileCount = 0;
				mesg.Files = IntPtr.Zero;

				Win32.MapiRecipDesc recipient = new Win32.MapiRecipDesc();
				recipient.Reserved = 0;
				recipient.RecipClass = Win32.MAPI_TO;
				recipient.Name = to;
				// The "SMTP:" prefix gives MAPI the address type explicitly, so it need not
				// resolve the name.
				recipient.Address = "SMTP:" + to;
				recipient.EIDSize = 0;
				recipient.EntryID = IntPtr.Zero;

				int size = Marshal.SizeOf(recipient);
				// The recipient is copied into this unmanaged block; Recips points at it and
				// RecipCount must say 1 to match.
				mesg.Recips = Marshal.AllocHGlobal(size);
				mesg.RecipCount = 1;

				// fDeleteOld is false because the block is freshly allocated and holds no
				// structure to free.
				Marshal.StructureToPtr(recipient,mesg.Recips,false);

				if (attachmentName != null) 
				{
					Win32.MapiFileDesc file = new Win32.MapiFileDesc();
					file.Reserved = 0;
					file.Flags = 0;
					// A position of -1 tells MAPI not to place the attachment at any point in the
					// note text.
					file.Position = -1;
					// Drops the directory part, so "C:\out\lic.xml" shows as "lic.xml".
					file.FileName = Path.GetFileName(attachmentName);
					file.FileType = 0;

					if (attachment != null) 
					{
						// GetTempFileName creates an empty file, which FileMode.Create then
						// overwrites with the bytes.
						string tempFile = Path.GetTempFileName();
						file.PathName = tempFile;
						using (FileStream fs = new FileStream(tempFile,FileMode.Create,FileAccess.Write,FileShare.None)) 
						{
							fs.Write(attachment,0,attachment.Length);
						}
					}
					else 
					{
						file.PathName = Path.GetFullPath(attachmentName);
					}

					mesg.Files = Marshal.AllocHGlobal(Marshal.SizeOf(file));

					Marshal.StructureToPtr(file,mesg.Files,false);
					mesg.FileCount = 1;
				}

				// The combined flags are 0x9: show the logon UI and the compose dialog.
				int r = Win32.MAPISendMail(IntPtr.Zero,IntPtr.Zero,ref mesg,Win32.MAPI_LOGON_UI|Win32.MAPI_DIALOG,0);
				// Read right after the call, because SetLastError=true captures the code then and
				// later calls could overwrite it.
				int err = Marshal.GetLastWin32Error();
				// A nonzero MAPI result becomes a COMException carrying that code, which the catch
				// below turns into false.
				if (r != 0)
					throw new COMException("MAPISendMail returned an error.", r);
				if (err != 0) 
					Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());

				Marshal.FreeHGlobal(mesg.Recips);
			}
			catch (COMException) 
			{
				// Only COMException is mapped to false; any other exception propagates to the
				// caller.
				return false;
			}
            return true;
		}
		#endregion

		#region Win32 MAPI API
		/// <summary>
		/// Skips the runtime's stack walk for unmanaged-code permission on calls into this class.
		/// </summary>
		[SuppressUnmanagedCodeSecurity]
		private sealed class Win32 
		{
			private Win32() {}

			/// <summary>
			/// Field order must match the native MapiMessage layout; strings without MarshalAs use
			/// the default ANSI marshalling.
			/// </summary>
			[StructLayout(LayoutKind.Sequential)]
			public struct MapiMessage 
			{
				public uint Reserved;
				public string Subject;
				public string NoteText;
				public string MessageType;
				public string DateReceived;
				public string ConversationID;
				public uint Flags;
				public IntPtr Originator; //MapiRecipDesc	*
				public uint RecipCount;
				public IntPtr Recips; //MapiRecipDesc	*
				public uint FileCount;
				public IntPtr Files;
			}

			[StructLayout(LayoutKind.Sequential)]
			public struct MapiFileDesc 
			{
				public uint Reserved;
				public int Flags;
				[MarshalAs(UnmanagedType.I4)]
				public int Position;
				[MarshalAs(UnmanagedType.LPTStr)]
				public string PathName;
				[MarshalAs(UnmanagedType.LPTStr)]
				public string FileName;
				[MarshalAs(UnmanagedType.I4)]
				public int FileType;
			}

			[StructLayout(LayoutKind.Sequential)]
			public struct MapiRecipDesc 
			{
				public uint Reserved;
				public uint RecipClass;
				[MarshalAs(UnmanagedType.LPTStr)]
				public string Name;
				[MarshalAs(UnmanagedType.LPTStr)]
				public string Address;
				public uint EIDSize;
				public IntPtr EntryID;
			}


			/// <summary>
			/// With ExactSpelling false and CharSet.Ansi, the runtime also looks for the
			/// "MAPISendMailA" entry point in mapi32.
			/// </summary>
			[System.Runtime.InteropServices.DllImport("mapi32", EntryPoint="MAPISendMail", SetLastError=true, ExactSpelling=false, CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
			public static extern int MAPISendMail(IntPtr Session, IntPtr uiParam, ref MapiMessage message, int flags, int reserved);

			public const int MAPI_LOGON_UI					= 0x00000001;  /* Display logon UI */
			public const int MAPI_DIALOG					= 0x00000008;  /* Display a user dialog box */
			/// <summary>
			/// The recipient class value that marks a primary (To) recipient.
			/// </summary>
			public const int MAPI_TO						= 1;
		}
		#endregion
	}
}
