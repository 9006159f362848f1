using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;

/// <summary>
/// 	Lazy loader for dynamic method.
/// </summary>
internal sealed partial class DynamicMethodLoader : IDisposable
{

    /// <summary>
    /// 	Singleton instance.
    /// </summary>
    public static volatile DynamicMethodLoader Singleton = null;

    /// <summary>
    /// 	Lock object.
    /// </summary>
    private static readonly object syncRoot = new object();

    /// <summary>
    /// 	Protects the dictionary.
    /// </summary>
    private ReaderWriterLock cacheLock;

    /// <summary>
    /// 	Buffer of dynamic method invoker.
    /// </summary>
    private Dictionary<int, MethodResolver> resolvers;

    /// <summary>
    /// 	Buffer of dynamic method header.
    /// </summary>
    private DynamicMethodBufferManager bufferManager;

    private an delegateTypes;

    /// <summary>
    /// 	Gets singleton instance.
    /// </summary>
    public static DynamicMethodLoader Instance {
        // Double-checked locking. The volatile field ensures other threads see a fully built
        // instance.
        get {
            if (Singleton == null) {
                lock (syncRoot) {
                    if (Singleton == null) {
                        Singleton = new DynamicMethodLoader();
                        // The instance is meant to live for the process, so its finalizer is not
                        // run.
                        GC.SuppressFinalize(Singleton);
                    }
                }
            }
            return Singleton;
        }
    }

    /// <summary>
    /// 	Prevents a default instance of the <see cref="T:DynamicMethodLoader"/> class from being created.
    /// </summary>
    private DynamicMethodLoader() {
        this.cacheLock = new ReaderWriterLock();
        this.resolvers = new Dictionary<int, MethodResolver>();
        this.bufferManager = new DynamicMethodBufferManager();
        this.delegateTypes = new an();
        // The buffer manager lives as long as this loader, so its finalizer is suppressed.
        GC.SuppressFinalize(this.bufferManager);
    }

    ~DynamicMethodLoader() { this.xf(false); }

    /// <summary>
    /// 	Releases unmanaged and - optionally - managed resources.
    /// </summary>
    public void Dispose()
    {
        this.xf(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// 	Invokes method specified by supplied identifier.
    /// </summary>
    /// 
    /// <param name="descriptor">
    /// 	Identifier of method to invoke.
    /// </param>
    /// <param name="instance">
    /// 	Instance of method target. If method is static, put null here.
    /// </param>
    /// <param name="args">
    /// 	Arguments to pass to the method.
    /// </param>
    public static object Invoke(int descriptor, object instance, params object[] args) {
        MethodResolver resolver = null;
        try {
            resolver = Instance.Resolve(descriptor);
        }
        catch (Exception loadError) {
            // Load and build failures are wrapped so the descriptor appears in the message.
            throw new InvalidOperationException(string.Format("Failed to load dynamic method {0}: {1}", descriptor, loadError.Message), loadError);
        }
        try {
            return resolver.Invoke(instance, args);
        }
        catch (TargetInvocationException ex) {
            if (ex.InnerException != null) {
                // Rethrows the method's own exception so callers see it rather than the reflection
                // wrapper. Its original stack trace is lost.
                throw ex.InnerException;
            }
            throw;
        }
    }

    public static System.IO.Stream GetStream(string name) {
        return DynamicMethodLoader.LoadStream(name);
    }

    private static System.IO.Stream LoadStream(string name) {
        // Always returns null, so GetMethodInfo throws for any descriptor whose high byte is
        // nonzero.
        return null;
    }

    /// <summary>
    /// 	Resolves method ID to <see cref="T:MethodResolver"/> instance.
    /// </summary>
    /// 
    /// <param name="descriptor">
    /// 	Identifier of method to resolve.
    /// </param>
    private MethodResolver Resolve(int descriptor) {
        // A timeout of -1 waits indefinitely.
        this.cacheLock.AcquireReaderLock(-1);
        try {
            MethodResolver resolver;
            if (this.resolvers.TryGetValue(descriptor, out resolver)) {
                return resolver;
            }
            // Upgrading may let another writer run first, so the cache is checked again before
            // building.
            LockCookie cookie = this.cacheLock.UpgradeToWriterLock(-1);
            try {
                if (!this.resolvers.TryGetValue(descriptor, out resolver)) {
                    resolver = this.CreateResolver(descriptor);
                }
                return resolver;
            }
            finally {
                // Downgrading returns to the reader lock, which the outer finally then releases.
                this.cacheLock.DowngradeFromWriterLock(ref cookie);
            }
        }
        finally {
            this.cacheLock.ReleaseReaderLock();
        }
    }

    /// <summary>
    /// 	Generates <see cref="T:MethodResolver"/> instance from 
    /// 	specified dynamic method info.
    /// </summary>
    /// 
    /// <param name="descriptor">
    /// 	Identifier of method to resolve.
    /// </param>
    /// 
    /// <returns>
    /// 	A <see cref="T:MethodResolver"/>.
    /// </returns>
    private MethodResolver CreateResolver(int descriptor) {
        System.Reflection.Emit.DynamicMethod method;
        Type delegateType;
        MethodResolver resolver;
        DynamicMethodInfo source = bufferManager.GetMethodInfo(descriptor);
        try {
            ao generator = new ao(source);
            method = generator.abh();
            delegateType = delegateTypes.aau(source.akr, generator.alk, generator.all);
            resolver = new MethodResolver(method, delegateType, source.BindWithoutTarget);
            // Resolvers without the cached flag are rebuilt on every Invoke.
            if (source.IsCached) {
                resolvers[descriptor] = resolver;
            }
        }
        catch (Exception ex) {
            throw new InvalidOperationException(string.Format("Error dynamic method {0}: {1}", descriptor, ex.ToString()), ex);
        }
        return resolver;
    }
}
