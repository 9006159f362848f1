/*
 * Keeps a set of licenses together with their meta values, resources, theme and template license,
 * and moves it between memory, disk, isolated storage, a shared mirror folder, HTTP responses and
 * a server property store. Loading resets state, then reads either encrypted data (marker byte 88,
 * a length, Rijndael ciphertext) or plain XML into LoadXml and LoadLicenses, and compares a stored
 * file id with the current one to set LocationState. Saving serialises through ToXmlString into
 * WriteToStream and, on failure, can retry in the mirror folder and then in isolated storage.
 * Changes in child collections and objects bubble up through one Changed event, each hop pushing
 * its sender onto the bubble stack.
 */
using ChangedArgs = ZaltaVex.Licensing.v3.ChangeEventArgs;
using ChangedEventHandler = ZaltaVex.Licensing.v3.ChangeEventHandler;
using ErrorArgs = ZaltaVex.Licensing.v3.CollectionEventArgs;
using ValidationContext = ZaltaVex.Licensing.v3.SecureLicenseContext;
namespace ZaltaVex.Licensing.v3
{
	using System;
	using System.Collections;
	using System.ComponentModel;
	using System.Runtime.InteropServices;
	using System.IO;
	using System.IO.IsolatedStorage;
	using System.Reflection;
	using System.Security.Cryptography;
	using System.Text;
	using System.Globalization;
	using System.Web;
	using System.Xml;


	//##########################################################################################
	// s e c u r e   l i c e n s e   f i l e
	//##########################################################################################
	[Serializable()]
	[ComVisible( true )]
	public sealed class LicenseFile : IDisposable, ICloneable, IChange
	{
		/// <summary>
		/// Set only by MakeReadOnly and never cleared; throwIfReadOnly checks it in most setters
		/// and in LoadXml.
		/// </summary>
		private bool _isReadOnly;
		private ChangedEventHandler _changed;
		/// <summary>
		/// Created once and reused, so the same delegate instance that was added on Add can be
		/// removed on Remove.
		/// </summary>
		private ChangedEventHandler _bubbleHandler;
		private bool _disposing;
		private string _id;
		private LicenseValuesDictionary _metaValues;
		/// <summary>
		/// Full path, or an "isolated:"-prefixed name, of the last successful load or save.
		/// Save(null) writes back here, and ResetState sets it to null.
		/// </summary>
		internal string _location;
		/// <summary>
		/// Physical path behind the isolated-storage stream, read by reflection; null when that
		/// read fails. Save uses it to clear file attributes before overwriting.
		/// </summary>
		private string _isfLocation;
		/// <summary>
		/// Id from the "fileId" attribute, or computed during a release-mode write. Zero means
		/// none, and Load then reports LocationState.Unknown.
		/// </summary>
		private ulong _fileId;
		private string _originalLocation;
		private string _suggestedSaveLocation;
		private SaveLocations _saveTo;
		private SecureLicenseCollection _licenses;
		private LocationState _locationState;
		private int _releaseVersion;
		private LicenseResourceCollection _resources;
		private LocationDispositions _disposition;
		private SuperFormTheme _superFormTheme;
		private SecureLicense _templateLicense;
		private LicenseValuesDictionary _editorState = new LicenseValuesDictionary();
		private bool _autoIncrementReleaseVersion = true;

		/// <summary>
		/// Subscribes to the three collections so every add or remove raises this file's Changed
		/// event. For licenses and resources, it also hooks the element's own events.
		/// </summary>
		public LicenseFile()
		{
			_licenses = new SecureLicenseCollection( this );
			_licenses.Changed += new CollectionEventHandler (_Licenses_Changed);
			_metaValues = new LicenseValuesDictionary();
			_metaValues.Changed += new CollectionEventHandler (_MetaValues_Changed);
			_resources = new LicenseResourceCollection();
			_resources.Changed += new CollectionEventHandler (_Resources_Changed);

		}

		private void _Resources_Changed (object sender, ErrorArgs e)
		{
			OnChanged(sender, "Resources", e.Action, e.Element);
			hookChildHandlers(e);
		}
		private void _Licenses_Changed(object sender, ErrorArgs e)
		{
			OnChanged(sender, "Licenses", e.Action, e.Element);
			hookChildHandlers(e);
		}
		/// <summary>
		/// On Add, the element's Changed event is routed to _Bubble_Changed; on Remove, it is
		/// unhooked. Elements must implement IChange, because the as-cast yields null otherwise.
		/// Other actions are ignored.
		/// </summary>
		private void hookChildHandlers (ErrorArgs e)
		{
			IChange ele = e.Element as IChange;
			if (e.Action == CollectionChangeAction.Add)
			{
				if (_bubbleHandler == null)
					_bubbleHandler = new ChangedEventHandler(_Bubble_Changed);
				ele.Changed += _bubbleHandler;
			}
			else if (e.Action == CollectionChangeAction.Remove)
				ele.Changed -= _bubbleHandler;
		}
		/// <summary>
		/// Pushes the child that raised the event, then forwards the same args, so listeners see
		/// the path from the source up to this file.
		/// </summary>
		private void _Bubble_Changed(object sender, ChangedArgs e)
		{
			e.BubbleStack.Push(sender);
			OnChanged(e);
		}

		/// <summary>
		/// Raises Changed for meta value changes, but hooks no child handlers, unlike licenses and
		/// resources.
		/// </summary>
		private void _MetaValues_Changed(object sender, ErrorArgs e)
		{
			OnChanged(sender, "MetaValues", e.Action, e.Element);
		}


		/// <summary>
		/// Any load failure surfaces from the constructor as the SecureLicenseException thrown by
		/// Load.
		/// </summary>
		public LicenseFile( string location ) : this()
		{
			Load( location );
		}

		public LicenseFile( string path, bool isolate ) : this()
		{
			Load( path, isolate );
		}


		/// <summary>
		/// The flag stops re-entrant calls while licenses are being disposed. It is reset
		/// afterwards, so a later Dispose runs the loop again on whatever licenses remain.
		/// </summary>
		public void Dispose()
		{
			if ( _disposing ) return;
			_disposing = true;
			for ( IEnumerator enum1 = _licenses.GetEnumerator(); enum1.MoveNext(); )
				( ( SecureLicense ) enum1.Current ).Dispose();
			_licenses.Clear();
			GC.SuppressFinalize( this );
			_disposing = false;
		}

		#region events

		/// <summary>
		/// Forwards the child's args unchanged, keeping the name and bubble stack it already built.
		/// </summary>
		private void OnChanged(ChangedArgs e)
		{
			if (_changed != null)
				_changed(this, e);
		}
		/// <summary>
		/// For collection changes, the bubble stack starts with the collection that raised the
		/// event.
		/// </summary>
		private void OnChanged(object sender, string propertyName, CollectionChangeAction action, object element)
		{
			if (_changed != null)
			{
				ChangedArgs e = new ChangedArgs(propertyName, this, element, action);
				e.BubbleStack.Push(sender);
				_changed(this, e);
			}
		}
		/// <summary>
		/// For this file's own property changes, the bubble stack starts with the file itself.
		/// </summary>
		private void OnChanged(string propertyName)
		{
			if (_changed != null)
			{
				ChangedArgs e = new ChangedArgs(propertyName, this);
				e.BubbleStack.Push(this);
				_changed(this, e);
			}
		}
		/// <summary>
		/// Reachable only through an IChange cast. lock(this) serialises adds and removes on the
		/// shared delegate field.
		/// </summary>
		event ChangedEventHandler IChange.Changed
		{
			add
			{
				lock(this)
					_changed += value;
			}
			remove
			{
				lock(this)
					_changed -= value;
			}
		}
		#endregion events
		#region properties

		/// <summary>
		/// When it is null, ToXmlString and LoadLicenses fill it with a new GUID in "N" format
		/// without raising Changed.
		/// </summary>
		public string Id
		{
			get
			{
				return this._id;
			}
			set
			{
				throwIfReadOnly();
				if (_id != value)
				{
					_id = value;
					OnChanged("Id");
				}
			}
		}
		/// <summary>
		/// Tests the Embedded bit. DisplayLocation compares for equality instead, so a disposition
		/// with extra flags shows the path there.
		/// </summary>
		public bool IsEmbedded
		{
			get
			{
				return (_disposition & LocationDispositions.Embedded) != 0;
			}
		}

		public LicenseValuesDictionary MetaValues
		{
			get { return _metaValues; }
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		public LicenseValuesDictionary EditorState
		{
			get { return _editorState; }
		}

		public string Location
		{
			get { return _location; }
		}
		/// <summary>
		/// Returns the localized "not available" text when no location is known, and the "current
		/// assembly" text for a purely embedded file.
		/// </summary>
		public string DisplayLocation
		{
			get
			{
				if (_location == null)
					return SR.GetString("M_NA");
				else if (_disposition == LocationDispositions.Embedded)
					return SR.GetString("M_CurrentAssembly");
				return _location;
			}
		}
		/// <summary>
		/// Recorded by Save's fallback path when a file already existed at the intended location,
		/// and by SaveOnValid. Persisted as the originalLocation attribute.
		/// </summary>
		public string OriginalLocation
		{
			get { return _originalLocation; }
			set
			{
				if (_originalLocation != value)
				{
					_originalLocation = value;
					OnChanged("OriginalLocation");
				}
			}
		}
		public string SuggestedSaveLocation
		{
			get { return _suggestedSaveLocation; }
			set
			{
				if (_suggestedSaveLocation != value)
				{
					_suggestedSaveLocation = value;
					OnChanged("SuggestedSaveLocation");
				}
			}
		}
		public SaveLocations SaveTo
		{
			get { return _saveTo; }
			set
			{
				throwIfReadOnly();
				if (_saveTo != value)
				{
					_saveTo = value;
					OnChanged("SaveTo");
				}
			}
		}
		public SecureLicenseCollection Licenses
		{
			get { return _licenses; }
		}

		/// <summary>
		/// Computed by Load(Stream) from the file-id comparison, and forced to Unaltered by
		/// SaveOnValid.
		/// </summary>
		public LocationState LocationState
		{
			get
			{
				return _locationState;
			}
		}

		/// <summary>
		/// Written to XML only when non-zero; a missing attribute reads back as 0.
		/// </summary>
		public int ReleaseVersion
		{
			get
			{
				return _releaseVersion;
			}
			set
			{
				throwIfReadOnly();
				if (_releaseVersion != value)
				{
					_releaseVersion = value;
					OnChanged("ReleaseVersion");
				}
			}
		}

		/// <summary>
		/// Persisted only when false. On load, any attribute value other than "false", including a
		/// missing one, yields true.
		/// </summary>
		public bool AutoIncrementReleaseVersion
		{
			get
			{
				return _autoIncrementReleaseVersion;
			}
			set
			{
				throwIfReadOnly();
				if (_autoIncrementReleaseVersion != value)
				{
					_autoIncrementReleaseVersion = value;
					OnChanged("AutoIncrementReleaseVersion");
				}
			}
		}

		public LicenseResourceCollection Resources
		{
			get { return _resources; }
		}


		public LocationDispositions Disposition
		{
			get { return _disposition; }
		}

		/// <summary>
		/// The getter creates a default theme when none exists, so it never returns null. That
		/// creation raises no Changed event, and afterwards ToXmlString writes the theme element.
		/// </summary>
		public SuperFormTheme SuperFormTheme
		{
			get
			{
				if (_superFormTheme == null)
					_setSuperFormTheme(null);
				return _superFormTheme;
			}
			set
			{
				throwIfReadOnly();
				if (_superFormTheme != value)
				{
					_setSuperFormTheme(value);
					OnChanged("SuperFormTheme");
				}
			}
		}
		/// <summary>
		/// A null value becomes a theme built from SuperFormTheme.DefaultBaseColor. The old theme
		/// is unhooked with a new delegate for the same method, which delegate equality removes.
		/// </summary>
		private void _setSuperFormTheme(SuperFormTheme value)
		{
			if (value == null)
				value = new SuperFormTheme(SuperFormTheme.DefaultBaseColor);
			if (_superFormTheme != null)
				_superFormTheme.Changed -= new ChangedEventHandler (_superFormTheme_Changed);
			_superFormTheme = value;
			_superFormTheme.Changed += new ChangedEventHandler(_superFormTheme_Changed);
		}
		/// <summary>
		/// Fills in the name when the theme left it null, so listeners can tell which property of
		/// the file changed.
		/// </summary>
		private void _superFormTheme_Changed (object sender, ChangedArgs e)
		{
			e.BubbleStack.Push( sender );
			if (e.Name == null)
				e.Name = "SuperFormTheme";
			OnChanged(e);
		}


		/// <summary>
		/// The old template is unhooked. The new one is marked IsTemplate, owned by this file and
		/// hooked so its changes bubble up. Setting null just detaches.
		/// </summary>
		public SecureLicense TemplateLicense
		{
			get
			{
				return _templateLicense;
			}
			set
			{
				throwIfReadOnly();
				if (_templateLicense != value)
				{
					if (_templateLicense != null)
						((IChange)_templateLicense).Changed -= new ChangedEventHandler(_template_Changed);

					_templateLicense = value;
					if (value != null)
						value.IsTemplate = true;
					if (_templateLicense != null)
					{
						_templateLicense.owningFile = this;
						((IChange)_templateLicense).Changed += new ChangedEventHandler(_template_Changed);
					}
					OnChanged("TemplateLicense");

				}
			}
		}

		private void _template_Changed(object sender, ChangedArgs e)
		{
			e.BubbleStack.Push(sender);
			OnChanged(e);
		}

		#endregion properties

		/// <summary>
		/// One-way; no member clears the flag.
		/// </summary>
		public void MakeReadOnly()
		{
			_isReadOnly = true;
		}

		/// <summary>
		/// The flag is added only when Check confirms the call comes from this assembly; otherwise
		/// nothing happens.
		/// </summary>
		internal void SetAsEmbedded()
		{
			if (Check.CheckCalledByThisAssembly())
				_disposition |= LocationDispositions.Embedded;
		}

		private void throwIfReadOnly()
		{
			if (_isReadOnly)
				throw new SecureLicenseException("E_ReadOnlyObject", new object[] { "LicenseFile" });
		}

        /// <summary>
        /// Always returns a new list, empty when no license allows the component.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        public ICollection GetLicensesForComponent( string e )
		{
			ArrayList list = new ArrayList();
			foreach( SecureLicense l in _licenses )
				if ( l.IsComponentAllowed( e ) )
					list.Add( l );
			return list;
		}

        /// <summary>
        /// Only meta values, licenses, location, save target, release version and disposition are
        /// reset. Resources, theme, template, editor state, _fileId and _originalLocation keep
        /// their values.
        /// </summary>
        public void ResetState()
		{
            _metaValues.Clear();
            _licenses.Clear();
			_location = null;
			_saveTo = SaveLocations.NotSet;
            _releaseVersion = 0;
			_disposition = LocationDispositions.NotSet;
		}
		#region file handing*******************
        /// <summary>
        /// With isolate set, the path is tried in this order: the isolated-storage copy, the mirror
        /// in the shared folder, then the path itself. Failures in the first two are swallowed. For
        /// example, "C:\a\b.lic" tries "isolated:C:\a\b.lic", then
        /// SharedFolder\Mirror\b.{hash}.lic, then C:\a\b.lic.
        /// </summary>
        public void Load( string path, bool isolate )
        {
            if ( path == null ) throw new ArgumentNullException( "fileName" );
            if ( isolate && !path.StartsWith( "isolated:" ) )
            { 
                path = Path.GetFullPath( path );
                if (IsfFileExists(path))
                {
                    try
                    {
                        Load( "isolated:" + path );
                        return;
                    }
                    catch { }
                }
                if (!IsSharedName(path))
                {
                    string location = MakeSharedName(path);
                    if ( File.Exists( location ) )
                    {
                        try
                        {
                            Load( location );
                            return;
                        }
                        catch { }
                    }
                }
            }
            Load( path );
        }
		/// <summary>
		/// The nine-character "isolated:" prefix selects isolated storage, and the rest is hashed
		/// into the storage file name. Every failure is rethrown as E_CouldNotLoadLicenseFile,
		/// keeping the inner severity when the inner exception is a SecureLicenseException.
		/// </summary>
		public void Load( string fileName )
		{
			if(fileName == null)
				throw new ArgumentNullException("fileName");
			try
			{
                if (fileName.StartsWith("isolated:"))
                {
                    IsolatedStorageFileStream stream = null;
                    try
                    {
                        string fnHash = IsfGetFileName(fileName.Substring (9));
                        IsolatedStorageFile isf = GetIsfStore();
                        stream = new IsolatedStorageFileStream(fnHash, FileMode.Open, FileAccess.Read, isf);
                        Load(stream);
                        // The prefix is kept in the location, so a later Save(null) goes back to
                        // isolated storage.
                        _location = fileName;
						_isfLocation = null;
                        try
                        {
							// Reads the stream's private m_FullPath field. If the runtime has no
							// such field, the exception is swallowed and _isfLocation stays null.
							object obj = stream.GetType().InvokeMember( "m_FullPath", BindingFlags.GetField | BindingFlags.NonPublic | BindingFlags.Instance, null, stream, new object[0]);
							string path = obj as string;
                            if (path != null)
								_isfLocation = path;
						}
						catch
						{}
                    }
                    finally
                    {
                        if (stream != null)
                            stream.Close();
                    }
                }
                else
                {
                    FileStream stream = new FileStream(fileName, FileMode.Open, FileAccess.Read);
                    try { Load(stream); }
                    finally { stream.Close(); }
                    // The location is updated only after the stream parsed without throwing.
                    _location = Path.GetFullPath(fileName);
                }
			}
			catch(Exception ex)
			{
				SecureLicenseException slex = ex as SecureLicenseException;
				if (slex != null)
					throw new SecureLicenseException( "E_CouldNotLoadLicenseFile", ex, slex.Severity );
				else
					throw new SecureLicenseException( "E_CouldNotLoadLicenseFile", ex );
			}
		}

		/// <summary>
		/// ResetState runs first, so a parse that throws leaves the file with cleared licenses and
		/// meta values.
		/// </summary>
		public void Load( Stream stream )
		{
			if(stream == null)
				throw new ArgumentNullException("stream");

			ResetState();


			int c = stream.ReadByte();
			// Encrypted layout: the marker byte, a 4-byte BitConverter Int32 holding the
			// ciphertext length, then the ciphertext. WriteToStream produces the same layout.
			if (c == 88)
			{
				byte[] data = new byte[4];
				stream.Read(data, 0, data.Length);
				data = new byte[BitConverter.ToInt32(data, 0)];
				stream.Read(data, 0, data.Length);
				using (SymmetricAlgorithm alg = new RijndaelManaged())
				{
					// The first 16 bytes of EmbeddedImages.imageData12 become the IV, and the next
					// 32 become the key, the same split WriteToStream uses.
					alg.IV = new byte[ 16 ];
					alg.Key = new byte[ 32 ];
					Buffer.BlockCopy( EmbeddedImages.imageData12, 0, alg.IV, 0, alg.IV.Length );
					Buffer.BlockCopy( EmbeddedImages.imageData12, alg.IV.Length, alg.Key, 0, alg.Key.Length );

					data = alg.CreateDecryptor().TransformFinalBlock(data, 0, data.Length);
				}
				XmlTextReader reader = new XmlTextReader (new MemoryStream (data, 0, data.Length, false, false));
				// With no resolver, external DTDs and entities are not fetched while parsing.
				reader.XmlResolver = null;
				LoadXml (reader);
			}
			else
			{
				// Eat characters that are not '<' until we hit one.  Typically it is none.
				while ( c != '<' && c != -1 )
					c = stream.ReadByte();
				// Needs a seekable stream; Seek throws on one that is not.
				stream.Seek(-1, SeekOrigin.Current);	// Rewind past '<'

				XmlTextReader reader = new XmlTextReader( stream );
				reader.XmlResolver = null;
				LoadXml (reader);
			}

			// A file copied or recreated elsewhere gets a different id and is reported Altered. A
			// stream that is not a FileStream yields 0, so a stored non-zero id then also gives
			// Altered.
			ulong fileId = GetFileId( stream );
			if (_fileId != 0)
				_locationState = _fileId == fileId ? LocationState.Unaltered : LocationState.Altered;
			else
				_locationState = LocationState.Unknown;
		}
		#endregion
		#region save

		/// <summary>
		/// With no file name, it writes back to _location. isSaveAs is true when the target equals
		/// the current location, ignoring case.
		/// </summary>
		internal void Save( string fileName, bool useFallback, LicenseSaveType state, bool isReleaseMode )
		{
			bool isSaveAs = false;
			if(fileName == null)
			{
				if(_location != null && _location.Length > 0)
				{
					fileName = _location;
					isSaveAs = true;
				}
				else
					throw new ArgumentNullException("fileName");
			}
			else
				isSaveAs = string.Compare(fileName, _location, true) == 0;


			// Only when rewriting the same isolated file whose physical path is known can its
			// release-mode attributes be reset first.
			bool updateIsLocation = isSaveAs && _isfLocation != null;

            // Any dot counts, including one in a directory: "C:\v1.0\lic" keeps no extension,
            // while "C:\data\lic" becomes "C:\data\lic.lic".
            if (fileName.IndexOf('.') == -1)
                fileName = Path.ChangeExtension(fileName, ".lic");

            if (fileName.StartsWith("isolated:"))
            {
                IsolatedStorageFileStream stream = null;
                try
                {
                    string fnHash = IsfGetFileName(fileName.Substring(9));
                    using (IsolatedStorageFile isf = GetIsfStore())
                    {
                        // Clears the ReadOnly and System attributes left by an earlier release
                        // save, so the file can be opened for writing.
                        if (updateIsLocation && isReleaseMode)
                            System.IO.File.SetAttributes(_isfLocation, FileAttributes.Normal);
                        // Creates the hashed directory that IsfFileExists checks first. The file
                        // itself is stored under its own hash name.
                        isf.CreateDirectory(IsfGetDirectoryName(System.IO.Path.GetDirectoryName(fileName.Substring(9))));
                        // OpenOrCreate does not truncate; WriteToStream trims or overwrites
                        // whatever bytes are left over.
                        stream = new IsolatedStorageFileStream(fnHash, FileMode.OpenOrCreate, FileAccess.Write, isf);
                        WriteToStream(stream, false, isReleaseMode, state);
                        _isfLocation = null;
                        try
                        {
							object obj = stream.GetType().InvokeMember( "m_FullPath", BindingFlags.GetField | BindingFlags.NonPublic | BindingFlags.Instance, null, stream, new object[0]);
							string path = obj as string;
                            if (path != null)
                            {
                                _isfLocation = path;
                                if(isReleaseMode)
                                    System.IO.File.SetAttributes(path, FileAttributes.ReadOnly | FileAttributes.System);
							}
                        }
						catch (Exception ex)
						{
							// Attribute failures are reported only in developer mode; otherwise
							// they are ignored and the save still counts as done.
							ValidationContext ctx = SecureLicenseManager.CurrentContext;
							if (ctx != null && ctx.RequestInfo.DeveloperMode)
								ctx.ReportError("E_CouldNotCompleteSave", this, ex, ErrorSeverity.Low);
						}
					}
                    _location = fileName;
                }
                finally
                {
                    if (stream != null)
                        stream.Close();
                }
            }
            else
            {
                try
                {
                    // Resetting attributes lets an existing read-only or hidden release file be
                    // overwritten. A newly created directory is secured through
                    // Toolbox.SecureDirectory.
                    fileName = System.IO.Path.GetFullPath(fileName);
                    if (System.IO.File.Exists(fileName))
						System.IO.File.SetAttributes(fileName, FileAttributes.Normal);
                    string dir = System.IO.Path.GetDirectoryName(fileName);
                    if(Directory.Exists(dir) == false)
                    {
						Directory.CreateDirectory(dir);
						Toolbox.SecureDirectory(dir);
                    }
					FileStream stream = new FileStream(fileName, FileMode.OpenOrCreate, FileAccess.Write);
                    try
                    {
                        WriteToStream(stream, false, isReleaseMode, state);
                        if (isReleaseMode)
                        {
                            try
                            {
                                Toolbox.SecureDirectory( fileName ); 
                                System.IO.File.SetAttributes(fileName, FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.System);
							}
                            catch (Exception ex)
							{
								ValidationContext ctx = SecureLicenseManager.CurrentContext;
								if (ctx != null && ctx.RequestInfo.DeveloperMode)
									ctx.ReportError("E_CouldNotCompleteSave", this, ex, ErrorSeverity.Low);
							}
                        }
                    }
                    finally
                    {
                        stream.Close();
                    }
                    _location = System.IO.Path.GetFullPath(fileName);
                }
                catch
                {
                    if (useFallback)
                    {
                        if (!IsSharedName(fileName))
                        {
                            try
                            {
								if (File.Exists(fileName))
									_originalLocation = fileName;
								EnsureSharedFolder();
                                Save(MakeSharedName(fileName), false, state, isReleaseMode);
                                return;
                            }
                            catch (Exception ex)
							{
								ValidationContext ctx = SecureLicenseManager.CurrentContext;
								if (ctx != null && ctx.RequestInfo.DeveloperMode)
									ctx.ReportError("E_CouldNotCompleteSave", this, ex, ErrorSeverity.Low);
							}
                        }
						// Records the intended path when a file already exists there, so
						// OriginalLocation still shows it after saving elsewhere.
						if (fileName != null && fileName.Length > 0 && ! fileName.StartsWith("isolated:"))
						{
							if (File.Exists(fileName))
								_originalLocation = fileName;
						}
                        // Not wrapped in a try, so a failure here propagates to the caller.
                        Save("isolated:" + fileName, false, state, isReleaseMode);
                    }
                    else
                        throw;
                }
            }
		}
        
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        public void Save( string fileName, bool useFallback, LicenseSaveType state )
		{
            Save(fileName, useFallback, state, false);
		}

		/// <summary>
		/// Never in release mode, so _fileId is left unchanged.
		/// </summary>
		public void Save( Stream stream, bool plainText)
		{
            WriteToStream(stream, plainText, false, LicenseSaveType.Normal);
        }
        /// <summary>
        /// In release mode, the file id is computed before serialising, so it is written into the
        /// fileId attribute of this same file.
        /// </summary>
        private void WriteToStream(Stream stream, bool plainText, bool isReleaseMode, LicenseSaveType state)
        {
			if (isReleaseMode)
				_fileId = GetFileId( stream );

			string s = ToXmlString(state);

			if( plainText )
			{
				StreamWriter streamWriter = new StreamWriter (stream, new UTF8Encoding (false));
				streamWriter.Write(s);
				streamWriter.Flush();
				// Bytes left from a longer earlier file are removed with SetLength. If the stream
				// refuses, they are overwritten with zeros instead.
				if (stream.Length - stream.Position > 0)
				{	try
					{
						stream.SetLength(stream.Position);
					}
					catch
					{
						byte [] buffer = new byte [stream.Length - stream.Position];
						stream.Write(buffer, 0, buffer.Length);
						streamWriter.Close();
					}
				}
			}
			else
			{
				// Example: 100 bytes of UTF-8 XML pad, with the default PKCS7 and 16-byte blocks,
				// to 112 bytes of ciphertext. The output is 1 + 4 + 112 = 117 bytes.
				stream.WriteByte((byte)88);
				byte[] plaintext = System.Text.Encoding.UTF8.GetBytes(s);
				byte[] b;
				using (SymmetricAlgorithm alg = new RijndaelManaged())
				{
					alg.IV = new byte[ 16 ];
					alg.Key = new byte[ 32 ];
					Buffer.BlockCopy( EmbeddedImages.imageData12, 0, alg.IV, 0, alg.IV.Length );
					Buffer.BlockCopy( EmbeddedImages.imageData12, alg.IV.Length, alg.Key, 0, alg.Key.Length );

					b = alg.CreateEncryptor().TransformFinalBlock(plaintext, 0, plaintext.Length);
				}

				// Zeroes this byte copy of the XML once it is encrypted.
				Array.Clear(plaintext, 0, plaintext.Length);

				byte[] length = BitConverter.GetBytes(b.Length);
				stream.Write(length, 0, length.Length);
				stream.Write(b, 0, b.Length);
				// As in the plain branch, stale trailing bytes are trimmed. When trimming fails,
				// they are overwritten with random bytes.
				if (stream.Length - stream.Position > 0)
				{
					try
					{
						stream.SetLength(stream.Position);
					}
					catch
					{
						byte [] bb = new byte [stream.Length - stream.Position];
						Random r = new Random();
						r.NextBytes(bb);
						stream.Write(bb, 0, bb.Length);
					}
				}
			}
		}

		public void Save(Stream stream)
		{
            Save(stream, false);
        }
        /// <summary>
        /// Only a FileStream, including an IsolatedStorageFileStream, can produce a non-zero id. It
        /// asks the file system through NtFsControlFile and returns fileId[3] on a zero status. Any
        /// other status, a missing handle or any exception gives 0.
        /// </summary>
        private static ulong GetFileId( Stream stream )
		{
			try
			{
				FileStream fs = stream as FileStream;
				if (fs != null)
				{
					// A second pass runs only when the first call returned status 0xC0000011u. It
					// first pads the file, if shorter than 1024 bytes and writable, then retries.
					for (int seq = 0; seq < 2; seq++)
					{
						if (seq == 1)
						{
							long p = stream.Position;
							// For example, a 300-byte file gets 724 random bytes appended. The
							// position is then restored, so the caller's write starts where it
							// would have.
							long tlen = 1024 - stream.Length;
							if (tlen > 0 && stream.CanWrite)
							{
								byte[] b = new byte[tlen];
								Random r = new Random();
								r.NextBytes(b);
								fs.Seek(0, SeekOrigin.End);
								fs.Write(b, 0, b.Length);
								fs.Seek(p, SeekOrigin.Begin);
							}
						}
						fs.Flush();
						byte[] changedFileName = new byte[16];
						byte[] volumeId = new byte[8];
						ulong[] fileId = new ulong[16];
						uint result = 0;
						IntPtr hPtr = IntPtr.Zero;
						IsolatedStorageFileStream isoStream = fs as IsolatedStorageFileStream;
						if (isoStream != null)
						{
							// For isolated storage, the handle comes from the wrapped FileStream
							// in the private m_fs field. If that field is missing, hPtr stays zero
							// and the result stays 0.
							FieldInfo fiFileStream = isoStream.GetType().GetField("m_fs", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.GetField);
							if (fiFileStream != null)
							{
								FileStream iso = fiFileStream.GetValue(isoStream) as FileStream;
								if (iso != null)
									hPtr = iso.Handle;
							}
						}
						else
							hPtr = fs.Handle;

						if (hPtr != IntPtr.Zero)
							result = SafeNativeMethods.NtFsControlFile(hPtr, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, changedFileName, 0x00090073u, volumeId, (uint) volumeId.Length, fileId, (uint) (fileId.Length * sizeof(ulong)));
						if (result != 0xC0000011u)
						{
							if (result == 0)
								return fileId[3];
							return 0;
						}
					}
				}
			}
			catch {}
			return 0;
		}
		#endregion

		#region save as

		public void Save( string fileName )
		{
			Save( fileName, false, LicenseSaveType.Normal );
		}
		/// <summary>
		/// Writes back to the loaded location; throws ArgumentNullException when there is none.
		/// </summary>
		public void Save()
		{
			Save( (string)null );
		}

		public void Save( bool useFallback )
		{
			Save( null, useFallback, LicenseSaveType.Normal );
		}
		#endregion
		#region persistence
		/// <summary>
		/// Removes the serialized product from the server property store. The enterprise property
		/// is tried first when in enterprise mode; otherwise the generated server key is used.
		/// Nothing is thrown when the property is absent.
		/// </summary>
		public void Delete( bool option, bool secondaryOption )
		{
			if ( LicenseHelper.IsEnterprise() && Prirador.Licensing.Helpers.PersistedStorage.IsPropertyExist( LicenseHelper.Server, "PriradorSoftwareEnterpriseLicense" ) )
			{
				Prirador.Licensing.Helpers.PersistedStorage.RemoveProperty( LicenseHelper.Server, "PriradorSoftwareEnterpriseLicense" );
				return;
			}
			if ( !Prirador.Licensing.Helpers.PersistedStorage.IsPropertyExist( LicenseHelper.Server, LicenseHelper.GenerateSPServerKey() ) )
				return;
			Prirador.Licensing.Helpers.PersistedStorage.RemoveProperty( LicenseHelper.Server, LicenseHelper.GenerateSPServerKey() );
		}
		#endregion
		#region misc
		/// <summary>
		/// Hex of the SharedToolbox hash of the full path. Unlike IsfGetFileName, the path is not
		/// lower-cased, so case differences give different directory names.
		/// </summary>
		internal static string IsfGetDirectoryName(string fileName)
		{
			return SharedToolbox.GetHashCode(Path.GetFullPath(fileName )).ToString("X", CultureInfo.InvariantCulture);
		}
		/// <summary>
		/// A null or empty name hashes the empty string. Otherwise, the full, invariant-lower-cased
		/// path is hashed, so names differing only in case map to one storage file.
		/// </summary>
		internal static string IsfGetFileName(string fileName)
		{
			if (fileName == null || fileName.Length == 0)
				return SharedToolbox.GetHashCode("").ToString("X", CultureInfo.InvariantCulture);
			return SharedToolbox.GetHashCode(Path.GetFullPath(fileName.ToLower(CultureInfo.InvariantCulture))).ToString("X", CultureInfo.InvariantCulture);
		}
		/// <summary>
		/// True only when both the hashed directory and the hashed file exist; any exception gives
		/// false.
		/// </summary>
		internal static bool IsfFileExists( string fileName )
		{
			try
			{
				if (IsfDirectoryExists(Path.GetDirectoryName(fileName)) == false)
					return false;
				using (IsolatedStorageFile isf = GetIsfStore())
					return isf.GetFileNames(IsfGetFileName(fileName)).Length > 0;
			}
			catch
			{}
			return false;
		}
		internal static bool IsfDirectoryExists( string fileName )
		{
			try
			{
				using (IsolatedStorageFile isf = GetIsfStore())
					return isf.GetDirectoryNames( IsfGetDirectoryName( fileName ) ).Length > 0;
			}
			catch 
			{}
			return false;
		}
		/// <summary>
		/// Probes the per-assembly store with a cheap listing. If that throws, the per-domain store
		/// is used instead.
		/// </summary>
		internal static IsolatedStorageFile GetIsfStore()
		{
			try
			{
				IsolatedStorageFile isf = IsolatedStorageFile.GetUserStoreForAssembly();
				isf.GetDirectoryNames("*.test");
				return isf;
			}
			catch
			{}
            return IsolatedStorageFile.GetUserStoreForDomain();
		}

		/// <summary>
		/// Example: "C:\Data\app.lic" becomes SharedFolder\Mirror\app.{hex hash of the lower-cased
		/// path}.lic, so files with the same name in different folders get different mirrors.
		/// </summary>
		internal static string MakeSharedName( string filename )
		{
			string name = Path.GetFileNameWithoutExtension( filename );
			return Path.Combine( Config.SharedFolder, String.Format( @"Mirror\{0}.{1:X}.lic", name, filename.ToLower().GetHashCode() ) );
		}

		/// <summary>
		/// Case-insensitive prefix test against SharedFolder\Mirror.
		/// </summary>
		private static bool IsSharedName( string filename )
		{
			string path = Path.Combine( Config.SharedFolder, "Mirror");
			return String.Compare( filename, 0, path, 0, path.Length, true) == 0;
		}

		private static void EnsureSharedFolder()
		{
			string dir = Path.Combine( Config.SharedFolder, "Mirror" );
			if (!Directory.Exists(dir))
				Directory.CreateDirectory(dir);
		}
		#endregion
		#region ICloneable Members

		/// <summary>
		/// Licenses and the theme are deep-copied by XML round trips. Resources are the same
		/// objects added to a new collection, and meta values are copied as strings. Id, release
		/// version, template, editor state and file id are not copied.
		/// </summary>
		public object Clone()
		{
			LicenseFile clone = new LicenseFile();

			clone._disposition = _disposition;
			clone._location = _location;
			clone._metaValues = new LicenseValuesDictionary();
			clone._saveTo = _saveTo;
			if (_superFormTheme != null)
			{
				using (StringWriter tw = new StringWriter())
				{
					using (XmlTextWriter xtw = new XmlTextWriter(tw))
					{
						_superFormTheme.WriteToXml(xtw, LicenseSaveType.Normal);
						using (XmlTextReader xtr = new XmlTextReader(tw.ToString(), XmlNodeType.Document, null))
						{
							clone._superFormTheme = new SuperFormTheme();
							clone._superFormTheme.ReadFromXml(xtr);
						}
					}
				}
			}

			if (_resources != null)
			{
				clone._resources = new LicenseResourceCollection();
				foreach (LicenseResource r in _resources)
					clone._resources.Add(r);
			}

			foreach (DictionaryEntry entry in _metaValues)
				clone._metaValues.Add(entry.Key as string, entry.Value as string);
			foreach (SecureLicense legacyLic in _licenses)
			{
				SecureLicense sl = new SecureLicense ();
				sl.LoadFromXmlString(legacyLic.ToXmlString());
				clone.Licenses.Add(sl);
			}
			return clone;
		}

		#endregion

		#region ML

		public void FromXmlString(string xml)
		{
			// Parsed as a fragment, so the string may be a Licenses element or a single License
			// element.
			XmlTextReader reader = new XmlTextReader(xml, XmlNodeType.Element, null);
			reader.XmlResolver = null;
			LoadXml(reader);
			reader.Close();
		}
		/// <summary>
		/// Accepts three roots: a Product element wrapping Licenses (as SerializeProduct writes), a
		/// Licenses element, or a single License. Any other root leaves the collections empty.
		/// </summary>
		private void LoadXml(XmlReader reader)
		{
			_licenses.Clear();
			_metaValues.Clear();
			_resources.Clear();
			if (_superFormTheme != null)
			{
				_superFormTheme.Changed -= new ChangedEventHandler(_Bubble_Changed);
				_superFormTheme = null;
			}
			throwIfReadOnly();
			reader.MoveToContent();
			if (reader.EOF) return;
			if (reader.Name == "Product")
			{
				while (reader.Read())
				{
					reader.MoveToContent();
					if (reader.Name == "Licenses")
					{
						LoadLicenses(reader);
						return;
					}
				}
				return;
			}
			else
			{
				if (reader.Name == "License")
				{
					SecureLicense l = new SecureLicense();
					l.ReadFromXml(reader, null);
					_licenses.Add(l);
				}
				else if (reader.Name == "Licenses")
					LoadLicenses(reader);
			}
		}

		private void LoadLicenses( XmlReader xmlReader )
		{
			// A missing id gets a new GUID, so every loaded file has an id.
			_id = xmlReader.GetAttribute( "id" );
			if (_id == null)
				_id = Guid.NewGuid().ToString("N");
			string s = xmlReader.GetAttribute( "saveTo" );
			if (s != null)
				_saveTo = (SaveLocations) Toolbox.FastParseInt32(s);
			else
				_saveTo = SaveLocations.NotSet;
			s = xmlReader.GetAttribute( "fileId" );
			// Decoded with the same argument 9 that ToXmlString passes to ByteToString when
			// writing this attribute.
			if (s != null)
				_fileId = BitConverter.ToUInt64(SharedToolbox.StringToByte(s, null, 9), 0);
			else
				_fileId = 0;
			s = xmlReader.GetAttribute( "release" );
			if (s != null)
				_releaseVersion = Toolbox.FastParseInt32(s);
			else
				_releaseVersion = 0;

			_autoIncrementReleaseVersion = xmlReader.GetAttribute("autoIncrementReleaseVersion") != "false";
			_originalLocation = xmlReader.GetAttribute( "originalLocation" );
			_suggestedSaveLocation = xmlReader.GetAttribute( "suggestedSaveLocation" );
			// Moves past the Licenses start tag; the loop then reads child elements until it meets
			// an end tag.
			xmlReader.Read();
			while ( !xmlReader.EOF )
			{
				xmlReader.MoveToContent();
				if ( xmlReader.IsStartElement() )
				{
					switch ( xmlReader.Name )
					{
						case "License"      :
							SecureLicense license = new SecureLicense();
							license.owningFile = this;
							license.ReadFromXml( xmlReader, null);
							_licenses.Add( license );
							break;
						case "MetaValues":
							_metaValues.ReadFromXml(xmlReader);
							break;
						case "EditorState":
							_editorState.ReadFromXml(xmlReader);
							break;
						case "Resources":
							_resources.ReadFromXml( xmlReader );
							break;
						case "Theme":
							SuperFormTheme tt = new SuperFormTheme();
							tt.ReadFromXml(xmlReader);
							// An empty theme is dropped, so the SuperFormTheme getter later
							// supplies the default.
							if (!tt.HasContent())
								break;
							_superFormTheme = tt;
							_superFormTheme.Changed += new ChangedEventHandler(_Bubble_Changed);
							break;
						case "Template":
							// Steps inside Template; only a License child is read, and anything
							// else ends this case.
							xmlReader.Read();
							if (!xmlReader.IsStartElement("License"))
								break;
							SecureLicense templateLicense = new SecureLicense();
							templateLicense.owningFile = this;
							templateLicense.ReadFromXml(xmlReader, new byte[32]);
							// Assigned to the field directly, bypassing the TemplateLicense
							// setter's read-only check and change events.
							_templateLicense = templateLicense;
							_templateLicense.owningFile = this;
							break;
						default               :
							xmlReader.Skip();               break;
					}
				}
				else
				{
					xmlReader.Read();
					return;
				}
			}
		}
		#endregion
		#region HTTP handler
		/// <summary>
		/// Sends the license by HTTP response.
		/// Requires .Response.BufferOutput = true.  So make sure RESPONSE is not cleared after you set this
		/// final property, or you will get an exception!
		/// </summary>
		/// <param name="fileName">Suggested filename, sent to user agent.</param>
		public void WriteToHttpResponse( string fileName, bool noContentDisposition )
		{
			// Writes the plain SignatureCheck XML, not the encrypted form. The browser check only
			// chooses the content type.
			if (!HttpContext.Current.Response.BufferOutput)
				throw new SecureLicenseException( "E_ResponseMustBeBuffered" );
			System.Web.HttpContext.Current.Response.Clear();
			if (System.Web.HttpContext.Current.Request.Browser.Browser.IndexOf("MSIE") > -1)
				System.Web.HttpContext.Current.Response.ContentType = "application/ms-download";
			else
				System.Web.HttpContext.Current.Response.ContentType = "application/octet-stream";
			if (!noContentDisposition)
				System.Web.HttpContext.Current.Response.AppendHeader("Content-disposition",
					String.Format(CultureInfo.InvariantCulture, "attachment;fileName=\"{0}\"", fileName));
			System.Web.HttpContext.Current.Response.Write( ToXmlString() );
		}

		/// <summary>
		/// Sends the license by HTTP response.
		/// Requires .Response.BufferOutput = true.  So make sure RESPONSE is not cleared after you set this
		/// final property, or you will get an exception!
		/// </summary>
		/// <param name="fileName">Suggested filename, sent to user agent.</param>
		public void DownloadAs( string fileName )
		{
			WriteToHttpResponse( fileName, false );
		}
		/// <summary>
		/// Sends the license by HTTP response.
		/// Requires .Response.BufferOutput = true.  So make sure RESPONSE is not cleared after you set this
		/// final property, or you will get an exception!
		/// </summary>
		public void Download()
		{
			// Falls back to "License.lic" when the file has no location.
			WriteToHttpResponse((this.Location == null || this.Location.Length == 0) ? "License.lic" : Path.GetFileName( this.Location ), false );
		}
		#endregion HTTP handler
		#region Runtime Files

		/// <summary>
		/// Runs under SecureLicenseManager.SyncRoot. It ensures each license is encrypted, keeps
		/// the first known location as the original, and stores the serialized product on the
		/// server under the enterprise property or the generated key. Failures are added to the
		/// context, not thrown, and LocationState becomes Unaltered either way.
		/// </summary>
		internal void SaveOnValid( ValidationContext context, bool isReleaseMode )
		{
				lock( SecureLicenseManager.SyncRoot )
				{
				foreach( SecureLicense l in _licenses )
					context.EnsureEncryption( l );
				if (_originalLocation == null)
					_originalLocation = _location;

				if ( LicenseHelper.Server != null )
				{
                    try
                    {
						if (LicenseHelper.IsEnterprise())
							Prirador.Licensing.Helpers.PersistedStorage.CreateOrUpdateProperty( LicenseHelper.Server,
								"PriradorSoftwareEnterpriseLicense", SerializeProduct() );
						else 
							Prirador.Licensing.Helpers.PersistedStorage.CreateOrUpdateProperty( LicenseHelper.Server,
								LicenseHelper.GenerateSPServerKey(), SerializeProduct() );
					}
                    catch (Exception ex)
                    {
						LicenseHelper.AddError("CreateOrUpdateProperty: " + ex.ToString(), context, true );
					}
				}
				else
					LicenseHelper.AddError("VLM Errors: Registration - Target server equals null", context, true );
				_locationState = LocationState.Unaltered;
			}
		}

		#endregion Runtime Files

		#region XML

		public string ToXmlString()
		{
			// The state affects only the theme and resources; licenses are always written as
			// Normal.
			return ToXmlString( LicenseSaveType.SignatureCheck );
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
        public string ToXmlString(LicenseSaveType state)
        {
            using (MemoryStream tw = new MemoryStream(1024))
            {
                XmlTextWriter writer = new XmlTextWriter(tw, new UTF8Encoding(false));
                writer.Indentation = 1;
                writer.IndentChar = '\t';
                writer.Formatting = Formatting.Indented;
				writer.WriteStartElement( "Licenses" );
				// Assigns a missing id during serialisation, without raising Changed.
				if (_id == null)
					_id = Guid.NewGuid().ToString("N");
				writer.WriteAttributeString("id", this._id.ToString());
				if (_saveTo != SaveLocations.NotSet)
					writer.WriteAttributeString("saveTo", ((int)_saveTo).ToString() );
				if (_releaseVersion != 0)
					writer.WriteAttributeString("release", _releaseVersion.ToString() );
				if (_autoIncrementReleaseVersion == false)
					writer.WriteAttributeString("autoIncrementReleaseVersion", "false" );
				if (_fileId != 0)
					writer.WriteAttributeString("fileId", SharedToolbox.ByteToString( BitConverter.GetBytes( _fileId ), null, 9, 0, sizeof(ulong), true ));
				if ( _originalLocation != null )
					writer.WriteAttributeString("originalLocation", _originalLocation);
				if (_suggestedSaveLocation != null)
					writer.WriteAttributeString("suggestedSaveLocation", _suggestedSaveLocation);

				// A license that cannot write itself stops the whole serialisation with
				// E_CannotSaveLicenseInvalid.
				foreach (SecureLicense license in _licenses)
					if (!license.WriteToXml(writer, LicenseSaveType.Normal, null))
						throw new SecureLicenseException("E_CannotSaveLicenseInvalid", (Exception) null, ErrorSeverity.Normal, new object[] { license });

				_metaValues.WriteToXml( writer, "MetaValues" );
				_editorState.WriteToXml( writer, "EditorState" );
				if (_superFormTheme != null)
					_superFormTheme.WriteToXml(writer, state);
				_resources.WriteToXml( writer, state );
				if (_templateLicense != null)
				{
					writer.WriteStartElement("Template");
					_templateLicense.WriteToXml( writer, LicenseSaveType.Normal, null );
				}
                // Close completes any still-open elements. ToArray still works on the closed
                // MemoryStream.
                writer.Close();
				return Encoding.UTF8.GetString(tw.ToArray());
            }
        }

		/// <summary>
		/// Produces the same content as ToXmlString, always in Normal state, with an XML
		/// declaration and a Product wrapper. LoadXml recognises that wrapper when reading it back.
		/// </summary>
		private string SerializeProduct()
		{
            using (MemoryStream tw = new MemoryStream(1024))
            {
                XmlTextWriter writer = new XmlTextWriter(tw, new UTF8Encoding(false));
                writer.WriteStartDocument();
                writer.Indentation = 1;
                writer.IndentChar = '\t';
                writer.Formatting = Formatting.Indented;
				writer.WriteStartElement( "Product" );
				writer.WriteStartElement( "Licenses" );
				if (_id == null)
					_id = Guid.NewGuid().ToString("N");
				writer.WriteAttributeString("id", this._id.ToString());
				if (_saveTo != SaveLocations.NotSet)
					writer.WriteAttributeString("saveTo", ((int)_saveTo).ToString() );
				if (_releaseVersion != 0)
					writer.WriteAttributeString("release", _releaseVersion.ToString() );
				if (_autoIncrementReleaseVersion == false)
					writer.WriteAttributeString("autoIncrementReleaseVersion", "false" );
				if (_fileId != 0)
					writer.WriteAttributeString("fileId", SharedToolbox.ByteToString( BitConverter.GetBytes( _fileId ), null, 9, 0, sizeof(ulong), true ));
				if ( _originalLocation != null )
					writer.WriteAttributeString("originalLocation", _originalLocation);
				if (_suggestedSaveLocation != null)
					writer.WriteAttributeString("suggestedSaveLocation", _suggestedSaveLocation);

				foreach (SecureLicense license in _licenses)
					if (!license.WriteToXml(writer, LicenseSaveType.Normal, null))
						throw new SecureLicenseException("E_CannotSaveLicenseInvalid", (Exception) null, ErrorSeverity.Normal, new object[] { license });

				_metaValues.WriteToXml( writer, "MetaValues" );
				_editorState.WriteToXml( writer, "EditorState" );
				if (_superFormTheme != null)
					_superFormTheme.WriteToXml(writer, LicenseSaveType.Normal);
				_resources.WriteToXml( writer, LicenseSaveType.Normal );
				if (_templateLicense != null)
				{
					writer.WriteStartElement("Template");
					_templateLicense.WriteToXml( writer, LicenseSaveType.Normal, null );
					writer.WriteEndElement();
				}
                writer.Close();
				return Encoding.UTF8.GetString(tw.ToArray());
            }
		}
		#endregion
	}
}
