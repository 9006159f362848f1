/*
 * Keeps a set of licenses plus their file-level settings, metadata, resources, theme and template,
 * and moves them between memory, disk, isolated storage, a mirror folder, an HTTP response and a
 * server-side property store. Loading resets the object, detects whether the stream holds an
 * encrypted payload or plain XML, then parses it through good_load and load_licenses_nodes. Saving
 * builds XML through ToXml and writes it either plain or Rijndael-encrypted. When a write fails it
 * can fall back to a mirror path and then to isolated storage. Child collections, the theme and
 * the template license feed their change events into the Changed event, and each hop pushes its
 * sender onto the event's Chain stack.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Web;
using System.Collections;
using System.Security.Cryptography;
using System.ComponentModel;
using System.Globalization;
using System.IO.IsolatedStorage;
using System.Reflection;
using System.Runtime.InteropServices;

namespace ZaltaVex.Licensing.v3 {

	/// <summary>Represents a file that contains one or more licenses.</summary>
	[ComVisible(true)]
	[Serializable]
	internal sealed class LicenseFile : IDisposable, ICloneable, IChange {
		/// <summary>
		/// Set only by MakeReadOnly and never cleared; once true, every setter that calls
		/// check_read_only throws instead of changing state.
		/// </summary>
		bool _isReadOnly;
	
		/// <summary>
		/// Guard for mutators. OriginalLocation and SuggestedSaveLocation do not call it, so those
		/// two stay writable after MakeReadOnly.
		/// </summary>
		private void check_read_only() {
			if (_isReadOnly) throw new SecureLicenseException("E_ReadOnlyObject", "LicenseFile");
		}		
		
		/// <summary>
		/// Explicit interface event. Adding and removing handlers lock on this instance so that
		/// concurrent subscribers do not lose each other's delegates.
		/// </summary>
		event LicenseChangedHandler IChange.Changed {
			add { lock(this) _changed += value; }
			remove { lock(this) _changed -= value; }
		}

		/// <summary>
		/// Backing delegate for IChange.Changed; a null value means there are no subscribers, and
		/// every FireChange overload then returns without building arguments.
		/// </summary>
		LicenseChangedHandler _changed;
		/// <summary>
		/// A single delegate instance is shared by all bubbled children, so that Remove in
		/// bubble_change detaches exactly the delegate that Add attached.
		/// </summary>
		LicenseChangedHandler _bubbleHandler;
		/// <summary>
		/// Serialized as the EditorState element and read back on load, but not cleared by Reset or
		/// good_load.
		/// </summary>
		LicenseValuesDictionary _editorState = new LicenseValuesDictionary();
		/// <summary>
		/// Re-entrancy flag. It is true only while Dispose runs, so a nested Dispose call made from
		/// a license's own Dispose returns at once.
		/// </summary>
		bool _disposing;
		bool _autoIncrementReleaseVersion = true;

		/// <summary>
		/// Forwards an already-built argument object unchanged; callers that relay a child's event
		/// push their own hop onto Chain first.
		/// </summary>
		private void FireChange(ChangeEventArgs info) {
			if (_changed != null) _changed(this, info);
		}
		/// <summary>
		/// Used for collection changes: the collection that raised the change becomes the first
		/// entry on the Chain stack, with this file as the event sender.
		/// </summary>
		private void FireChange(object sender, string prop, object element, CollectionChangeAction action) {
			if (_changed == null) return;
			ChangeEventArgs info = new ChangeEventArgs(prop, this, element, action);
			info.Chain.Push(sender);
			_changed(this, info);
		}

		/// <summary>
		/// Used for this object's own property changes, so the Chain starts with this file itself.
		/// </summary>
		private void FireChange(string prop) {
			if (_changed == null) return;
			ChangeEventArgs info = new ChangeEventArgs(prop, this);
			info.Chain.Push(this);
			_changed(this, info);
		}
        
		/// <summary>Creates a new, empty license file.</summary>
		public LicenseFile() {
			// Each collection is created and hooked here, before any load, so that items added
			// during a later load raise Changed events.
			_licenses = new SecureLicenseCollection(this);
			_licenses.Changed += new CollectionChangedHandler(licenses_Changed);
			_metaValues = new LicenseValuesDictionary();
			_metaValues.Changed += new CollectionChangedHandler(metaValues_Changed);
			this._resources = new LicenseResourceCollection();
			this._resources.Changed += new CollectionChangedHandler(resources_Changed);
		}

		/// <summary>
		/// Raises the collection-level change and then subscribes to, or unsubscribes from, the
		/// resource itself so that its later edits bubble up.
		/// </summary>
		private void resources_Changed(object sender, CollectionChangeArgs e) {
			FireChange(sender, "Resources", e.Element, e.Action);
			this.bubble_change(e);
		}
		private void licenses_Changed(object sender, CollectionChangeArgs e) {
			FireChange(sender, "Licenses", e.Element, e.Action);
			this.bubble_change(e);
		}
		/// <summary>
		/// Add attaches _bubbleHandler to the new element's Changed event and Remove detaches it;
		/// any other action, such as a clear, leaves subscriptions as they are.
		/// </summary>
		private void bubble_change(CollectionChangeArgs e) {
			IChange changeable = e.Element as IChange;
			
			if (e.Action == CollectionChangeAction.Add) {
				// Created lazily on the first Add and reused afterwards, so the instance passed to
				// -= matches the one passed to +=.
				if (_bubbleHandler == null) _bubbleHandler = new LicenseChangedHandler(bubbleHandler_Changed);
				changeable.Changed += _bubbleHandler;
			} else if (e.Action == CollectionChangeAction.Remove) {
				changeable.Changed -= _bubbleHandler;
			}
		}
		
		/// <summary>
		/// Relays a child's event: the child is pushed onto Chain, so a listener can walk from this
		/// file down to the object that changed.
		/// </summary>
		private void bubbleHandler_Changed(object sender, ChangeEventArgs e) {
			e.Chain.Push(sender);
			this.FireChange(e);
		}
	
		/// <summary>
		/// Meta values are plain entries, so unlike licenses and resources nothing is bubbled from
		/// the entries themselves.
		/// </summary>
		private void metaValues_Changed(object sender, CollectionChangeArgs e) {
			FireChange(sender, "MetaValues", e.Element, e.Action);
		}
	
		/// <summary>Creates a new license file and loads the specified path.</summary>
		/// <param name="location">The path of the license file to load.</param>
		public LicenseFile(string location) : this() { LoadFile(location); }

		/// <summary>Creates a new license file and loads the specified path.</summary>
		/// <param name="location">The path of the license file to load.</param>
		/// <param name="mirrorIfReadOnly">If true, a mirrored copy of the file is looked up first.</param>
		public LicenseFile(string location, bool mirrorIfReadOnly) : this() { Load(location, mirrorIfReadOnly); }

		/// <summary>Releases memory used by the license file.</summary>
		public void Dispose() {
			// Returns at once for a call made while disposal is already in progress.
			if (_disposing) return;
			_disposing = true;
			// Every license is disposed before the collection is emptied, so that no license is
			// dropped without its own Dispose.
			foreach (SecureLicense license in _licenses) license.Dispose();
			_licenses.Clear();
			GC.SuppressFinalize(this);
			_disposing = false;
		}
		
		/// <summary>Gets or sets a unique, opaque identification for the license file.</summary>
		public string Id {
			get { return this._id; }
			set {
				check_read_only();
				// The event fires only on a real change; assigning the same id twice raises
				// nothing.
				if (this._id != value) {
					this._id = value;
					FireChange("Id");
				}
				
			}
		}

		/// <summary>Gets whether the file was loaded with the current assembly disposition.</summary>
		public bool IsIsolated {
			// A flag test rather than an equality test, so a disposition that combines
			// CurrentAssembly with other flags still counts.
			get { return (this._disposition & LicenseDisposition.CurrentAssembly) != 0; }
		}
		
		/// <summary>Gets values associated with the license file.</summary>
		public LicenseValuesDictionary MetaValues { get { return _metaValues; } }

		/// <summary>
		/// Hidden from editors; holds designer state that ToXml writes and load_licenses_nodes
		/// reads back.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public LicenseValuesDictionary EditorState	{ get { return _editorState; } }

		/// <summary>Gets the location of the loaded license file.</summary>
		public string Location { get { return _location; } }
	
		/// <summary>Gets a friendly description of the license's location.</summary>
		public string DisplayLocation {
			get {
				// A file that was never loaded or saved has no location and shows a localized "not
				// available" label.
				if (this._location == null) return ResourceStrings.GetResource("M_NA");
				// Exact equality: only a disposition of CurrentAssembly alone shows the assembly
				// label; combined flags fall through to the raw path.
				if (this._disposition == LicenseDisposition.CurrentAssembly) return ResourceStrings.GetResource("M_CurrentAssembly");
				return _location;
			}
		}
		
		/// <summary>Gets or sets the original location of the file.</summary>
		public string OriginalLocation {
			get { return _originalLocation; }
			set {
				// The comparison is taken before the assignment so the event reflects whether the
				// value actually changed.
				bool changing = this._originalLocation != value;
				_originalLocation = value;
				if (changing) FireChange("OriginalLocation");
			}
		}
		
		/// <summary>Gets or sets the suggested file location of the license when it is saved to disk.</summary>
		public string SuggestedSaveLocation {
			get { return _suggestedSaveLocation; }
			set {
				// Same pattern as OriginalLocation: assign unconditionally, and notify only on a
				// real change.
				bool changing = this._suggestedSaveLocation != value;
				_suggestedSaveLocation = value;
	
				if (changing) FireChange("SuggestedSaveLocation");
			}
		}
		
		/// <summary>Gets or sets the save location of licenses in this file.</summary>
		public LicenseFileKind SaveTo {
			get { return _saveTo; }
			set {
				check_read_only();
				// Validated by check_read_only first, and the event is raised only on change.
				if (_saveTo != value) {
					_saveTo = value;
					FireChange("SaveTo");
				}
				
			}
		}
	
		/// <summary>Gets a collection of licenses that the file contains.</summary>
		public SecureLicenseCollection Licenses { get { return _licenses; } }

		/// <summary>Gets the disk state of the license file.</summary>
		public LocationStatus LocationState { get { return _locationState; } }

		/// <summary>Gets or sets the release verson of all licenses in this file.</summary>
		public int ReleaseVersion {
			get { return _releaseVersion; }
			set {
				check_read_only();
				// Like the other guarded setters, this one throws when the file is read-only and
				// fires only on change.
				if (_releaseVersion != value) {
					_releaseVersion = value;
					FireChange("ReleaseVersion");
				}
				
			}
		}

		/// <summary>Gets or sets whether the <see cref="ReleaseVersion"/> should be incremented when the file is saved.</summary>
		public bool AutoIncrementReleaseVersion {
			get { return _autoIncrementReleaseVersion; }
			set {
				check_read_only();
				// Defaults to true from its field initializer; ToXml writes the attribute only
				// when this is false.
				if (_autoIncrementReleaseVersion != value) {
					_autoIncrementReleaseVersion = value;
					FireChange("AutoIncrementReleaseVersion");
				}
			}
		}

		/// <summary>Gets a collection of binary resources found in the file.</summary>
		public LicenseResourceCollection Resources { get { return this._resources; } }

		/// <summary>Gets a value indicating any side-effects the license file was loaded with.</summary>
		public LicenseDisposition Disposition { get { return this._disposition; } }
		
		/// <summary>Gets the theme that applies to super forms using this file's licenses.</summary>
		public SuperFormTheme FormTheme {
			get {
				// Lazy default. The first read installs a theme built from the default base color,
				// and ToXml then writes that theme because the field is no longer null.
				if (this._superFormTheme == null) change_theme(null);
				return _superFormTheme;
			}
			set {
				check_read_only();
				// Reference comparison. Passing null when a theme exists goes through
				// change_theme, which installs a new default theme rather than clearing it.
				if (_superFormTheme != value) {
					change_theme(value);
					FireChange("SuperFormTheme");
				}
			}
		}
	
		private SuperFormTheme _superFormTheme;
		
		/// <summary>
		/// Swaps the theme and moves the subscription: the old theme is unhooked before the new one
		/// is hooked, so only the current theme can raise events here.
		/// </summary>
		private void change_theme(SuperFormTheme themeObject) {
			// Null is never stored; it is replaced with a fresh theme built from DefaultBaseColor.
			if (themeObject == null) themeObject = new SuperFormTheme(ZaltaVex.Licensing.v3.SuperFormTheme.DefaultBaseColor);
			if (this._superFormTheme != null)
				this._superFormTheme.Changed -= new LicenseChangedHandler(this.SuperFormTheme_Changed);
			_superFormTheme = themeObject;
			this._superFormTheme.Changed += new LicenseChangedHandler(this.SuperFormTheme_Changed);
		}
		
		/// <summary>
		/// Relays theme edits. The theme is pushed onto Chain, and a missing property name is
		/// filled with "SuperFormTheme" so listeners always see one.
		/// </summary>
		private void SuperFormTheme_Changed(object sender, ChangeEventArgs e) {
			Stack chain = e.Chain;
			chain.Push(sender);
			if (e.Property == null) e.Property = "SuperFormTheme";
			FireChange(e);
		}
		
		LicenseFileKind _saveTo;
		SecureLicenseCollection _licenses;
		string _id;
		LicenseValuesDictionary _metaValues;
		/// <summary>
		/// Internal so that other code in the assembly can read or set the location directly; it
		/// holds a full path or an "isolated:"-prefixed location.
		/// </summary>
		internal string _location;
		LocationStatus _locationState;
		/// <summary>
		/// Physical path behind the isolated-storage stream, read by reflection after a load or
		/// save; it is null when that lookup fails.
		/// </summary>
		string _isfLocation;
		/// <summary>
		/// Identifier stored in the file's fileId attribute. LoadStream compares it with the
		/// identifier of the stream it just read, and zero means none was recorded.
		/// </summary>
		UInt64 _fileId;
		string _originalLocation;
		string _suggestedSaveLocation;
		int _releaseVersion;
		LicenseResourceCollection _resources;
		LicenseDisposition _disposition;
		SecureLicense _templateLicense;
		
		/// <summary>Gets or sets the license used as a template.</summary>
		public SecureLicense TemplateLicense {
			get { return _templateLicense; }
			set {
				check_read_only();
				// Reference comparison; setting the same license again neither rewires handlers
				// nor raises an event.
				if (value != this._templateLicense) {
					SecureLicense oldValue = _templateLicense;
					if (oldValue != null) ((IChange)_templateLicense).Changed -= new LicenseChangedHandler(this.TemplateLicense_Changed);
					_templateLicense = value;
					// The incoming license is flagged and re-parented before it is hooked, so it
					// reports as a template owned by this file from the moment its events start
					// arriving.
					if (value != null) value.IsTemplateLicense = true;
					if (_templateLicense != null) {
						_templateLicense.Parent = this;
						((IChange)_templateLicense).Changed += new LicenseChangedHandler(this.TemplateLicense_Changed);
					}
					FireChange("TemplateLicense");
				}
			}
		}
		
		/// <summary>
		/// Relays a template change in the same way as a bubbled child: the template is pushed onto
		/// Chain and the same argument object is re-raised.
		/// </summary>
		private void TemplateLicense_Changed(object sender, ChangeEventArgs e) {
			Stack chain = e.Chain;
			chain.Push(sender);
			this.FireChange(e);
		}
		
		/// <summary>Makes the license file read-only.</summary>
		/// <remarks>Once a license file has been locked, any attempts to change it will result in <see cref="SecureLicenseException"/> being thrown.</remarks>
		public void MakeReadOnly() { _isReadOnly = true; }

		/// <summary>
		/// Adds the CurrentAssembly flag only when LicenseGuard reports that the caller comes from
		/// the calling assembly; the flag is never removed here except by Reset.
		/// </summary>
		internal void UpdateDisposition() {
			if (LicenseGuard.IsCallerFromCallingAssembly())
				this._disposition |= LicenseDisposition.CurrentAssembly;
		}
		
		/// <summary>Gets all the licenses that satisfy the specified target.</summary>
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public ICollection FindLicenses(string applicationId) {
			// Always returns a new list, empty when no license satisfies applicationId; the
			// licenses themselves are shared, not copied.
			ArrayList licenses = new ArrayList();
			foreach (SecureLicense license in this._licenses) {
				if (!license.SatisfiesTarget(applicationId)) continue;
				licenses.Add(license);
			}
			return licenses;
		}
	
		/// <summary>Clears all data associated with the file, leaving a license file completely empty.</summary>
		public void Reset() {
			// Clears licenses, meta values and location-related fields. Resources, editor state,
			// theme, template, file id and the auto-increment flag are left for good_load or
			// load_licenses_nodes to handle.
			_metaValues.Clear();
			_licenses.Clear();
			_location = null;
			this._saveTo = LicenseFileKind.FromNothing;
			_releaseVersion = 0;
			_disposition = LicenseDisposition.None;
		}
		
		/// <summary>Loads a file specified by its path.</summary>
		/// <param name="location">The path of the file to load. It may be a local file path, file share, or isolated storage location.</param>
		/// <param name="mirrorIfReadOnly">If true, copies of the file in isolated storage or the mirror folder are tried first.</param>
		/// <exception cref="ArgumentNullException"></exception>
		/// <exception cref="SecureLicenseException"></exception>
		public void Load(string location, bool mirrorIfReadOnly) {
			// The same null check appears in LoadFile; it is repeated here because the path is
			// used before LoadFile is reached.
			if (location == null) throw new ArgumentNullException("fileName");
			// The lookup order is the isolated copy, then the mirror copy, then the given path. An
			// explicit "isolated:" location skips the first two steps.
			if (mirrorIfReadOnly && !location.StartsWith("isolated:")) {
				location = Path.GetFullPath(location);
				// Any failure while loading the isolated copy is swallowed so that the mirror and
				// original paths still get their turn.
				if (IsolatedFileExists(location)) {
					try {
						LoadFile("isolated:" + location);
						return;
					} catch {}
				}
				// A path that already lies inside the mirror folder is not mirrored again; it is
				// loaded directly below.
				if (!IsInMirror(location)) {
					string mirror = GetMirrorPath(location);
					if (File.Exists(mirror)) {
						try {
							LoadFile(mirror);
							return;
						} catch {}
					}
				}
			}
			// Reached when mirroring is off or both alternatives failed or were absent; errors
			// from this load propagate to the caller.
			LoadFile(location);
		}
		
		/// <summary>Loads a file specified by its path.</summary>
		/// <param name="location">The path of the file to load. It may be a local file path, file share, or isolated storage location.</param>
		/// <exception cref="ArgumentNullException"></exception>
		/// <exception cref="SecureLicenseException"></exception>
		public void LoadFile(string location) {
			if (location == null) throw new ArgumentNullException("fileName");
			try {
				// The nine characters of the "isolated:" prefix are stripped below, and the rest
				// is hashed into a store file name by GetIsolatedName.
				if (location.StartsWith("isolated:")) {
					IsolatedStorageFileStream stream = null;
					try {
						// For example, "isolated:C:\App\Key.lic" becomes the CRC32 hex of the
						// lowercased full path "c:\app\key.lic".
						string name = GetIsolatedName(location.Substring(9));
						IsolatedStorageFile store = GetIsolatedStore();
						stream = new IsolatedStorageFileStream(name, FileMode.Open, FileAccess.Read, store);
						LoadStream(stream);
						this._location = location;
						_isfLocation = null;
						try {
							// Reads a non-public field of the stream through reflection to learn
							// the backing disk path; any failure leaves _isfLocation null and is
							// ignored.
							string tst = stream.GetType().InvokeMember("m_FullPath", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.GetField, null, stream, new object[0]) as string;
							if (tst != null) _isfLocation = tst;
						} catch {}
					} finally {
						if (stream != null) stream.Close();
					}
				} else {
					FileStream stream = new FileStream(location, FileMode.Open, FileAccess.Read);
					try {
						LoadStream(stream);
					} finally {
						stream.Close();
					}
					// Set only after a successful parse, so a failed load leaves no location.
					this._location = Path.GetFullPath(location);
				}
			} catch (Exception e) {
				// Every failure is rethrown as E_CouldNotLoadLicenseFile with the original
				// exception inside; when the original is already a SecureLicenseException, its
				// severity is kept.
				SecureLicenseException sle = e as SecureLicenseException;
				if (sle == null) throw new SecureLicenseException("E_CouldNotLoadLicenseFile", e);
				throw new SecureLicenseException("E_CouldNotLoadLicenseFile", e, sle.Severity);
			}
		}

		/// <summary>Loads a file from the specified stream.</summary>
		/// <param name="stream">The Stream to read from.</param>
		/// <remarks>The stream is maintained open afterwards, and the caller is responsible for closing it if necessary.</remarks>
		/// <exception cref="ArgumentNullException"></exception>
		/// <exception cref="SecureLicenseException"></exception>
		public void LoadStream(Stream stream) {
			if (stream == null) throw new ArgumentNullException("stream");
			
			// Reset runs first, so even a failed parse leaves the object cleared rather than
			// holding stale licenses.
			this.Reset();
			int b = stream.ReadByte();
			XmlTextReader fileReader;
			// The first byte chooses the format. The value 88 marks the encrypted layout written
			// by save; anything else is treated as plain XML, possibly preceded by junk bytes.
			if (b != 88) {
				// Is not encrypted
				while (b != 60 && b != -1)
					b = stream.ReadByte();
				// The scan above consumes the byte it stops on, so the stream steps back one byte
				// and the XML reader starts at that byte.
				stream.Seek(-1, SeekOrigin.Current);
				fileReader = new XmlTextReader(stream);
			} else {
				// Encrypted
				byte[] lengthData = new byte[4];
				// Encrypted layout: a four-byte length in BitConverter order, then that many
				// ciphertext bytes, matching what save writes after the marker byte.
				stream.Read(lengthData, 0, lengthData.Length);
				int length = BitConverter.ToInt32(lengthData, 0);
				byte[] encrypted = new byte[length];
				stream.Read(encrypted, 0, encrypted.Length);
				using (Rijndael r = new RijndaelManaged()) {
					// Bytes 0–15 of the embedded data become the IV and bytes 16–47 the key, the
					// same split save uses to encrypt.
					r.IV = new byte[16]; r.Key = new byte[32];
					Buffer.BlockCopy(ResourceImages.EmbeddedImage12Data, 0, r.IV, 0, r.IV.Length);
					Buffer.BlockCopy(ResourceImages.EmbeddedImage12Data, r.IV.Length, r.Key, 0, r.Key.Length);
					encrypted = r.CreateDecryptor().TransformFinalBlock(encrypted, 0, encrypted.Length);
				}
				
				// The decrypted bytes are wrapped in a read-only MemoryStream.
				fileReader = new XmlTextReader(new MemoryStream(encrypted, 0, encrypted.Length, false, false));
			}
			// A null resolver stops the reader from fetching external DTDs or entities referenced
			// by the file.
			fileReader.XmlResolver = null;
			this.good_load(fileReader);
			// The location state is derived after parsing. A stored id of zero gives Unverified;
			// otherwise the state is Correlated when the id matches this stream and Exists when it
			// does not. A non-file stream yields 0, so it can only reach Unverified or Exists.
			UInt64 fileId = GetFileId(stream);
			if (this._fileId != 0)
				this._locationState = this._fileId == fileId ? LocationStatus.Correlated : LocationStatus.Exists;
			else this._locationState = LocationStatus.Unverified;
		}

		/// <summary>
		/// Central save routine. The path is resolved first, then the file is written either to
		/// disk or to isolated storage. On a disk failure with mirrorIfReadOnly set, it retries at
		/// the mirror path and then in isolated storage. Those retries pass false, so each fallback
		/// is tried once.
		/// </summary>
		internal void SaveInternal(string location, bool mirrorIfReadOnly, SerializationMode level, bool setHiddenAttributes) {
			bool isInCurrentLocation;
			// A supplied location is compared case-insensitively with the current one. That result
			// decides later whether the isolated file's attributes are reset before writing.
			if (location != null) {
				isInCurrentLocation = string.Compare(location, this._location, true) == 0;
			} else if (this._location != null && this._location.Length > 0) {
				location = this._location;
				isInCurrentLocation = true;
			} else {
				throw new ArgumentNullException("fileName");
			}
			// An extension is added only when no dot appears anywhere in the path. "C:\data\key"
			// becomes "C:\data\key.lic", but "C:\my.dir\key" is left unchanged.
			if (location.IndexOf('.') == -1) location = Path.ChangeExtension(location, ".lic");
			if (!location.StartsWith("isolated:")) {
				// Non-isolated storage file
				try {
					location = Path.GetFullPath(location);
					// Attributes are reset to Normal so that a file previously marked read-only,
					// hidden or system can be opened for writing.
					if (File.Exists(location)) {
						File.SetAttributes(location, FileAttributes.Normal);
					}
					string dir = Path.GetDirectoryName(location);
					// A newly created directory is also passed to ConfigValues.GrantFileAccess; an
					// existing directory is not.
					if (!Directory.Exists(dir)) {
						Directory.CreateDirectory(dir);
						ConfigValues.GrantFileAccess(dir);
					}
					// OpenOrCreate does not truncate, so save trims or overwrites any bytes left
					// over from a longer previous file.
					FileStream stream = new FileStream(location, FileMode.OpenOrCreate, FileAccess.Write);
					try {
						// The third argument is the updateFileId flag, so the file id is recorded
						// only on saves that also set hidden attributes.
						save(stream, false, setHiddenAttributes, level);
						if (setHiddenAttributes) {
							try {
								ConfigValues.GrantFileAccess(location);
								// Failure to grant access or set attributes after a successful
								// write is reported at low severity and does not fail the save.
								File.SetAttributes(location, FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.System);
							} catch (Exception e) {
								SecureLicenseContext _manager = SecureLicenseContext.Current;
								if (_manager != null && _manager.Options.MessagesEnabled) 
									_manager.ReportError("E_CouldNotCompleteSave", this, e, ErrorSeverity.Low);
							}
						}
					} finally {
						stream.Close();
					}
					this._location = Path.GetFullPath(location);
				} catch {
					// Without mirroring, the original exception is rethrown unchanged.
					if (!mirrorIfReadOnly) throw;
					try {
						// The original path is remembered only when a file already exists there,
						// so a later load can tell where the mirror came from.
						if (!IsInMirror(location)) {
							if (File.Exists(location)) _originalLocation = location;
							prepare_mirror_dir();
							// The mirror save runs with mirroring off; if it fails, the catch
							// below reports the error and execution falls through to isolated
							// storage.
							SaveInternal(GetMirrorPath(location), false, level, setHiddenAttributes);
							return;
						}
					} catch (Exception e) {
						SecureLicenseContext _manager = SecureLicenseContext.Current;
						if (_manager != null && _manager.Options.MessagesEnabled) 
							_manager.ReportError("E_CouldNotCompleteSave", this, e, ErrorSeverity.Low);
					}
					if (location != null && location.Length > 0 && !location.StartsWith("isolated:") && File.Exists(location)) _originalLocation = location;
					// Last resort. Errors in the isolated branch are not caught, so they reach the
					// caller.
					SaveInternal("isolated:" + location, false, level, setHiddenAttributes);
				}
			} else {
				// Isolated storage
				IsolatedStorageFileStream stream = null;
				try {
					// The file name is the CRC32 hex of the lowercased full path, the same value
					// LoadFile and IsolatedFileExists compute.
					string name = GetIsolatedName(location.Substring(9));
					using (IsolatedStorageFile store = GetIsolatedStore()) {
						// When re-saving in place with hidden attributes, the read-only and system
						// flags set by an earlier save are cleared first so the backing file can
						// be reopened.
						if (isInCurrentLocation && _isfLocation != null && setHiddenAttributes) File.SetAttributes(_isfLocation, FileAttributes.Normal);
						// A directory named after the CRC32 of the source directory is created;
						// IsolatedDirectoryExists later checks for it before looking for the file.
						store.CreateDirectory(GetPathHash(Path.GetDirectoryName(location.Substring(9))));
						stream = new IsolatedStorageFileStream(name, FileMode.OpenOrCreate, FileAccess.Write, store);
						save(stream, false, setHiddenAttributes, level);
						_isfLocation = null;
						try {
							// The backing disk path is found through reflection; when it is found
							// with hidden attributes requested, that path is marked read-only and
							// system.
							string tst = stream.GetType().InvokeMember("m_FullPath", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.GetField, null, stream, new object[0]) as string;
							if (tst != null) {
								_isfLocation = tst;
								if (setHiddenAttributes) File.SetAttributes(tst, FileAttributes.ReadOnly | FileAttributes.System);
							}
						} catch (Exception e) {
							SecureLicenseContext _manager = SecureLicenseContext.Current;
							if (_manager != null && _manager.Options.MessagesEnabled) 
								_manager.ReportError("E_CouldNotCompleteSave", this, e, ErrorSeverity.Low);
						}
					}
					// The "isolated:"-prefixed form is stored as the location, so that SaveCurrent
					// and LoadFile route back to the isolated store.
					this._location = location;
				} finally {
					if (stream != null) stream.Close();
				}
			}
		}

		/// <summary>Saves the license file using the specified file path.</summary>
		/// <param name="location">The path of the file to save to. If null, <see cref="Location"/> is used. It may be a local file path, file share, or isolated storage location.</param>
		/// <param name="mirrorIfReadOnly">If true and the file cannot be written, it is saved to the mirror folder or isolated storage instead.</param>
		/// <param name="level">The serialization mode.</param>
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public void Save(string location, bool mirrorIfReadOnly, SerializationMode level) {
			this.SaveInternal(location, mirrorIfReadOnly, level, false);
		}
	
		/// <summary>Saves the license file to the specified stream.</summary>
		/// <param name="stream">The Stream to write to.</param>
		/// <param name="plainText">If true, the XML is written unencrypted.</param>
		/// <remarks>The stream is maintained open afterwards, and the caller is responsible for closing it if necessary.</remarks>
		public void WriteStream(Stream stream, bool plainText) {
			this.save(stream, plainText, false, SerializationMode.Evaluation);
		}
	
		/// <summary>
		/// Writes the XML from ToXml to the stream, either as UTF-8 text or in the encrypted
		/// layout. Any bytes past the new end are removed, or overwritten when the stream cannot be
		/// shortened.
		/// </summary>
		private void save(Stream stream, bool plainText, bool updateFileId, SerializationMode level) {
			// The identifier is taken from the stream being written, so that a later load of the
			// same physical file gives a match in LoadStream.
			if (updateFileId) {
				this._fileId = GetFileId(stream);
			}
			string xml;
			xml = this.ToXml(level);
			if (plainText) {
				// UTF-8 without a byte-order mark, so the first byte on disk is the XML's own
				// first character.
				StreamWriter sw = new StreamWriter(stream, new UTF8Encoding(false));
				sw.Write(xml);
				sw.Flush();
				// Worked case: a 2000-byte old file rewritten with 1500 bytes leaves 500 trailing
				// bytes, which SetLength removes; when it cannot, they are overwritten with zeros.
				if (stream.Length - stream.Position > 0) {
					try {
						stream.SetLength(stream.Position);
					} catch {
						byte[] b = new byte[stream.Length - stream.Position];
						stream.Write(b, 0, b.Length);
						sw.Close();
					}
				}
			} else {
				// Marker byte that LoadStream checks to choose the encrypted path.
				stream.WriteByte((byte)88);
				byte[] data, crypted;
				data = Encoding.UTF8.GetBytes(xml);
				using (Rijndael r = new RijndaelManaged()) {
					r.IV = new byte[16]; r.Key = new byte[32];
					Buffer.BlockCopy(ResourceImages.EmbeddedImage12Data, 0, r.IV, 0, r.IV.Length);
					Buffer.BlockCopy(ResourceImages.EmbeddedImage12Data, r.IV.Length, r.Key, 0, r.Key.Length);
					crypted = r.CreateEncryptor().TransformFinalBlock(data, 0, data.Length);
				}
				// The plaintext UTF-8 buffer is zeroed once the ciphertext exists.
				Array.Clear(data, 0, data.Length);
				// The default padding fills out 16-byte blocks, so 100 bytes of XML become 112
				// ciphertext bytes and the payload totals 1 + 4 + 112 = 117 bytes.
				byte[] lengthData = BitConverter.GetBytes(crypted.Length);
				stream.Write(lengthData, 0, lengthData.Length);
				stream.Write(crypted, 0, crypted.Length);
				// For encrypted output, trailing bytes that cannot be truncated are overwritten
				// with random bytes rather than zeros.
				if (stream.Length - stream.Position > 0) {
					try {
						stream.SetLength(stream.Position);
					} catch {
						byte[] b = new byte[stream.Length - stream.Position];
						Random rnd = new Random();
						rnd.NextBytes(b);
						stream.Write(b, 0, b.Length);
					}
				}
			}
		}
	
		/// <summary>Writes the license file to the specified stream.</summary>
		/// <param name="stream">The Stream to write to.</param>
		/// <remarks>The stream is maintained open afterwards, and the caller is responsible for closing it if necessary.</remarks>
		public void SaveToStream(Stream stream) { this.WriteStream(stream, false); }
		
		/// <summary>
		/// Returns a native file identifier for a file-backed stream, or 0 for any other stream or
		/// on any failure. Exceptions are swallowed, so callers only ever see a number.
		/// </summary>
		private static UInt64 GetFileId(Stream vol) {
			try {
				FileStream fs = vol as FileStream;
				if (fs == null) return 0;

				// At most two attempts. The second runs only when the first native call returns
				// the specific status checked below.
				for (int attempt = 0; attempt < 2; attempt++) {
					if (attempt == 1) {
						// On the retry, a writable file shorter than 1024 bytes is padded with
						// random bytes and the position is restored. A 300-byte file gains 724
						// bytes before the call is repeated.
						long pos = vol.Position;
						long diff = 1024 - vol.Length;
						if (diff > 0 && vol.CanWrite) {
							byte[] traits = new byte[diff];
							new Random().NextBytes(traits);
							fs.Seek(0, SeekOrigin.End);
							fs.Write(traits, 0, traits.Length);
							fs.Seek(pos, SeekOrigin.Begin);
						}
					}
					
					fs.Flush();
				
					byte[] fileIdData = new byte[16];
					byte[] volSerialData = new byte[8];
					ulong[] fileIndexData = new ulong[16];
					uint result = 0;
					IntPtr pinsHandle = IntPtr.Zero;

					// For an isolated-storage stream, the handle comes from its inner FileStream,
					// read through a non-public field; when that field is missing, the handle
					// stays zero and the result is 0.
					IsolatedStorageFileStream isStream = fs as IsolatedStorageFileStream;
					if (isStream != null) {
						FieldInfo fi = isStream.GetType().GetField("m_fs", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.GetField);
						if (fi != null) {
							FileStream tmpFileStream = fi.GetValue(isStream) as FileStream;
							if (tmpFileStream != null) pinsHandle = tmpFileStream.Handle;
						}
					} else pinsHandle = fs.Handle;
					// Runs only with a valid handle; otherwise the result stays 0 and the buffer
					// stays zeroed, so the method returns 0.
					if (pinsHandle != IntPtr.Zero) result = NativeGuard.GetFileInformationByHandleEx(pinsHandle, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, fileIdData, 0x90073u, volSerialData, (uint)volSerialData.Length, fileIndexData, (uint)(fileIndexData.Length * sizeof(UInt64)));

					// This status triggers the padded retry; any other non-zero status gives 0.
					if (result == 0xC0000011u) continue;
					// On success the identifier is the fourth 64-bit slot of the returned buffer.
					if (result == 0) return fileIndexData[3];
					return 0;
				}
			} catch {
			}
			return 0;
		}
		
		/// <summary>Saves the license file to the specified path.</summary>
		public void SaveFile(string location) { this.Save(location, false, SerializationMode.Evaluation); }
	
		/// <summary>Saves the license file at its current location.</summary>
		public void SaveCurrent() { this.SaveFile(null); }
		
		/// <summary>Saves the license file at its current location, optionally mirroring it if the location cannot be written.</summary>
		public void SaveWithProtection(bool mirrorIfReadOnly) { this.Save(null, mirrorIfReadOnly, SerializationMode.Evaluation); }
		
		/// <summary>
		/// Removes the stored license property from the target server. When the environment check
		/// passes and the fixed-name property exists, only that property is removed.
		/// </summary>
		public void ClearPersistedLicense(bool ignoreErrors, bool javaMode) {
			if (ConfirmationService.IsSharePoint2010() && Prirador.Licensing.Helpers.PersistedStorage.IsPropertyExist(ConfirmationService.TargetServer, "PriradorSoftwareEnterpriseLicense")) {
				Prirador.Licensing.Helpers.PersistedStorage.RemoveProperty(ConfirmationService.TargetServer, "PriradorSoftwareEnterpriseLicense");
				return;
			}

			// Otherwise the property under GetStorageKey is removed, and only if it exists.
			if (Prirador.Licensing.Helpers.PersistedStorage.IsPropertyExist(ConfirmationService.TargetServer, ConfirmationService.GetStorageKey()))
				Prirador.Licensing.Helpers.PersistedStorage.RemoveProperty(ConfirmationService.TargetServer, ConfirmationService.GetStorageKey());
		}
	
		/// <summary>Gets the XML that represents this file, as a string.</summary>
		public string ToXmlString() { return this.ToXml(SerializationMode.Publish); }
	
		[EditorBrowsable(EditorBrowsableState.Never)]
		public string ToXml(SerializationMode level) {
			using (MemoryStream ms = new MemoryStream(1024)) {
				XmlTextWriter w = new XmlTextWriter(ms, new UTF8Encoding(false));
				w.Indentation = 1;
				w.IndentChar = (char)9;
				w.Formatting = Formatting.Indented;
				w.WriteStartElement("Licenses");
				// Serializing gives the file an id as a side effect: a new GUID in compact N form
				// is stored in _id when none was set.
				if (_id == null) _id = System.Guid.NewGuid().ToString("N");
				w.WriteAttributeString("id", _id.ToString());
				if (_saveTo != LicenseFileKind.FromNothing) w.WriteAttributeString("saveTo", ((int)_saveTo).ToString());
				if (_releaseVersion != 0) w.WriteAttributeString("release", _releaseVersion.ToString());
				if (this._autoIncrementReleaseVersion == false)
					w.WriteAttributeString("autoIncrementReleaseVersion", "false");
				// The 64-bit file id is written as hex through Encoder.BinToHexUp;
				// load_licenses_nodes reverses it with HexToBin.
				if (_fileId != 0) w.WriteAttributeString("fileId", Encoder.BinToHexUp(BitConverter.GetBytes(_fileId), null, 9, 0, 8, true));
				if (_originalLocation != null) w.WriteAttributeString("originalLocation", _originalLocation);
				if (_suggestedSaveLocation != null) w.WriteAttributeString("suggestedSaveLocation", _suggestedSaveLocation);
				foreach (SecureLicense license in _licenses) {
					// Licenses are always written in Evaluation mode whatever level is; the first
					// one that fails to write aborts the whole serialization with
					// E_CannotSaveLicenseInvalid.
					if (!license.Write(w, SerializationMode.Evaluation, null))
						throw new SecureLicenseException("E_CannotSaveLicenseInvalid", (Exception)null, ErrorSeverity.Normal, license);
				}
				this._metaValues.WriteXml(w, "MetaValues");
				this._editorState.WriteXml(w, "EditorState");
				if (this._superFormTheme != null) this._superFormTheme.ToXml(w, level);
				this._resources.WriteXml(w, level);
				if (this._templateLicense != null) {
					w.WriteStartElement("Template");
					this._templateLicense.Write(w, SerializationMode.Evaluation, null);
				}
				// Closing the writer also closes any element still open, including Licenses and
				// Template. MemoryStream.ToArray still works after the stream is closed.
				w.Close();
				return Encoding.UTF8.GetString(ms.ToArray());
			}
		}

		/// <summary>Loads a file from the specified XML string.</summary>
		/// <param name="file">The XML to read from.</param>
		public void LoadXml(string file) {
			// XmlNodeType.Element parses the string as a fragment, so it may start directly with a
			// License or Licenses element without a declaration.
			XmlTextReader reader = new XmlTextReader(file, XmlNodeType.Element, null);
			good_load(reader);
			reader.Close();
		}

		/// <summary>
		/// Dispatches on the root element: "Product" is searched for a nested "Licenses", a single
		/// "License" becomes the only license, and "Licenses" is read in full. Any other root, or
		/// an empty document, leaves the file empty.
		/// </summary>
		void good_load(XmlReader reader) {
			_licenses.Clear();
			this._metaValues.Clear();
			this._resources.Clear();
			// Only the theme reference and its relay delegate are dropped here; a new theme is
			// attached only if a Theme element is read.
			if (_superFormTheme != null) { this._superFormTheme.Changed -= new LicenseChangedHandler(bubbleHandler_Changed); _superFormTheme = null; }
			this.check_read_only();
			// Skips a declaration, comments and whitespace so that Name holds the root element.
			reader.MoveToContent();
			if (reader.EOF) return;
			if (reader.Name == "Product") {
				while (reader.Read()) {
					reader.MoveToContent();
					if (reader.Name == "Licenses") {
						this.load_licenses_nodes(reader);
						return;
					}
				}
			} else if (reader.Name == "License") {
				SecureLicense license = new SecureLicense();
				license.Read(reader, null);
				this._licenses.AddLicense(license);
			} else if (reader.Name == "Licenses") load_licenses_nodes(reader);
		}

		private void load_licenses_nodes(XmlReader reader) {
			// A missing id gets a new GUID, so every loaded file ends up with one.
			this._id = reader.GetAttribute("id");
			if (this._id == null) this._id = System.Guid.NewGuid().ToString("N");
			string attr;
			
			attr = reader.GetAttribute("saveTo");
			if (attr != null) _saveTo = (LicenseFileKind)ConfigValues.ParseInt(attr);
			else _saveTo = LicenseFileKind.FromNothing;
			
			attr = reader.GetAttribute("fileId");
			if (attr != null) _fileId = BitConverter.ToUInt64(Encoder.HexToBin(attr, null, 9), 0);
			else _fileId = 0;
			
			attr = reader.GetAttribute("release");
			if (attr != null) _releaseVersion = ConfigValues.ParseInt(attr);
			else _releaseVersion = 0;

			// Only the exact string "false" turns auto-increment off; a missing attribute or any
			// other value keeps it on.
			this._autoIncrementReleaseVersion = reader.GetAttribute("autoIncrementReleaseVersion") != "false";

			this._originalLocation = reader.GetAttribute("originalLocation");
			this._suggestedSaveLocation = reader.GetAttribute("suggestedSaveLocation");
			
			// Moves past the Licenses start tag so the loop sees its children. The loop ends at
			// the first non-start node, normally the closing tag.
			reader.Read();
			while (!reader.EOF) {
				reader.MoveToContent();
				if (reader.IsStartElement()) {
					switch (reader.Name) {
						case "License":
							SecureLicense license = new SecureLicense();
							license.Parent = this;
							license.Read(reader, null);
							this._licenses.AddLicense(license);
							break;
						case "MetaValues":
							this._metaValues.ReadXml(reader);
							break;
							
						case "EditorState":
							this._editorState.ReadXml(reader);
							break;

						case "Resources":
							this._resources.ReadXml(reader);
							break;
							
						// A theme is kept only if IsChanged reports a change after reading;
						// otherwise the theme property stays unset and is created lazily on first
						// access.
						case "Theme":
							SuperFormTheme thm = new SuperFormTheme();
							thm.Read(reader);
							if (thm.IsChanged()) {
								this._superFormTheme = thm;
								_superFormTheme.Changed += new LicenseChangedHandler(bubbleHandler_Changed);
							}
							break;
						// Steps inside Template and reads it only when the first node is a License
						// start element; anything else is left for the main loop.
						case "Template":
							reader.Read();
							if (reader.IsStartElement("License")) {
								SecureLicense lic = new SecureLicense();
								lic.Parent = this;
								lic.Read(reader, new byte[32]);
								this._templateLicense = lic;
								_templateLicense.Parent = this;
							}
							break;
						// Unknown elements are skipped whole, children included.
						default:
							reader.Skip();
							break;
					}
				} else {
					// Consumes the end tag so that a caller reading further continues after the
					// Licenses element.
					reader.Read();
					return;
				}
			}
		}
	
		/// <summary>Writes the current license file to the current HttpResponse.</summary>
		/// <param name="filename">The file name to send as, including extension.</param>
		/// <param name="inline">If false, the file is sent as an attachment for download.</param>
		public void SendToResponse(string filename, bool inline) {
			// Buffering is required because Clear and the content-type and header changes below
			// only work before output is sent.
			if (!HttpContext.Current.Response.BufferOutput) throw new SecureLicenseException("E_ResponseMustBeBuffered");
			HttpResponse Response = HttpContext.Current.Response;
			Response.Clear();
			// IndexOf returns -1 when "MSIE" is absent, so any match at position 0 or later
			// selects the download content type.
			int msie = HttpContext.Current.Request.Browser.Browser.IndexOf("MSIE");
			int ret = -1;
			if (msie > ret)
			{
				HttpContext.Current.Response.ContentType = "application/ms-download";
			}
			else
			{
				HttpContext.Current.Response.ContentType = "application/octet-stream";
			}
			// When inline is true no content-disposition header is added, leaving the browser to
			// decide how to show the content.
			if (!inline)
				HttpContext.Current.Response.AppendHeader("Content-disposition", String.Format(CultureInfo.InvariantCulture, "attachment;fileName=\"{0}\"", filename));
			// Writes the plain XML in Publish mode, not the encrypted payload produced by save.
			HttpContext.Current.Response.Write(this.ToXmlString());
		}

		/// <summary>Sends the current license file to the current HttpResponse as a download.</summary>
		/// <param name="filename">The file name to send as, including extension.</param>
		public void DownloadAs(string filename) { SendToResponse(filename, false); }

		/// <summary>Sends the current license file to the current HttpResponse as a download.</summary>
		public void Download() { SendToResponse((this.Location == null || this.Location.Length == 0) ? "License.lic" : Path.GetFileName(this.Location), false); }
		
		/// <summary>
		/// Runs under the provider's shared load lock. It prepares every license, writes the file
		/// as XML to the server property store and marks the location as correlated.
		/// </summary>
		internal void RegisterWithServer(SecureLicenseContext plink, bool saveOver) {
			lock (SecureLicenseProvider.loadLock) {
				foreach (SecureLicense license in _licenses) {
					plink.PrepareLicense(license);
				}
				// The current location is kept as the original location only when none was
				// recorded.
				if (this._originalLocation == null) this._originalLocation = this._location;
				// Storage errors and a missing target server are logged, not thrown, so
				// registration always finishes with the Correlated state.
				if (ConfirmationService.TargetServer != null)
				{
					try 
					{
						if (ConfirmationService.IsSharePoint2010())
							Prirador.Licensing.Helpers.PersistedStorage.CreateOrUpdateProperty(ConfirmationService.TargetServer, "PriradorSoftwareEnterpriseLicense", this.ToPersistedStorageString());
						else
							Prirador.Licensing.Helpers.PersistedStorage.CreateOrUpdateProperty(ConfirmationService.TargetServer, ConfirmationService.GetStorageKey(), this.ToPersistedStorageString());
					}
					catch (Exception ex)
					{
						ConfirmationService.WriteLogMessage("CreateOrUpdateProperty: " + ex.ToString(), plink, true);
					}
				}
				else
				{
					ConfirmationService.WriteLogMessage("VLM Errors: Registration - Target server equals null", plink, true);
				}
				this._locationState = LocationStatus.Correlated;
			}
		}

		/// <summary>
		/// Produces the same content as ToXml but wrapped in a declaration and a Product root;
		/// good_load's Product branch reads this shape back.
		/// </summary>
		private string ToPersistedStorageString()
		{
			using (MemoryStream ms = new MemoryStream(1024))
			{
				XmlTextWriter w = new XmlTextWriter(ms, new UTF8Encoding(false));
				w.WriteStartDocument();
				w.Indentation = 1;
				w.IndentChar = (char)9;
				w.Formatting = Formatting.Indented;
				// The outer Product element and the inner Licenses element are both closed by
				// w.Close.
				w.WriteStartElement("Product");
				w.WriteStartElement("Licenses");
				if (_id == null) _id = System.Guid.NewGuid().ToString("N");
				w.WriteAttributeString("id", _id.ToString());
				if (_saveTo != LicenseFileKind.FromNothing) w.WriteAttributeString("saveTo", ((int)_saveTo).ToString());
				if (_releaseVersion != 0) w.WriteAttributeString("release", _releaseVersion.ToString());
				if (this._autoIncrementReleaseVersion == false)
					w.WriteAttributeString("autoIncrementReleaseVersion", "false");
				if (_fileId != 0) w.WriteAttributeString("fileId", Encoder.BinToHexUp(BitConverter.GetBytes(_fileId), null, 9, 0, 8, true));
				if (_originalLocation != null) w.WriteAttributeString("originalLocation", _originalLocation);
				if (_suggestedSaveLocation != null) w.WriteAttributeString("suggestedSaveLocation", _suggestedSaveLocation);
				foreach (SecureLicense license in _licenses)
				{
					if (!license.Write(w, SerializationMode.Evaluation, null))
						throw new SecureLicenseException("E_CannotSaveLicenseInvalid", (Exception)null, ErrorSeverity.Normal, license);
				}
				this._metaValues.WriteXml(w, "MetaValues");
				this._editorState.WriteXml(w, "EditorState");
				if (this._superFormTheme != null) this._superFormTheme.ToXml(w, SerializationMode.Evaluation);
				this._resources.WriteXml(w, SerializationMode.Evaluation);
				if (this._templateLicense != null)
				{
					w.WriteStartElement("Template");
					this._templateLicense.Write(w, SerializationMode.Evaluation, null);
					w.WriteEndElement();
				}
				w.Close();
				return Encoding.UTF8.GetString(ms.ToArray());
			}
		}

		#region Non-publics

		/// <summary>
		/// Returns the CRC32 of the full path as uppercase hex. Unlike GetIsolatedName, it does not
		/// lowercase the path first.
		/// </summary>
		internal static string GetPathHash(string anyDirectoryName) {
			return Encoder.Calculate_CRC32(Path.GetFullPath(anyDirectoryName)).ToString("X", CultureInfo.InvariantCulture);
		}
		
		/// <summary>
		/// Returns the CRC32 hex of the lowercased full path. Null or empty input gives the CRC of
		/// the empty string instead of throwing.
		/// </summary>
		internal static string GetIsolatedName(string file) {
			if (file == null || file.Length == 0)
				return Encoder.Calculate_CRC32("").ToString("X", CultureInfo.InvariantCulture);
			return Encoder.Calculate_CRC32(Path.GetFullPath(file.ToLower(CultureInfo.InvariantCulture))).ToString("X", CultureInfo.InvariantCulture);
		}
		
		#region Mirror Files

		/// <summary>
		/// Checks the hashed directory first and then the hashed file name. Any exception,
		/// including a store that cannot be opened, gives false.
		/// </summary>
		internal static bool IsolatedFileExists(string file) {
			try {
				bool exists;
				if (!IsolatedDirectoryExists(Path.GetDirectoryName(file))) return false;
				IsolatedStorageFile store = GetIsolatedStore();
				using (store) {
					exists = store.GetFileNames(GetIsolatedName(file)).Length > 0;
				}
				return exists;
			} catch {}
			return false;
		}

		internal static bool IsolatedDirectoryExists(string dir) {
			try {
				bool exists;
				IsolatedStorageFile store = GetIsolatedStore();
				using (store) {
					exists = store.GetDirectoryNames(GetPathHash(dir)).Length > 0;
				}
				return exists;
			} catch {}
			return false;
		}

		/// <summary>
		/// Prefers the per-assembly user store; the directory query on it makes an unusable store
		/// fail here, and the per-domain store is used instead.
		/// </summary>
		internal static IsolatedStorageFile GetIsolatedStore() {
			try {
				IsolatedStorageFile fx = IsolatedStorageFile.GetUserStoreForAssembly();
				fx.GetDirectoryNames("*.test");
				return fx;
			} catch {}
			return IsolatedStorageFile.GetUserStoreForDomain();
		}
		
		/// <summary>
		/// Builds MirrorRoot\Mirror\{name}.{hash}.lic, where hash is the hex hash code of the
		/// lowercased path. "C:\Apps\Key.lic" maps to "Mirror\Key.&lt;hex&gt;.lic", so same-named
		/// files from different folders do not collide.
		/// </summary>
		internal static string GetMirrorPath(string location) {
			string filename = Path.GetFileNameWithoutExtension(location);
			return Path.Combine(LicensePaths.MirrorRoot, string.Format("Mirror\\{0}.{1:X}.lic", filename, location.ToLower().GetHashCode()));
		}
		
		/// <summary>
		/// Case-insensitive prefix test against the mirror folder path.
		/// </summary>
		private static bool IsInMirror(string location) {
			string mirrorFolder = Path.Combine(LicensePaths.MirrorRoot, "Mirror");
			return string.Compare(location, 0, mirrorFolder, 0, mirrorFolder.Length, true) == 0;
		}

		/// <summary>
		/// Creates the mirror folder on demand before a mirror save.
		/// </summary>
		private static void prepare_mirror_dir() {
			string dir = Path.Combine(LicensePaths.MirrorRoot, "Mirror");
			if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
		}
		#endregion
		#endregion

		/// <summary>
		/// Builds a new instance. Licenses go through an XML round trip, and meta values are copied
		/// as string pairs.
		/// </summary>
		public object Clone() {
			LicenseFile clone = new LicenseFile();
			clone._disposition = this._disposition;
			// Only the fields assigned in this method carry over; Id, ReleaseVersion,
			// TemplateLicense and the location strings keep the defaults of a new instance.
			clone._location = this._location;
			clone._metaValues = new LicenseValuesDictionary();
			clone._saveTo = this._saveTo;
			// The theme is copied by writing it to XML and reading it into a new SuperFormTheme,
			// so edits to the copy do not reach this file's theme object.
			if (this._superFormTheme != null) {
				using (StringWriter strwrt = new StringWriter()) {
					using (XmlTextWriter xmlWriter = new XmlTextWriter(strwrt)) {
						this._superFormTheme.ToXml(xmlWriter, SerializationMode.Evaluation);
						using (XmlTextReader reader = new XmlTextReader(strwrt.ToString(), XmlNodeType.Document, null)) {
							clone._superFormTheme = new SuperFormTheme();
							clone._superFormTheme.Read(reader);
						}
					}
				}
			}

			// The clone gets its own collection, filled through AddResource with the same resource
			// objects.
			if (this._resources != null) {
				clone._resources = new LicenseResourceCollection();
				foreach (LicenseResource resource in this._resources) {
					clone._resources.AddResource(resource);
				}
			}
			// Keys and values are cast with as, so a non-string entry is added as null.
			foreach (DictionaryEntry entry in this._metaValues) clone._metaValues.Add(entry.Key as string, entry.Value as string);
			// Each license is serialized with ToXmlString and parsed into a new SecureLicense, so
			// the clone's licenses are distinct objects.
			foreach (SecureLicense license in this._licenses) {
				SecureLicense clonedLicense = new SecureLicense();
				clonedLicense.ReadFromString(license.ToXmlString());
				clone.Licenses.AddLicense(clonedLicense);
			}
			return clone;
		}
	}
}
