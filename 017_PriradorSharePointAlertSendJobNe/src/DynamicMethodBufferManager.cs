using System;
using System.IO;
using System.Collections;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Permissions;

/// <summary>
/// 	Dynamic method reference map.
/// </summary>
internal sealed class DynamicMethodBufferManager : IDisposable
{

    /// <summary>
    /// 	The static delegate to get the embedded resource name in the current assembly.
    /// </summary>
    private static ResourceNameHandler resourceNameHandler;

    private ad mainBuffer;

    private Hashtable buffers;

    /// <summary>
    /// 	The static method to get the embedded resource name in the current assembly.
    /// </summary>
    public static string GetResourceName()
    {
        // Each character is XORed with 'p' to produce the resource name.
        char[] chArray = "49\x001d\x0002'".ToCharArray();
        for (int i = 0; i < chArray.Length; i++)
        {
            chArray[i] ^= 'p';
        }
        return new string(chArray);
    }

    /// <summary>
    /// Gets the dynamic method information stream.
    /// </summary>
    public static Stream InfoStream
    {
        // Always null, so LoadBuffer depends on the resource name lookup.
        get { return null; }
    }

    static DynamicMethodBufferManager()
    {
        DynamicMethodBufferManager.resourceNameHandler = new ResourceNameHandler(DynamicMethodBufferManager.GetResourceName);
    }

    /// <summary>
    /// 	Initializes a new instance of the <see cref="T:DynamicMethodBufferManager"/> class.
    /// </summary>
    /// 
    /// <remarks>
    /// 	It calls the <see cref="M:LoadBuffer()"/> method internally to load the dynamic method information.
    /// </remarks>
    public DynamicMethodBufferManager()
    {
        // mainBuffer can be null when no resource is found. GetMethodInfo then fails on first use.
        this.mainBuffer = DynamicMethodBufferManager.LoadBuffer();
        if (this.mainBuffer != null)
        {
            GC.SuppressFinalize(this.mainBuffer);
        }
        this.buffers = new Hashtable();
    }

    /// <summary>
    /// 	Releases unmanaged resources and performs other cleanup operations before the
    /// 	<see cref="T:DynamicMethodBufferManager"/> is reclaimed by garbage collection.
    /// </summary>
    ~DynamicMethodBufferManager()
    {
        this.DisposeCore(false);
    }

    /// <summary>
    /// The buffers map is set to null even if disposing a buffer throws.
    /// </summary>
    private void DisposeCore(bool disposing)
    {
        try
        {
            if (disposing)
            {
                if (this.mainBuffer != null)
                {
                    this.mainBuffer.Dispose();
                }
                foreach (ad buffer in this.buffers.Values)
                {
                    buffer.Dispose();
                }
            }
        }
        finally
        {
            this.buffers = null;
        }
    }

    /// <summary>
    /// 	Releases unmanaged and - optionally - managed resources.
    /// </summary>
    public void Dispose()
    {
        this.DisposeCore(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// 	Resolves method ID to <see cref="T:DynamicMethodInfo"/> instance.
    /// </summary>
    /// 
    /// <param name="descriptor">
    /// 	Identifier of method to resolve.
    /// </param>
    /// 
    /// <returns>
    /// 	A <see cref="T:DynamicMethodInfo"/>.
    /// </returns>
    public DynamicMethodInfo GetMethodInfo(int descriptor)
    {
        // The high 8 bits select a buffer (0 means the main buffer) and the low 24 bits index
        // within it. For example, 0x02000005 gives buffer 2, index 5.
        ad method = null;
        int index = descriptor & 0xffffff;
        // A negative descriptor shifts to a negative value, so it falls through to the main buffer
        // with index descriptor & 0xffffff.
        if (descriptor >> 24 > 0)
        {
            method = (ad)this.buffers[descriptor >> 24];
            if (method == null)
            {
                string streamName = this.mainBuffer.yp(descriptor >> 24);
                Stream stream = DynamicMethodLoader.GetStream(streamName);
                if (stream == null)
                {
                    throw new InvalidOperationException("Could not load method.");
                }
                GC.SuppressFinalize(stream);
                stream = aq.abu(stream);
                method = new ad(stream);
                GC.SuppressFinalize(method);
                // Secondary buffers are loaded once per high byte and kept until dispose. This is
                // not synchronized here and relies on the loader's writer lock.
                this.buffers[descriptor >> 24] = method;
            }
            return method.yo(index);
        }
        return this.mainBuffer.yo(index);
    }

    /// <summary>
    /// 	Loads the reference map information.
    /// </summary>
    /// 
    /// <returns>
    /// 	The dynamic method reference buffer.
    /// </returns>
    private static ad LoadBuffer()
    {
        Assembly assembly = Assembly.GetExecutingAssembly();
        Stream stream = DynamicMethodBufferManager.InfoStream;
        string resourceName = resourceNameHandler();
        // An empty name keeps the InfoStream value instead of reading a resource.
        if (!string.IsNullOrEmpty(resourceName))
        {
            stream = assembly.GetManifestResourceStream(resourceName);
        }
        if (!((stream == null)))
        {
            // The raw stream is replaced by the result of aq.abu before ad reads it.
            stream = aq.abu(stream);
        }
        if (!((stream == null)))
        {
            GC.SuppressFinalize(stream);
            return new ad(stream);
        }
        return null;
    }

    /// <summary>
    /// 	Static delegate to get the embedded resource name in the current assembly.
    /// </summary>
    /// 
    /// <returns>
    /// 	String value representing the embedded resource name in the current assembly.
    /// </returns>
    private delegate string ResourceNameHandler();
}
