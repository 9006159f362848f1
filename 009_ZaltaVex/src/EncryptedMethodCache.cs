/*
 * Turns integer method tokens into callable invokers. InvokeEncrypted asks the lazily created
 * shared instance for an invoker, and GetInvoker takes it from a dictionary or builds it through
 * CreateInvoker from the record the loader returns for the token. Building combines a
 * DynamicMethodBuilder with a delegate type from TypeFactory, and only records flagged as cached
 * are kept. A reader-writer lock guards the dictionary, so concurrent callers share lookups while
 * only one builds at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection.Emit;
using System.Threading;

internal sealed partial class EncryptedMethodCache : IDisposable
{
	public static EncryptedMethodCache Instance
	{
		get
		{
			// Double-checked locking: the unlocked test skips the monitor once the instance
			// exists, and because the field is volatile the second test inside the lock sees a
			// write made by another thread.
			if (EncryptedMethodCache.SharedInstance == null)
			{
				try
				{
					Monitor.Enter(EncryptedMethodCache.syncRoot);
					if (EncryptedMethodCache.SharedInstance == null)
					{
						EncryptedMethodCache.SharedInstance = new EncryptedMethodCache();
						// With finalization suppressed, the shared instance's finalizer never runs
						// Dispose(false).
						GC.SuppressFinalize(EncryptedMethodCache.SharedInstance);
					}
				}
				finally
				{
					Monitor.Exit(EncryptedMethodCache.syncRoot);
				}
			}
			return EncryptedMethodCache.SharedInstance;
		}
	}

	static EncryptedMethodCache()
	{
		EncryptedMethodCache.SharedInstance = null;
		EncryptedMethodCache.syncRoot = new object();
	}

	private EncryptedMethodCache()
	{
		this.cacheLock = new ReaderWriterLock();
		this.invokers = new Dictionary<int, DynamicMethodInvoker>();
		this.loader = new MethodResourceLoader();
		this.typeFactory = new TypeFactory();
		GC.SuppressFinalize(this.loader);
	}

	~EncryptedMethodCache()
	{
		this.Dispose(false);
	}

	public void Dispose()
	{
		this.Dispose(true);
		GC.SuppressFinalize(this);
	}

	public static object InvokeEncrypted(int token, object target, params object[] args)
	{
		DynamicMethodInvoker invoker = null;
		try
		{
			invoker = EncryptedMethodCache.Instance.GetInvoker(token);
		}
		catch (Exception ex)
		{
			// Load and build failures are reported with the token in the message; failures raised
			// while invoking are not wrapped this way.
			throw new InvalidOperationException(string.Format("Failed to load encrypted method {0}: {1}", token, ex.Message), ex);
		}
		object result;
		try
		{
			result = invoker.Invoke(target, args);
		}
		catch (System.Reflection.TargetInvocationException ex2)
		{
			if (ex2.InnerException != null)
			{
				// DynamicInvoke wraps exceptions thrown by the method in
				// TargetInvocationException, so rethrowing the inner one hands callers the
				// method's own exception.
				throw ex2.InnerException;
			}
			throw;
		}
		return result;
	}

	public static Stream OpenStream(string name)
	{
		return EncryptedMethodCache.FindStream(name);
	}

	private static Stream FindStream(string name)
	{
		return null;
	}

	private DynamicMethodInvoker GetInvoker(int token)
	{
		this.cacheLock.AcquireReaderLock(-1);
		DynamicMethodInvoker result;
		try
		{
			if (this.invokers.TryGetValue(token, out result))
			{
				return result;
			}
			// Upgrading can briefly release the reader lock, so another thread may add the same
			// token first, and the second lookup catches that. A timeout of -1 waits indefinitely.
			LockCookie lockCookie = this.cacheLock.UpgradeToWriterLock(-1);
			try
			{
				if (this.invokers.TryGetValue(token, out result))
				{
					return result;
				}
				result = this.CreateInvoker(token);
			}
			finally
			{
				this.cacheLock.DowngradeFromWriterLock(ref lockCookie);
			}
		}
		finally
		{
			this.cacheLock.ReleaseReaderLock();
		}
		return result;
	}

	private DynamicMethodInvoker CreateInvoker(int token)
	{
		EncryptedMethodInfo info = this.loader.GetMethod(token);
		DynamicMethodInvoker result;
		try
		{
			DynamicMethodBuilder builder = new DynamicMethodBuilder(this.typeFactory.axw, info);
			DynamicMethod method = builder.ঀ();
			Type delegateType = this.typeFactory.ঀ(info.f, builder.bdy, builder.bdz);
			DynamicMethodInvoker invoker = new DynamicMethodInvoker(method, delegateType, info.IsExported);
			// Records without the cached flag are rebuilt on every call.
			if (info.IsCached)
			{
				this.invokers[token] = invoker;
			}
			result = invoker;
		}
		catch (Exception ex)
		{
			throw new InvalidOperationException(string.Format("Error dynamic method {0}: {1}", token, ex.ToString()), ex);
		}
		return result;
	}

	public static volatile EncryptedMethodCache SharedInstance;

	private static readonly object syncRoot;

	private ReaderWriterLock cacheLock;

	private Dictionary<int, DynamicMethodInvoker> invokers;

	private MethodResourceLoader loader;

	private TypeFactory typeFactory;
}
