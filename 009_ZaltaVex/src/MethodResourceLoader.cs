/*
 * Supplies method records by token. The constructor loads a main resource from the assembly
 * manifest, and GetMethod routes each token either to it or to a further resource that is opened
 * by name and kept in a hashtable by id. Every stream passes through MethodDeserializer.ays before
 * it is wrapped. Dispose(true) disposes the main resource and each cached resource, and both
 * dispose paths clear the table.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;

internal sealed class MethodResourceLoader : IDisposable
{
	public static string XorDecode(int key)
	{
		char[] array = "".ToCharArray();
		int num = array.Length;
		// Walks the array from the end, XOR-ing each character with 'a' and with the key.
		while (--num >= 0)
		{
			array[num] = (char)(array[num] ^ 'a' ^ key);
		}
		return new string(array);
	}

	public static Stream ManifestStream
	{
		get
		{
			return null;
		}
	}

	static MethodResourceLoader()
	{
		MethodResourceLoader.stringDecoder = new MethodResourceLoader.StringDecoder(MethodResourceLoader.XorDecode);
	}

	public MethodResourceLoader()
	{
		this.mainResource = MethodResourceLoader.LoadMainResource();
		if (this.mainResource != null)
		{
			GC.SuppressFinalize(this.mainResource);
		}
		this.resources = new Hashtable();
	}

	~MethodResourceLoader()
	{
		this.Dispose(false);
	}

	private void Dispose(bool disposing)
	{
		try
		{
			if (disposing)
			{
				if (this.mainResource != null)
				{
					this.mainResource.Dispose();
				}
				IEnumerator enumerator = this.resources.Values.GetEnumerator();
				try
				{
					while (enumerator.MoveNext())
					{
						ঢ় resource = (ঢ়)enumerator.Current;
						resource.Dispose();
					}
				}
				finally
				{
					IDisposable disposable = enumerator as IDisposable;
					if (disposable != null)
					{
						disposable.Dispose();
					}
				}
			}
		}
		finally
		{
			this.resources = null;
		}
	}

	public void Dispose()
	{
		this.Dispose(true);
		GC.SuppressFinalize(this);
	}

	public EncryptedMethodInfo GetMethod(int token)
	{
		// The low 24 bits select the record and the remaining bits the resource; for example,
		// 0x02000005 gives resource 2 and index 5. Because the shift is arithmetic, negative
		// tokens fall to the main resource.
		int index = token & 16777215;
		int resourceId = token >> 24;
		if (resourceId <= 0)
		{
			return this.mainResource.awr(index);
		}
		ঢ় resource = (ঢ়)this.resources[resourceId];
		if (resource == null)
		{
			// A resource not seen before is opened through the cache by the name the main resource
			// gives for its id, then stored so later tokens reuse it.
			Stream stream = EncryptedMethodCache.OpenStream(this.mainResource.aws(resourceId));
			if (stream == null)
			{
				throw new InvalidOperationException("Could not load method.");
			}
			GC.SuppressFinalize(stream);
			resource = new ঢ়(MethodDeserializer.ays(stream));
			GC.SuppressFinalize(resource);
			this.resources[resourceId] = resource;
		}
		return resource.awr(index);
	}

	private static ঢ় LoadMainResource()
	{
		Assembly executingAssembly = Assembly.GetExecutingAssembly();
		Stream stream = MethodResourceLoader.ManifestStream;
		string text = MethodResourceLoader.stringDecoder(134);
		if (!string.IsNullOrEmpty(text))
		{
			stream = executingAssembly.GetManifestResourceStream(text);
		}
		if (stream != null)
		{
			stream = MethodDeserializer.ays(stream);
		}
		if (stream == null)
		{
			return null;
		}
		GC.SuppressFinalize(stream);
		return new ঢ়(stream);
	}

	private static MethodResourceLoader.StringDecoder stringDecoder;

	private ঢ় mainResource;

	private Hashtable resources;

	private delegate string StringDecoder(int key);
}
