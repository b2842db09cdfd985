/*
 * Hands an exception to a handler found by reflection in the namespace of AssemblyLicenseHelper.
 * The handler is queued on the current thread's dispatcher at idle priority; when no handler is
 * found, the exception is thrown again here.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Windows.Threading;

internal class ExceptionReporter
{
	[DebuggerNonUserCode]
	public static void ReportException(Exception exception)
	{
		MethodInfo handlerMethod = null;
		string handlerNamespace = typeof(AssemblyLicenseHelper).Namespace;

		foreach (Type type in typeof(ExceptionReporter).Assembly.GetTypes())
		{
			if (type.Namespace == handlerNamespace)
			{
				MethodInfo[] methods = type.GetMethods(BindingFlags.Static | BindingFlags.NonPublic);
				// A type qualifies only when it has exactly one static non-public method and that
				// method returns Exception; the first match in GetTypes order wins.
				if (methods.Length == 1 && methods[0].ReturnType == typeof(Exception))
				{
					handlerMethod = methods[0];
					break;
				}
			}
		}

		if (handlerMethod != null)
		{
			Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, Delegate.CreateDelegate(typeof(ExceptionDispatchHandler), handlerMethod), exception);
			return;
		}

		throw exception;
	}

	private delegate Exception ExceptionDispatchHandler(Exception exception);
}
