using System;
using System.Reflection;
using System.Windows.Threading;

/// <summary>
///    This class contains helper method for delayed exception throwing.
/// </summary>
internal class ExceptionRethrower
{
    /// <summary>
    /// Finds the only static non-public method that returns an Exception in the product namespace and calls it later on the current Dispatcher.
    /// When no such method exists, the exception is thrown immediately.
    /// </summary>
    [System.Diagnostics.DebuggerNonUserCode]
    public static void Rethrow(Exception ex)
    {
        string entryAssemblyNamespace = typeof(ProductInfo).Namespace;

        MethodInfo delayedExceptionMethod = null;
        foreach (Type type in typeof(ExceptionRethrower).Assembly.GetTypes())
        {
            if (type.Namespace == entryAssemblyNamespace)
            {
                MethodInfo[] methods = type.GetMethods(BindingFlags.Static | BindingFlags.NonPublic);

                if (methods.Length == 1 && methods[0].ReturnType == typeof(Exception))
                {
                    delayedExceptionMethod = methods[0];
                    break;
                }
            }
        }

        if (delayedExceptionMethod != null)
        {
            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, Delegate.CreateDelegate(typeof(ExceptionHandler), delayedExceptionMethod), ex);
            return;
        }

        throw ex;
    }

    private delegate Exception ExceptionHandler(Exception exception);
}
