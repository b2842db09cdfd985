/*
 * Reads a WeakReference's target as T. It returns null when the reference is null, when the target
 * is collected or of another type, or when reading the target throws InvalidOperationException.
 */
using System;

internal class WeakRefHelper
{
    public static T GetTarget<T>(WeakReference weakReference) where T : class
    {
        if (weakReference == null)
            return default(T);

        T targetObject;

        try
        {
            targetObject = weakReference.Target as T;
        }
        catch (InvalidOperationException)
        {
            targetObject = default(T);
        }

        return targetObject;
    }
}
