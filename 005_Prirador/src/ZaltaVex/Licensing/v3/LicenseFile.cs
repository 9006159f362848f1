/*
 * Keeps a set of licenses together with meta values, editor state, resources, a form theme and a
 * template license. It reads and writes them as XML, either as plain text or as an encrypted blob
 * that starts with byte 88 and a length prefix. Loading tries isolated storage, then a mirror
 * folder, then the given path. Saving falls back from the direct path to the mirror and then to
 * isolated storage when a write fails. Changes in the child collections, the theme and the
 * template bubble up through the single Changed event, with a path stack that records where each
 * change came from. A disk-position id is recorded on hidden saves and compared on load to set
 * LocationState.
 */
using System;
using System.IO;
using System.Collections;
using System.Runtime.InteropServices;
using System.Web;
using System.Xml;
using Prirador.Licensing.Helpers;
using System.Security.Cryptography;
using System.Text;
using System.Globalization;
using System.Reflection;
using System.ComponentModel;
using System.IO.IsolatedStorage;

namespace ZaltaVex.Licensing.v3
{
	/// <summary>
	/// Setters that call WriteCheck throw once MakeReadOnly has run. OriginalLocation,
	/// SuggestedSaveLocation and the contents of the collections are not guarded this way.
	/// </summary>
	[Serializable, ComVisible(true)]
	internal sealed class LicenseFile : IDisposable, ICloneable, IChange
	{
		/// <summary>
		/// Control code passed to NtFsControlFile in GetStorageFileId; the status below is the one
		/// reply that makes GetStorageFileId pad the file and try again.
		/// </summary>
		const uint FsctlGetRetrievalPointers = 0x90073;
		const uint StatusEndOfFile = 0xC0000011;

		/// <summary>
		/// Set only by MakeReadOnly and never cleared, so read-only is one-way for the life of the
		/// object.
		/// </summary>
		bool _isReadOnly;
		/// <summary>
		/// Add and remove lock on this so that concurrent subscribers do not lose each other's
		/// delegate updates; raising the event does not take the lock.
		/// </summary>
		event ChangeHandler IChange.Changed
		{
			add
			{
				lock(this)
				{
					_changed += value;
				}
			}
			remove
			{
				lock(this)
				{
					_changed -= value;
				}
			}
		}

		/// <summary>
		/// Forwards arguments that a bubbling handler has already filled and pushed onto, without
		/// adding a new path entry.
		/// </summary>
		private void NotifyChangedHandler(ChangeEventArgs e)
		{
			if(_changed != null)
				_changed(this, e);
		}

		/// <summary>
		/// The collection that raised the change is pushed as the first path entry, so a listener
		/// can tell Licenses, Resources and MetaValues apart even when only the name is checked.
		/// </summary>
		private void NotifyCollectionChangedHandler(object sender, string name, object value, System.ComponentModel.CollectionChangeAction action)
		{
			if(_changed != null)
			{
				ChangeEventArgs e = new ChangeEventArgs(name, this, value, action);
				e.Path.Push(sender);
				_changed(this, e);
			}
		}

		/// <summary>
		/// For a plain property change, the path starts and ends with this file.
		/// </summary>
		private void NotifyChangedHandler(string propertyName)
		{
			if(_changed != null)
			{
				ChangeEventArgs e = new ChangeEventArgs(propertyName, this);
				e.Path.Push(this);
				_changed(this, e);
			}
		}

		/// <summary>
		/// _bubbleHandler is created once and reused, so the -= in UpdateBubbling removes exactly
		/// the delegate that the += added.
		/// </summary>
		ChangeHandler _changed, _bubbleHandler;
		bool _disposing;
		string _id;
		/// <summary>
		/// Editor state is created with the object and survives Reset; only InternalReadXmlLicenses
		/// refills it, when the XML holds an EditorState element.
		/// </summary>
		LicenseValuesDictionary _editorState = new LicenseValuesDictionary();
		LicenseValuesDictionary _metaValues;
		internal string _location;
		string _isfLocation;
		/// <summary>
		/// Set only when SaveToStream runs with its third argument true, which SaveInternal passes
		/// as setHidden; it is written as the fileId attribute and compared with the live value in
		/// LoadFromStream.
		/// </summary>
		ulong _fileId;
		string _originalLocation, _suggestedSaveLocation;
		SaveMode _saveTo;
		SecureLicenseCollection _licenses;
		/// <summary>
		/// Unassigned, Stable or Pending after a load, and forced to Stable by PublishToServer.
		/// </summary>
		LocationStatus _locationState;
		int _releaseVersion;
		bool _autoIncrementReleaseVersion = true;
		LicenseResourceCollection _resources;
		LicenseDisposition _disposition;
		SuperFormTheme _superFormTheme;
		SecureLicense _templateLicense;
		
		/// <summary>
		/// All three collections are created and wired here, before any load, so that items added
		/// during reading already raise and bubble change events.
		/// </summary>
		public LicenseFile()
		{
			_licenses = new SecureLicenseCollection(this);
			_licenses.Changed += new NodeChangedHandler(LicenseCollection_Changed);

			_metaValues = new LicenseValuesDictionary();
			_metaValues.Changed += new NodeChangedHandler(MetaValues_Changed);

			_resources = new LicenseResourceCollection();
			_resources.Changed += new NodeChangedHandler(ResourceCollection_Changed);
		}

		/// <summary>
		/// The notification goes out first; the added or removed resource is then hooked into or
		/// unhooked from bubbling.
		/// </summary>
		private void ResourceCollection_Changed(object sender, NodeEventArgs e)
		{
			NotifyCollectionChangedHandler(sender, "Resources", e.Value, e.Action);
			UpdateBubbling(e);
		}

		private void LicenseCollection_Changed(object sender, NodeEventArgs e)
		{
			NotifyCollectionChangedHandler(sender, "Licenses", e.Value, e.Action);
			UpdateBubbling(e);
		}

		/// <summary>
		/// Only Add and Remove change subscriptions; any other action leaves them untouched. A
		/// removed item stops reporting through this file, while an added item's own changes reach
		/// Bubble_Changed.
		/// </summary>
		private void UpdateBubbling(NodeEventArgs e)
		{
			IChange change = e.Value as IChange;
			if(e.Action == System.ComponentModel.CollectionChangeAction.Add)
			{
				if(_bubbleHandler == null)
				{
					_bubbleHandler = new ChangeHandler(Bubble_Changed);
				}
				change.Changed += _bubbleHandler;
			}
			else if(e.Action == System.ComponentModel.CollectionChangeAction.Remove)
			{
				change.Changed -= _bubbleHandler;
			}
		}

		/// <summary>
		/// The child is pushed as the change passes through, so Path grows from the innermost
		/// object outward before NotifyChangedHandler raises it.
		/// </summary>
		private void Bubble_Changed(object sender, ChangeEventArgs e)
		{
			e.Path.Push(sender);
			NotifyChangedHandler(e);
		}

		/// <summary>
		/// Meta values are only notified, never bubbled, because UpdateBubbling is not called for
		/// them.
		/// </summary>
		private void MetaValues_Changed(object sender, NodeEventArgs e)
		{
			NotifyCollectionChangedHandler(sender, "MetaValues", e.Value, e.Action);
		}

		/// <summary>
		/// Load exceptions escape the constructor wrapped as SecureLicenseException.
		/// </summary>
		public LicenseFile(string fileName) : this()
		{
			Load(fileName);
		}

		/// <summary>
		/// Follows the same lookup order as LoadWithFallback; only the last attempt can throw.
		/// </summary>
		public LicenseFile(string fileName, bool useIsolatedStorage) : this()
		{
			LoadWithFallback(fileName, useIsolatedStorage);
		}

		/// <summary>
		/// Each license is disposed before the collection is cleared. The flag makes a second
		/// Dispose call made during that loop return at once.
		/// </summary>
		public void Dispose()
		{
			if(_disposing)
				return;
			_disposing = true;

			foreach(SecureLicense license in _licenses)
			{
				license.Dispose();
			}
			_licenses.Clear();

			System.GC.SuppressFinalize(this);
			_disposing = false;
		}
		

		/// <summary>
		/// When still null at write time, WriteLicensesXml fills this with a new GUID in "N" form,
		/// so the id is fixed from the first save on.
		/// </summary>
		public string	Id
		{
			get 
			{
				return _id;
			}
			set 
			{
				WriteCheck();
				if(_id != value)
				{
					_id = value;
					
					NotifyChangedHandler("Id");
				}
			}
		}

		///<exclude />
		public bool IsCurrentAssembly
		{
			// A bit test: true whenever the AutoDispose bit is set, even alongside other
			// disposition bits.
			get { return (_disposition & LicenseDisposition.AutoDispose) != 0; }
		}

		/// <summary>
		/// Loosely-type values that may be attached to license file.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public LicenseValuesDictionary EditorState { get { return _editorState; } }

		/// <summary>
		/// Loosely-type values that are stored in the *.lic file. Can be used to store metadata such as a serial number.
		/// </summary>
		public LicenseValuesDictionary MetaValues { get { return _metaValues; } }

		public string Location { get { return _location; } }

		/// <summary>
		/// Tests the disposition for equality rather than a bit, so AutoDispose combined with other
		/// bits shows the path instead of the current-assembly text.
		/// </summary>
		public string DisplayLocation
		{
			get
			{
				if(_location == null)
					return LicenseMessages.GetText("M_NA");
				else if(_disposition == LicenseDisposition.AutoDispose)
					return LicenseMessages.GetText("M_CurrentAssembly");
				return _location;
			}
		}

		/// <summary>
		/// Not guarded by WriteCheck; SaveInternal and PublishToServer also assign the field
		/// directly, without raising a change.
		/// </summary>
		public string OriginalLocation
		{
			get { return _originalLocation; }
			set
			{
				if(_originalLocation != value)
				{
					_originalLocation = value;
					NotifyChangedHandler("OriginalLocation");
				}
			}
		}

		public string SuggestedSaveLocation
		{
			get { return _suggestedSaveLocation; }
			set
			{
				if(_suggestedSaveLocation != value)
				{
					_suggestedSaveLocation = value;
					NotifyChangedHandler("SuggestedSaveLocation");
				}
			}
		}

		/// <summary>
		/// Treated as bit flags elsewhere (PublishToServer masks LocalMachine); it is written as an
		/// integer attribute only when it differs from SaveMode.First.
		/// </summary>
		public SaveMode SaveTo
		{
			get { return _saveTo; }
			set
			{
				WriteCheck();
				if(_saveTo != value)
				{
					_saveTo = value;
					
					NotifyChangedHandler("SaveTo");
				}
			}
		}

		public SecureLicenseCollection Licenses { get { return _licenses; } }

		/// <summary>
		/// Identifies the condition of LicenseFile location.
		/// </summary>
		public LocationStatus LocationState { get { return _locationState; } }

		/// <summary>
		/// A user-set version for the release.
		/// </summary>
		public int ReleaseVersion
		{
			get { return _releaseVersion; }
			set
			{
				WriteCheck();
				if(_releaseVersion != value)
				{
					_releaseVersion = value;
					NotifyChangedHandler("ReleaseVersion");
				}
			}
		}

		/// <summary>
		/// Enable auto-increment of <see cref="ReleaseVersion">ReleaseVersion</see> number.
		/// </summary>
		public bool AutoIncrementReleaseVersion
		{
			get { return _autoIncrementReleaseVersion; }
			set
			{
				WriteCheck();
				if(_autoIncrementReleaseVersion != value)
				{
					_autoIncrementReleaseVersion = value;
					NotifyChangedHandler("AutoIncrementReleaseVersion");
				}
			}
		}

		public LicenseResourceCollection Resources { get { return _resources; } }

		public LicenseDisposition Disposition { get { return _disposition; } }

		/// <summary>
		/// The first get builds a default theme and subscribes to it without raising a change, so
		/// reading Theme alone never notifies listeners.
		/// </summary>
		public SuperFormTheme Theme
		{
				get 
				{ 
					if(_superFormTheme == null)
					{
						SetSuperFormTheme(null);
					}
					return _superFormTheme;
				}
				set
				{
					WriteCheck();
					if(_superFormTheme != value)
					{
						SetSuperFormTheme(value);
						NotifyChangedHandler("SuperFormTheme");
					}	
				}
		}

		/// <summary>
		/// A null value becomes a new theme with the default base color. The old theme is
		/// unsubscribed before the new one is hooked, so only the current theme reports changes.
		/// </summary>
		private void SetSuperFormTheme(SuperFormTheme value)
		{
			if(value == null)
			{
				value = new SuperFormTheme(SuperFormTheme.DefaultBaseColor);
			}
			if(_superFormTheme != null)
			{
				_superFormTheme.Changed -= Theme_Changed;
			}
			_superFormTheme = value;
			_superFormTheme.Changed += Theme_Changed;
		}

		/// <summary>
		/// A theme change that names no property is renamed "SuperFormTheme" so that listeners
		/// always see a property name.
		/// </summary>
		private void Theme_Changed(object sender, ChangeEventArgs e)
		{
			e.Path.Push(sender);
			if(e.PropertyName == null)
			{
				e.PropertyName = "SuperFormTheme";
			}
			NotifyChangedHandler(e);
		}

		/// <summary>
		/// The template is marked as an agent and parented to this file. Removing a freshly built
		/// ChangeHandler works because delegate equality compares the target and the method.
		/// </summary>
		public SecureLicense TemplateLicense
		{
			get 
			{ 
				return _templateLicense; 
			}
			set
			{
				WriteCheck();
				if(_templateLicense != value)
				{
					if(_templateLicense != null)
					{
						((IChange)_templateLicense).Changed -= new ChangeHandler(TemplateLicense_Changed);
					}
					
					_templateLicense = value;
					if(value != null)
						value._isAgent = true;
					
					if(_templateLicense != null)
					{
						_templateLicense.ParentFile = this;
						((IChange)_templateLicense).Changed += new ChangeHandler(TemplateLicense_Changed);
					}

					NotifyChangedHandler("TemplateLicense");
				}
			}
		}

		private void TemplateLicense_Changed(object sender, ChangeEventArgs e)
		{
			e.Path.Push(sender);
			NotifyChangedHandler(e);
		}

		/// <summary>
		/// There is no way back; every later WriteCheck throws E_ReadOnlyObject.
		/// </summary>
		public void MakeReadOnly()
		{
			_isReadOnly = true;
		}

		/// <summary>
		/// For internal use only. Do not call.
		/// </summary>
		internal void DetectCurrentAssembly()
		{
			// Only ever adds the AutoDispose bit; Reset is the only thing that clears it.
			if(ArgumentGuard.IsRemoteDisposeEnabled())
				_disposition |= LicenseDisposition.AutoDispose;
		}

		/// <summary>
		/// Throws SecureLicenseException E_ReadOnlyObject once MakeReadOnly has been called;
		/// otherwise it does nothing.
		/// </summary>
		private void WriteCheck()
		{
			if(_isReadOnly)
				throw new SecureLicenseException("E_ReadOnlyObject", "LicenseFile");
		}

		/// <summary>
		/// Finds the specified licenses from this file.
		/// </summary>
		/// <param name="productName"></param>
		/// <returns></returns>
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public System.Collections.ICollection FindLicenses(string productName)
		{
			// Returns a new list in collection order; it is empty, never null, when no license
			// matches.
			System.Collections.ArrayList scanned = new System.Collections.ArrayList();
			foreach(SecureLicense scanner in _licenses)
			{
				if(scanner.IsForProduct(productName))
					scanned.Add(scanner);
			}
			return scanned;
		}

		/// <summary>
		/// Removes licenses and clears LicenseFile, metadata, and any other values but preserves editor state.
		/// </summary>
		public void Reset()
		{
			// Leaves _id, _fileId, editor state, resources, theme, template, the original and
			// suggested locations and AutoIncrementReleaseVersion as they were. Only the
			// collection clears raise change events.
			_metaValues.Clear();
			_licenses.Clear();
			_location = null;
			_saveTo = SaveMode.First;
			_releaseVersion = 0;
			_disposition = 0;
		}

		/// <summary>
		/// Opens the licenses from the file specified, optionally/automatically handling certain isolated storage or read-only path considerations, 
		/// and clears any previus licenses.
		/// </summary>
		/// <param name="fileName">The file to open.</param>
		/// <param name="useIsolatedStorage">Set to true to enable custom isolated storage mechanism.</param>
		/// <remarks>
		/// If <b>useIsolatedStorage</b> is set to <b>true</b>, the license is looked up in isolated storage first,
		/// then in the read-only license mirror, before the file itself is loaded.
		/// </remarks>
		public void LoadWithFallback(string fileName, bool useIsolatedStorage)
		{
			// Example with useIsolatedStorage true and "lic\a.lic": the path is made full, then
			// "isolated:" plus that path is loaded if its store entry exists. Next the mirror copy
			// is tried if it exists on disk, and finally the path itself. Failures of the first
			// two are swallowed.
			if(fileName == null)
				throw new ArgumentNullException("fileName");
			if(useIsolatedStorage && !fileName.StartsWith("isolated:"))
			{
				// The isolated key and the mirror name are both derived from the path text, so it
				// must be absolute for the same file to map to the same entry from any working
				// directory.
				fileName = Path.GetFullPath(fileName);
				if(IsIsolatedFileExists(fileName))
				{
					try
					{
						Load("isolated:" + fileName);
						return;
					}
					catch{}
				}
				// A path already inside the mirror folder is not mirrored again.
				if(!IsMirrorPath(fileName))
				{
					string mirrorPath = GetMirrorPath(fileName);
					if(File.Exists(mirrorPath))
					{
						try
						{
							Load(mirrorPath);
							return;
						}
						catch {}
					}
				}
			}
			// The only attempt whose exception reaches the caller.
			Load(fileName);
		}

		/// <summary>
		/// Reads either an "isolated:" store entry or a plain file. Every failure is rethrown as
		/// E_CouldNotLoadLicenseFile, keeping SignerOptions when the inner exception is a
		/// SecureLicenseException.
		/// </summary>
		public void Load(string fileName)
		{
			if(fileName == null)
				throw new ArgumentNullException("fileName");
			try
			{
				if(fileName.StartsWith("isolated:"))
				{
					FileStream fisx = null;
					try
					{
						// Substring(9) drops the nine-character "isolated:" prefix. The entry name
						// is a checksum of the lowercased full path, so "C:\A.LIC" and "c:\a.lic"
						// find the same entry.
						string fname = GetCaseInsensitivePathKey(fileName.Substring(9));
						IsolatedStorageFile isf = OpenUserStore();
						fisx = new IsolatedStorageFileStream(fname, FileMode.Open, FileAccess.Read, isf);
						LoadFromStream(fisx);
						_location = fileName;
						_isfLocation = null;
						try
						{
							// Reads the stream's non-public m_FullPath field to learn the real
							// disk file; on failure _isfLocation stays null, and SaveInternal then
							// skips the attribute reset.
							string v = fisx.GetType().InvokeMember("m_FullPath", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.GetField,
								null, fisx, new object[]{}) as string;
							if(v != null)
								_isfLocation = v;
						}
						catch{}
					}
					finally
					{
						if(fisx != null)
							fisx.Close();
					}
				}
				else
				{
					// The stream is closed before _location is set, so a parse failure leaves
					// _location as Reset left it, null.
					using(FileStream fis = new FileStream(fileName, FileMode.Open, FileAccess.Read))
						LoadFromStream(fis);
					_location = Path.GetFullPath(fileName);
				}
				
			}
			catch(Exception e)
			{
				SecureLicenseException sle = e as SecureLicenseException;
				if(sle != null)
					throw new SecureLicenseException("E_CouldNotLoadLicenseFile", e, sle.SignerOptions);
				throw new SecureLicenseException("E_CouldNotLoadLicenseFile", e);
			}
		}

		/// <summary>
		/// Reset runs first, so a failed parse leaves an emptied file rather than the previous
		/// contents.
		/// </summary>
		public void LoadFromStream(Stream stream)
		{
			if(stream == null)
				throw new ArgumentNullException("stream");
			Reset();

			XmlReader r;
			int b = stream.ReadByte();
			// Binary layout: byte 88, then a four-byte length in BitConverter byte order, then
			// that many cipher bytes. The IV is the first 16 bytes of EmbeddedImages.ImageData12
			// and the key the 32 bytes after them, matching SaveToStream.
			if(b == 88)
			{
				// encrypted license file starts with 0x58
				byte[] lenBytes = new byte[4];
				stream.Read(lenBytes, 0, lenBytes.Length);
				byte[] crypted = new byte[BitConverter.ToInt32(lenBytes, 0)];
				stream.Read(crypted, 0, crypted.Length);
				using(Rijndael crypto = new RijndaelManaged())
				{
					crypto.IV = new byte[16];
					crypto.Key = new byte[32];
					Buffer.BlockCopy(EmbeddedImages.ImageData12,0,crypto.IV, 0, crypto.IV.Length);
					Buffer.BlockCopy(EmbeddedImages.ImageData12,crypto.IV.Length,crypto.Key, 0, crypto.Key.Length);
					crypted = crypto.CreateDecryptor().TransformFinalBlock(crypted, 0, crypted.Length);
				}
				r = new XmlTextReader(new MemoryStream(crypted, 0, crypted.Length, false, false));
			}
			else
			{
				// Text layout: leading bytes are skipped up to the first '<'. A UTF-8 byte order
				// mark, for example, skips three bytes. Stepping back one byte lets the reader
				// start on '<', which needs a seekable stream.
				while(b != '<' && b != -1)
					b = stream.ReadByte();
				stream.Seek(-1, SeekOrigin.Current);
				r = new XmlTextReader(stream);
			}
			InternalReadXml(r);

			// A stored id of zero means none was recorded, giving Unassigned. Otherwise an equal
			// live id gives Stable and a different one gives Pending. Load opens files read-only,
			// so GetStorageFileId cannot pad them here.
			ulong fileId = GetStorageFileId(stream);
			if(_fileId != 0)
			{
				_locationState = _fileId == fileId ? LocationStatus.Stable : LocationStatus.Pending;
				return;
			}
			else
			{
				_locationState = LocationStatus.Unassigned;
			}
		}

		/// <summary>
		/// Example: null with _location "C:\L\a.lic" saves back there. "license" has no dot and
		/// becomes "license.lic", but "C:\my.app\license" keeps its name because the dot test
		/// covers the whole path.
		/// </summary>
		internal void SaveInternal(string fileName, bool createDirectories, SigningContext flags, bool setHidden)
		{
			bool matchesLocation = fileName == null || (string.Compare(fileName, _location, true) == 0);

			if(fileName == null)
			{
				if(_location != null && _location.Length > 0)
				{
					fileName = _location;
					matchesLocation = true;
				}
				else
				{
					throw new ArgumentNullException("fileName");
				}
			}

			if(fileName.IndexOf('.') == -1)
				fileName = Path.ChangeExtension(fileName, ".lic");

			// Isolated target: the store entry is named by GetCaseInsensitivePathKey, and a
			// directory named by the hash of the parent path is created as the marker that
			// IsIsolatedFileExists looks for.
			if(fileName.StartsWith("isolated:"))
			{
				IsolatedStorageFileStream fos = null;
				try
				{
					string fname = GetCaseInsensitivePathKey(fileName.Substring(9));
					using(IsolatedStorageFile isf = OpenUserStore())
					{
						// When saving a hidden file back to the entry it was loaded from, its
						// attributes are reset first so that the open for writing is not refused.
						if(matchesLocation && _isfLocation != null)
						{
							if(setHidden)
								File.SetAttributes(_isfLocation, FileAttributes.Normal);
						}
						isf.CreateDirectory(GetPathHash(Path.GetDirectoryName(fileName.Substring(9))));
						// OpenOrCreate keeps old bytes; SaveToStream trims or overwrites anything
						// past the new end.
						fos = new IsolatedStorageFileStream(fname, FileMode.OpenOrCreate, FileAccess.Write, isf);
						SaveToStream(fos, false, setHidden, flags);
						_isfLocation = null;
						try
						{
							// The real disk file is found through m_FullPath and marked ReadOnly
							// and System for hidden saves. Failures are only traced, and the save
							// still counts.
							string v = fos.GetType().InvokeMember("m_FullPath", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.GetField,
								null, fos, new object[]{}) as string;
							if(v != null)
							{
								_isfLocation = v;
								if(setHidden)
									File.SetAttributes(v, FileAttributes.ReadOnly | FileAttributes.System);
							}
						}
						catch(Exception ex)
						{
							LicenseValidator t = LicenseValidator.Instance;
							if(t != null && t.Options.TraceToConsole)
								t.NotifyTrace("E_CouldNotCompleteSave", this, ex, ErrorSeverity.Low);
						}
					}
					_location = fileName;
				}
				finally
				{
					if(fos != null)
						fos.Close();
				}
			}
			else
			{
				// Attributes are reset before opening so that an earlier hidden, read-only save
				// can be overwritten. A new directory gets ApplyAllAccessSecurity, so later saves
				// by other users can reach it.
				try	// use local priveleges
				{
					fileName = Path.GetFullPath(fileName);
					if(File.Exists(fileName))
						File.SetAttributes(fileName, FileAttributes.Normal);
					string dir = Path.GetDirectoryName(fileName);
					if(!Directory.Exists(dir))
					{
						Directory.CreateDirectory(dir);
						LicenseConverter.ApplyAllAccessSecurity(dir);
					}
					using(FileStream fos = new FileStream(fileName, FileMode.OpenOrCreate, FileAccess.Write))
					{
						SaveToStream(fos, false, setHidden, flags);
						if(setHidden)
						{
							try
							{
								LicenseConverter.ApplyAllAccessSecurity(fileName);
								File.SetAttributes(fileName, FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.System);
							}
							catch(Exception ex)
							{
								LicenseValidator t = LicenseValidator.Instance;
								if(t != null && t.Options.TraceToConsole)
									t.NotifyTrace("E_CouldNotCompleteSave", this, ex, ErrorSeverity.Low);
							}
						}
					}
					_location = Path.GetFullPath(fileName);
				}
				catch // use user priveleges
				{
					if(createDirectories)
					{
						try
						{
							if(!IsMirrorPath(fileName))
							{
								if(File.Exists(fileName))
								{
									_originalLocation = fileName;
								}
								EnsureMirrorDirectory();
								// The recursive call passes createDirectories false, so a failing
								// mirror write rethrows into the catch below instead of recursing
								// again.
								SaveInternal(GetMirrorPath(fileName), false, flags, setHidden);
								return;
							}
						}
						catch (Exception e)
						{
							LicenseValidator t = LicenseValidator.Instance;
							if(t != null && t.Options.TraceToConsole)
								t.NotifyTrace("E_CouldNotCompleteSave", this, e, ErrorSeverity.Low);
						}
						if(fileName != null && fileName.Length > 0 && !fileName.StartsWith("isolated:"))
						{
							if(File.Exists(fileName))
							{
								_originalLocation = fileName;
							}
						}
						// The last fallback; an exception from the isolated save propagates to the
						// caller.
						SaveInternal("isolated:" + fileName, false, flags, setHidden);
						return;
					}
					throw;
				}
			}
		}

		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public void Save(string fileName, bool createDirectories, SigningContext saveFlags)
		{
			SaveInternal(fileName, createDirectories, saveFlags, false);
		}

		/// <summary>
		/// Saves the current contents of the LicenseFile object to the specified stream.
		/// </summary>
		public void SaveToStream(Stream stream, bool textMode)
		{
			SaveToStream(stream, textMode, false, SigningContext.None);
		}

		/// <summary>
		/// With forXmlResult, the file id is taken before serializing so the fileId attribute
		/// describes this very file. GetStorageFileId may pad the file first; that padding is cut
		/// off after the write.
		/// </summary>
		private void SaveToStream(Stream stream, bool textMode, bool forXmlResult, SigningContext saveFlags)
		{
			if(forXmlResult)
			{
				_fileId = GetStorageFileId(stream);
			}
			string text = SerializeXml(saveFlags);
			if(textMode)
			{
				// Text mode writes UTF-8 without a byte order mark, which LoadFromStream's skip to
				// '<' also accepts.
				StreamWriter sw = new StreamWriter(stream, new UTF8Encoding(false));
				sw.Write(text);
				sw.Flush();
				// Bytes left past the new end, from a longer old file or from padding, are cut
				// with SetLength. If that throws, they are overwritten with zeros here or with
				// random bytes in binary mode.
				if(stream.Length - stream.Position > 0)
				{
					try
					{
						stream.SetLength(stream.Position);
					}
					catch
					{
						byte[] empty = new byte[stream.Length - stream.Position];
						stream.Write(empty, 0, empty.Length);
						sw.Close();
					}
				}
			}
			else
			{
				// The layout mirrors LoadFromStream: the marker byte, the cipher length, then the
				// cipher bytes. The plain UTF-8 buffer is cleared once it has been encrypted.
				stream.WriteByte(88); // encrypted license file starts with 0x58
				byte[] b = Encoding.UTF8.GetBytes(text);
				byte[] crypted = null;
				using(Rijndael crypto = new RijndaelManaged())
				{
					crypto.IV = new byte[16];
					crypto.Key = new byte[32];
					Buffer.BlockCopy(EmbeddedImages.ImageData12,0,crypto.IV, 0, crypto.IV.Length);
					Buffer.BlockCopy(EmbeddedImages.ImageData12,crypto.IV.Length,crypto.Key, 0, crypto.Key.Length);
					crypted = crypto.CreateEncryptor().TransformFinalBlock(b, 0, b.Length);
				}
				Array.Clear(b, 0, b.Length);
				
				byte[] cl = BitConverter.GetBytes(crypted.Length);
				stream.Write(cl, 0, cl.Length);
				stream.Write(crypted, 0, crypted.Length);
				if(stream.Length - stream.Position > 0)
				{
					try
					{
						stream.SetLength(stream.Position);
					}
					catch
					{
						byte[] empty = new byte[stream.Length - stream.Position];
						Random rand = new Random();
						rand.NextBytes(empty);
						stream.Write(empty, 0, empty.Length);
					}
				}
			}
		}

		public void SaveToStream(Stream stream)
		{
			SaveToStream(stream, false);
		}

		/// <summary>
		/// Reads the on-disk position of the file behind the stream, padding small files so they get one.
		/// </summary>
		private static ulong GetStorageFileId(Stream stream)
		{
			try
			{
				FileStream fs = stream as FileStream;
				if(fs != null)
				{
					for(int attempt = 0; attempt < 2; attempt++)
					{
						if(attempt == 1)
						{
							long position = stream.Position;
							long padding = 1024L - stream.Length;
							// Padding needs a writable stream, so read-only loads never change the
							// file.
							if(padding > 0 && stream.CanWrite)
							{
								byte[] fill = new byte[padding];
								Random rand = new Random();
								rand.NextBytes(fill);
								fs.Seek(0, SeekOrigin.End);
								fs.Write(fill, 0, fill.Length);
								fs.Seek(position, SeekOrigin.Begin);
							}
						}
						fs.Flush();
						byte[] ioStatus = new byte[16];
						byte[] input = new byte[8];
						// The output buffer is 16 values of 8 bytes, so its size is passed in
						// bytes as Length * 8.
						ulong[] output = new ulong[16];
						uint status = 0;
						IntPtr handle = IntPtr.Zero;
						// An isolated storage stream wraps an inner FileStream in its non-public
						// m_fs field; the handle of that inner stream is the one queried.
						IsolatedStorageFileStream isfs = fs as IsolatedStorageFileStream;
						if(isfs != null)
						{
							FieldInfo field = isfs.GetType().GetField("m_fs", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.GetField);
							if(field != null)
							{
								FileStream inner = field.GetValue(isfs) as FileStream;
								if(inner != null)
									handle = inner.Handle;
							}
						}
						else
						{
							handle = fs.Handle;
						}
						if(handle != IntPtr.Zero)
						{
							status = NativeMethods.NtFsControlFile(handle, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, ioStatus,
								FsctlGetRetrievalPointers, input, (uint)input.Length, output, (uint)(output.Length * 8));
						}
						if(status != StatusEndOfFile)
						{
							// A zero status returns the fourth 64-bit value of the reply, which is
							// what gets stored and compared as the file id.
							if(status == 0)
								return output[3];
							return 0;
						}
					}
				}
			}
			catch {}
			return 0;
		}

		public void SaveAs(string fileName)
		{
			Save(fileName, false, SigningContext.None);
		}

		public void Save()
		{
			SaveAs(null);
		}

		public void SaveToDefault(bool createDirectories)
		{
			Save(null, createDirectories, SigningContext.None);
		}

		/// <summary>
		/// Touches only persisted server properties, never files. With an embedded license and an
		/// existing enterprise property, only that property is removed; otherwise the property
		/// under the license key is removed when present.
		/// </summary>
		public void RemoveFromStorage(bool removeFiles, bool removeIsolated)
		{
			if(LicenseConfiguration.LicenseEmbedded() && PersistedStorage.IsPropertyExist(LicenseConfiguration.Server, "PriradorSoftwareEnterpriseLicense"))
			{
				PersistedStorage.RemoveProperty(LicenseConfiguration.Server, "PriradorSoftwareEnterpriseLicense");
				return;
			}
			if(!PersistedStorage.IsPropertyExist(LicenseConfiguration.Server, LicenseConfiguration.GetLicenseKey()))
				return;
			PersistedStorage.RemoveProperty(LicenseConfiguration.Server, LicenseConfiguration.GetLicenseKey());
		}

		/// <summary>
		/// Plain XML with no encryption; this is what WriteToHttpResponse sends.
		/// </summary>
		public string ToXml()
		{
			return SerializeXml(SigningContext.Plain);
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		public string SerializeXml(SigningContext saveFlags)
		{
			XmlTextWriter w;
			string xml;
			using(MemoryStream ms = new MemoryStream(1024))
			{
				w = new XmlTextWriter(ms, new UTF8Encoding(false));
				w.Indentation = 1;
				w.IndentChar = '\t';
				w.Formatting = Formatting.Indented;
				WriteLicensesXml(w, saveFlags);
				w.Close();
				xml = Encoding.UTF8.GetString(ms.ToArray());
			}
			return xml;
		}

		/// <summary>
		/// Attributes are written only when they differ from the defaults that
		/// InternalReadXmlLicenses assumes when they are missing. A license whose WriteXml fails
		/// aborts the whole serialization with E_CannotSaveLicenseInvalid, and because output goes
		/// to memory no partial file is written.
		/// </summary>
		private void WriteLicensesXml(XmlTextWriter w, SigningContext saveFlags)
		{
			w.WriteStartElement("Licenses");
			if(_id == null)
				_id = Guid.NewGuid().ToString("N");
			w.WriteAttributeString("id", _id.ToString());
			if(_saveTo != SaveMode.First)
				w.WriteAttributeString("saveTo", ((int)_saveTo).ToString());
			if(_releaseVersion != 0)
				w.WriteAttributeString("release", _releaseVersion.ToString());
			if(!_autoIncrementReleaseVersion)
				w.WriteAttributeString("autoIncrementReleaseVersion", "false");
			if(_fileId != 0)
				w.WriteAttributeString("fileId", EncodingHelper.EncodeBytes(BitConverter.GetBytes(_fileId), null, 9, 0, 8, true));
			if(_originalLocation != null)
				w.WriteAttributeString("originalLocation", _originalLocation);
			if(_suggestedSaveLocation != null)
				w.WriteAttributeString("suggestedSaveLocation", _suggestedSaveLocation);

			foreach(SecureLicense license in _licenses)
			{
				if(!license.WriteXml(w, SigningContext.None, null))
					throw new SecureLicenseException("E_CannotSaveLicenseInvalid", null, ErrorSeverity.High, license);
			}
			_metaValues.WriteXml(w, "MetaValues");
			_editorState.WriteXml(w, "EditorState");

			if(_superFormTheme != null)
				_superFormTheme.WriteToXml(w, saveFlags);
			_resources.WriteXml(w, saveFlags);
			if(_templateLicense != null)
			{
				w.WriteStartElement("Template");
				_templateLicense.WriteXml(w, SigningContext.None, null);
				w.WriteEndElement();
			}
		}

		/// <summary>
		/// Parses the string as an element fragment. Unlike LoadFromStream this does not call
		/// Reset, so location, disposition and the template carry over unless the XML replaces
		/// them.
		/// </summary>
		public void LoadXml(string xml)
		{
			XmlTextReader r = new XmlTextReader(xml, XmlNodeType.Element, null);
			InternalReadXml(r);
			r.Close();
		}

		/// <summary>
		/// Loads licenses from a TextReader or Stream, overwriting any current licenses instead of adding to the current collection.
		/// </summary>
		private void InternalReadXml(XmlReader r)
		{
			_licenses.Clear();
			_metaValues.Clear();
			_resources.Clear();
			
			if(_superFormTheme != null)
			{
				_superFormTheme.Changed -= Bubble_Changed;
				_superFormTheme = null;
			}

			WriteCheck();

			r.MoveToContent();
			if(r.EOF)
				return;
			if(r.Name == "Product")
			{
				while(r.Read())
				{
					r.MoveToContent();
					if(r.Name == "Licenses")
					{
						InternalReadXmlLicenses(r);
						return;
					}
				}
			}
			else if(r.Name == "License")
			{
				SecureLicense license = new SecureLicense();
				license.ReadXml(r, null);
				_licenses.Add(license);
			}
			else if(r.Name == "Licenses")
			{
				InternalReadXmlLicenses(r);
			}
		}

		private void InternalReadXmlLicenses(XmlReader r)
		{
			// Each missing attribute falls back to the same default the writer omits, so a minimal
			// "<Licenses/>" yields a new id, SaveMode.First, release 0 and file id 0.
			_id = r.GetAttribute("id");
			if(_id == null)
				_id = Guid.NewGuid().ToString("N");

			string value;
			value = r.GetAttribute("saveTo");
			if(value != null)
				_saveTo = (SaveMode)LicenseConverter.ParseInt(value);
			else
				_saveTo = SaveMode.First;
			
			value = r.GetAttribute("fileId");
			if(value != null)
				_fileId = BitConverter.ToUInt64(EncodingHelper.DecodeBytes(value, null, 9), 0);
			else
				_fileId = 0;

			value = r.GetAttribute("release");
			if(value != null)
				_releaseVersion = LicenseConverter.ParseInt(value);
			else
				_releaseVersion = 0;

			// Only the exact text "false" turns auto-increment off; any other value or no
			// attribute leaves it on.
			_autoIncrementReleaseVersion = r.GetAttribute("autoIncrementReleaseVersion") != "false";

			_originalLocation = r.GetAttribute("originalLocation");
			_suggestedSaveLocation = r.GetAttribute("suggestedSaveLocation");

			// Steps into the children. The loop dispatches on each start element, skips unknown
			// elements whole, and stops after reading past the first non-element node, normally
			// the closing Licenses tag.
			r.Read();
			
			while(!r.EOF)
			{
				r.MoveToContent();
				if(r.IsStartElement())
				{
					switch(r.Name)
					{
						case "License":
							SecureLicense license = new SecureLicense();
							license.ParentFile = this;
							license.ReadXml(r, null);
							_licenses.Add(license);
							break;
						case "MetaValues":
							_metaValues.ReadXml(r);
							break;
						case "EditorState":
							_editorState.ReadXml(r);
							break;
						case "Resources":
							_resources.InternalReadXml(r);
							break;
						case "Theme":
							SuperFormTheme theme = new SuperFormTheme();
							theme.ReadFromXml(r);
							if(theme.HasContent())
							{
								_superFormTheme = theme;
								_superFormTheme.Changed += Bubble_Changed;
							}
							break;
						case "Template":
							// Only a License element directly inside Template is read; anything
							// else there leaves the template unset.
							r.Read();
							if(r.IsStartElement("License"))
							{
								SecureLicense templateLicense = new SecureLicense();
								templateLicense.ParentFile = this;
								templateLicense.ReadXml(r, new byte[32]);
								_templateLicense = templateLicense;
								_templateLicense.ParentFile = this;	//needed if TemplateLicense is not serialized first
							}
							break;
						default:
							r.Skip();
							break;
					}
				}
				else
				{
					r.Read();
					break;
				}
			}
		}
		
		/// <summary>
		/// Requires buffered output so that Clear can discard anything already written. It sends
		/// the plain XML from ToXml, adding a download header only when inline is false.
		/// </summary>
		public void WriteToHttpResponse(string contentDisposition, bool inline)
		{
			if(!HttpContext.Current.Response.BufferOutput)
				throw new SecureLicenseException("E_ResponseMustBeBuffered");
			HttpContext.Current.Response.Clear();
			if(HttpContext.Current.Request.Browser.Browser.IndexOf("MSIE") > -1)
			{
				HttpContext.Current.Response.ContentType = "application/ms-download";
			}
			else
			{
				HttpContext.Current.Response.ContentType = "application/octet-stream";
			}
			if(!inline)
				HttpContext.Current.Response.AppendHeader("Content-disposition",
					string.Format(CultureInfo.InvariantCulture, "attachment;fileName=\"{0}\"", contentDisposition));
			HttpContext.Current.Response.Write(ToXml());
		}

		public void DownloadAs(string contentDisposition)
		{
			WriteToHttpResponse(contentDisposition, false);
		}

		public void Download()
		{
			// Example: Location "C:\x\a.lic" sends "a.lic"; with no location the name is
			// "License.lic".
			WriteToHttpResponse(Location == null || Location.Length == 0 ? "License.lic" : Path.GetFileName(Location), false);
		}

		/// <summary>
		/// Runs under the shared LicenseLocks lock. Every license is validated by config first, and
		/// an exception there stops the publish. The Product XML is then stored as a persisted
		/// server property; storage errors are logged, not thrown, and the state becomes Stable
		/// either way.
		/// </summary>
		internal void PublishToServer(LicenseValidator config, bool inServerProcess)
		{
			lock(LicenseLocks.SyncRoot)
			{
				foreach(SecureLicense license in _licenses)
				{
					config.ValidateLicense(license);
				}
				bool createDirectories = (_saveTo & SaveMode.LocalMachine) != 0;

				if(!createDirectories && _saveTo == 0 && _location != null &&
					IsCurrentAssembly && !_location.StartsWith(StoragePaths.BaseFolder, StringComparison.InvariantCultureIgnoreCase))
				{
					string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
					if(_location.StartsWith(programFiles, StringComparison.CurrentCultureIgnoreCase))
						createDirectories = true;
					createDirectories = true; // no harm in trying
				}

				// The first publish fixes the original location to the current one when none was
				// recorded.
				if(_originalLocation == null)
					_originalLocation = _location;
				if(LicenseConfiguration.Server != null)
				{
					try
					{
						if (LicenseConfiguration.LicenseEmbedded())
						{
							PersistedStorage.CreateOrUpdateProperty(LicenseConfiguration.Server, "PriradorSoftwareEnterpriseLicense", this.WriteProductXml());
						}
						else
						{
							PersistedStorage.CreateOrUpdateProperty(LicenseConfiguration.Server, LicenseConfiguration.GetLicenseKey(), this.WriteProductXml());
						}
					}
					catch (Exception ex)
					{
						LicenseConfiguration.AddToLog("CreateOrUpdateProperty: " + ex.ToString(), config, true);
					}
				}
				else
				{
					LicenseConfiguration.AddToLog("VLM Errors: Registration - Target server equals null", config, true);
				}
				this._locationState = LocationStatus.Stable;
			}
		}

		/// <summary>
		/// Adds an XML declaration and a Product root around the Licenses element, which is the
		/// shape the Product branch of InternalReadXml unwraps.
		/// </summary>
		private string WriteProductXml()
		{
			XmlTextWriter w;
			string xml;
			using(MemoryStream ms = new MemoryStream(1024))
			{
				w = new XmlTextWriter(ms, new UTF8Encoding(false));
				w.WriteStartDocument();
				w.Indentation = 1;
				w.IndentChar = '\t';
				w.Formatting = Formatting.Indented;
				w.WriteStartElement("Product");
				WriteLicensesXml(w, SigningContext.None);
				w.Close();
				xml = Encoding.UTF8.GetString(ms.ToArray());
			}
			return xml;
		}

		/// <summary>
		/// Gets a hashed value that can be used to identify a path without clearly stating the path's content. It also allows for faster lookups.
		/// </summary>
		/// <param name="path">The path to hash.</param>
		/// <returns>A hexadecimal string.</returns>
		internal static string GetPathHash(string path)
		{
			return EncodingHelper.GetCheckSum(Path.GetFullPath(path)).ToString("X", CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Null or empty paths all map to one fixed key, which avoids calling GetFullPath on an
		/// empty string.
		/// </summary>
		internal static string GetCaseInsensitivePathKey(string path)
		{
			if(path == null || path.Length == 0)
				return EncodingHelper.GetCheckSum("").ToString("X", CultureInfo.InvariantCulture);
			
			return EncodingHelper.GetCheckSum(Path.GetFullPath(path.ToLower(CultureInfo.InvariantCulture))).ToString("X", CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// The directory marker is checked first; the file name is then used as a search pattern.
		/// Any exception counts as not existing.
		/// </summary>
		internal static bool IsIsolatedFileExists(string location)
		{
			try
			{
				if(!IsIsolatedDirectoryExists(Path.GetDirectoryName(location)))
					return false;
				IsolatedStorageFile storage = OpenUserStore();
				try
				{
					return (storage.GetFileNames(GetCaseInsensitivePathKey(location)).Length > 0) ;
				}
				finally
				{
					if(storage != null)
						((IDisposable)storage).Dispose();
				}
			}
			catch {}
			return false;
		}

		internal static bool IsIsolatedDirectoryExists(string directory)
		{
			try
			{
				using(IsolatedStorageFile storage = OpenUserStore())
					return (storage.GetDirectoryNames(GetPathHash(directory)).Length > 0);
			}
			catch {}
			return false;
		}

		/// <summary>
		/// The assembly-scoped store is probed with a harmless directory listing; if opening or
		/// probing it throws, the domain-scoped store is returned instead.
		/// </summary>
		internal static IsolatedStorageFile OpenUserStore()
		{
			IsolatedStorageFile f = null;
			try
			{
				f = IsolatedStorageFile.GetUserStoreForAssembly();
				f.GetDirectoryNames("*.test"); // accessibility check
				return f;
			}
			catch{}
			return IsolatedStorageFile.GetUserStoreForDomain();
		}

		/// <summary>
		/// Example: "C:\App\License.lic" maps to BaseFolder\Mirror\License.&lt;hex&gt;.lic, where
		/// the hex is the hash code of the lowercased full path string. Two same-named files in
		/// different folders therefore get different mirrors.
		/// </summary>
		internal static string GetMirrorPath(string originalPath)
		{
			string fileName = Path.GetFileNameWithoutExtension(originalPath);
			return Path.Combine(StoragePaths.BaseFolder,
				string.Format("Mirror\\{0}.{1:X}.lic", fileName, originalPath.ToLower().GetHashCode()));
		}

		/// <summary>
		/// A case-insensitive prefix test against BaseFolder\Mirror, so only paths written in that
		/// absolute form are recognised.
		/// </summary>
		private static bool IsMirrorPath(string location)
		{
			string mirrorPath = Path.Combine(StoragePaths.BaseFolder, "Mirror");
			return string.Compare(location, 0, mirrorPath, 0, mirrorPath.Length, true) == 0;
		}

		private static void EnsureMirrorDirectory()
		{
			string mirrorPath = Path.Combine(StoragePaths.BaseFolder, "Mirror");
			if(!Directory.Exists(mirrorPath))
			{
				Directory.CreateDirectory(mirrorPath);
			}
		}

		/// <summary>
		/// Copies disposition, location, save mode, meta values, the theme (by an XML round trip),
		/// resources and licenses. Licenses are rebuilt from their internal settings. Resource
		/// objects are added as the same instances, and meta values that are not strings become
		/// null. Id, release version, editor state and the template are not copied.
		/// </summary>
		public object Clone()
		{
			LicenseFile r = new LicenseFile();
			r._disposition = this._disposition;
			r._location = this._location;
			r._metaValues = new LicenseValuesDictionary();
			r._saveTo = this._saveTo;
			if(_superFormTheme != null)
			{
				using(StringWriter sw = new StringWriter())
				using(XmlTextWriter writer = new XmlTextWriter(sw))
				{
					_superFormTheme.WriteToXml(writer, SigningContext.None);
					using(XmlTextReader reader = new XmlTextReader(sw.ToString(), XmlNodeType.Document, null))
					{
						r._superFormTheme = new SuperFormTheme();
						r._superFormTheme.ReadFromXml(reader);
					}
				}
			}
			if(_resources != null)
			{
				r._resources = new LicenseResourceCollection();
				foreach(LicenseResource resource in _resources)
				{
					r._resources.InternalAdd(resource);
				}
			}
			foreach(DictionaryEntry pair in _metaValues)
			{
				r._metaValues.Add(pair.Key as string, pair.Value as string);
			}
			foreach(SecureLicense scanned in this.Licenses)
			{
				SecureLicense license = new SecureLicense();
				license.CloneFrom(scanned.GetInternalSettings());
				r.Licenses.Add(license);
			}
			return r;
		}
	}
}
