/*
 * Builds and caches invokers for emitted methods, keyed by an integer ID. Invoke resolves the ID
 * through the private indexer. On a miss, the indexer takes a writer lock and calls
 * CreateFunction: the node from m_params supplies the emitted method and m_types supplies its
 * delegate type. The node's IsVisible bit decides whether the delegate is pre-bound, and its
 * IsExpanded bit decides whether the invoker is kept. All access goes through the lazily created
 * Instance2 singleton, and the reflection wrapper is removed from exceptions the invoked code
 * throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;

/// <summary>
/// Dynamic Method Invoker Collection
/// </summary>
internal sealed partial class DynamicMethodCache : IDisposable
{
    #region declare singleton implementation

    /// <summary>
    /// Written only by Instance2; it is volatile so that the unlocked null check there sees a fully
    /// constructed object.
    /// </summary>
    public static volatile DynamicMethodCache Instance = null;
    private static readonly object _lock = new object();

    #endregion

    private ReaderWriterLock m_rw = null;
    private Dictionary<int, DelegateInvoker> m_dic = null;
    private ProcessorRegistry m_params = null;
    private DynamicLoader m_types = null;

    public static DynamicMethodCache Instance2
    {
        get
        {
            if (Instance == null)
            {
                lock (_lock)
                {
                    if (Instance == null)
                    {
                        Instance = new DynamicMethodCache();
                        // The singleton lives for the whole process, so its finalizer is
                        // suppressed and Dispose(false) is never run by the GC for it.
                        GC.SuppressFinalize(Instance);
                    }
                }
            }
            return Instance;
        }
    }

    /// <summary>
    /// Dynamic Method Invoker Collection constructor
    /// </summary>
    private DynamicMethodCache()
    {
        m_rw = new ReaderWriterLock();
        m_dic = new Dictionary<int, DelegateInvoker>();
        m_params = new ProcessorRegistry();
        m_types = new DynamicLoader();
        GC.SuppressFinalize(m_params);
    }

    /// <summary>
    /// Dynamic Method Invoker Collection destructor
    /// </summary>
    ~DynamicMethodCache()
    {
        Dispose(false);
    }

    /// <summary>
    /// Invoke a dynamic method
    /// </summary>
    /// <param name="dynamicMethodID">Dynamic Method ID</param>
    /// <param name="target">target</param>
    /// <param name="args">input paramenters</param>
    /// <returns>result</returns>
    public static object Invoke(int dynamicMethodID, object target, params object[] args)
    {
        // Look up for a cached invoker for the specified dynamic method
        DelegateInvoker invoker = null;

        try
        {
            // Any lookup or build failure is wrapped again here with the ID. This includes the
            // InvalidOperationException from CreateFunction, so build errors arrive nested two
            // levels deep.
            invoker = DynamicMethodCache.Instance2[dynamicMethodID];
        }
        catch (Exception exc)
        {

            throw new InvalidOperationException(
                String.Format("Failed to load dynamic method {0}: {1}",
                dynamicMethodID, exc.Message), exc);
        }
        try
        {
            return invoker.Invoke(target, args);
        }
        catch (System.Reflection.TargetInvocationException ex)
        {
            // DynamicInvoke wraps exceptions thrown by the called method in
            // TargetInvocationException; rethrowing the inner one lets callers catch the original
            // exception type.
            if (ex.InnerException != null)
                throw ex.InnerException;
            else
                throw;
        }
    }

    /// <summary>
    /// Dispose
    /// </summary>
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
    /// <summary>
    /// Get cached or created invoker
    /// </summary>
    private DelegateInvoker this[int dynamicMethodHash]
    {
        get
        {
            // acquire a read-write lock, wait infinite 
            m_rw.AcquireReaderLock(-1);
            DelegateInvoker invoker;
            try
            {
                if (m_dic.TryGetValue(dynamicMethodHash, out invoker) == true)
                {

                    return invoker;
                }
                else
                {
                    // UpgradeToWriterLock releases the reader lock before the writer lock is
                    // granted, so another thread may add the same ID in between. The second
                    // TryGetValue catches that case and stops the method from being built twice.
                    LockCookie lockCookie = m_rw.UpgradeToWriterLock(-1);
                    try
                    {
                        if (m_dic.TryGetValue(dynamicMethodHash, out invoker) == true)
                        {

                            return invoker;
                        }
                        else
                        {
                            // CreateFunction stores the result only when the node has IsExpanded
                            // set. Otherwise every call for that ID takes this writer path and
                            // emits again; for example, a non-expanded ID 42 is rebuilt on each
                            // Invoke.
                            invoker = CreateFunction(dynamicMethodHash);
                            return invoker;
                        }
                    }
                    finally
                    {
                        // Downgrading gives back the reader lock that the outer finally releases;
                        // without it, ReleaseReaderLock would run on a lock this thread no longer
                        // holds as reader.
                        m_rw.DowngradeFromWriterLock(ref lockCookie);
                    }
                }
            }
            finally
            {
                // release the lock
                m_rw.ReleaseReaderLock();
            }

        }
    }
    public static Stream GetStream(string xml)
    {
        return GetXMLStreamNET45(xml);
    }

    private static Stream GetXMLStreamNET45(string xml)
    {
        return null;
    }

    /// <summary>
    /// CreateFunction
    /// </summary>
    /// <param name="pathDynamicMethodHash"></param>
    /// <returns></returns>
    private DelegateInvoker CreateFunction(int pathDynamicMethodHash)
    {
        DynamicMethod dynMeth = null;
        Type dynType = null;
        DelegateInvoker objProcessFactory = null;
        // This call sits outside the try, so a failure here is not wrapped by the catch below,
        // only by the wrapper in Invoke.
        ModuleNode dynamicMethodParameter = m_params.GetNode(pathDynamicMethodHash);
        try
        {
            MethodEmitter dynamicMethodHelper = new MethodEmitter(dynamicMethodParameter);
            dynMeth = dynamicMethodHelper.GetDynamicDelegate();
            // The delegate type is built from the emitted method's return and parameter types, so
            // CreateDelegate in DelegateInvoker can bind the method to it.
            dynType = m_types.Create(dynamicMethodParameter.DynmethTypeDynamicMethodHash, dynamicMethodHelper.ReturnType, dynamicMethodHelper.ParameterTypes);

            objProcessFactory = new DelegateInvoker(
                dynMeth, dynType, dynamicMethodParameter.IsVisible);

            // This dictionary write relies on the writer lock that the indexer holds while it
            // calls this method.
            if (dynamicMethodParameter.IsExpanded)
                m_dic[pathDynamicMethodHash] = objProcessFactory;
        }
        catch (Exception exc)
        {
            throw new InvalidOperationException(
                String.Format("Error dynamic method {0}: {1}",
                pathDynamicMethodHash, exc.ToString()), exc);
        }

        return objProcessFactory;
    }
}
