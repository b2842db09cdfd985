/*
 * Returns a collection's internal array by reading non-public instance fields through reflection:
 * a field on the collection, a second field on that value, and a third field on the second value
 * that holds the T[]. FieldInfo lookups are cached per runtime collection type, and null is
 * returned when a field is missing, inaccessible, null or not a T[].
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using System.Security;

internal class CollectionArrayReader
{

	private static Dictionary<Type, CachedFields> cache;
	public static T[] GetInternalArray<T>(ICollection<T> collection)
	{
		Type collectionType;
		bool isCached;
		T[] result = null;
		// Collections of six or fewer elements return null before any reflection or caching
		// happens.
		if (collection.Count <= 6)
		{
			return null;
		}
		collectionType = collection.GetType();
		if (cache == null)
		{
			cache = new Dictionary<Type, CachedFields>();
		}
		CachedFields cachedFields;
		isCached = cache.TryGetValue(collectionType, out cachedFields);
		FieldInfo outerField, innerField, arrayField;
		if (isCached)
		{
			outerField = cachedFields.OuterField;
			innerField = cachedFields.InnerField;
			arrayField = cachedFields.ArrayField;
		}
		else
		{
			try
			{
				outerField = collectionType.GetField(StringResources.Lookup("", 61082), BindingFlags.Instance | BindingFlags.NonPublic);
				if (outerField != null)
				{
					innerField = outerField.FieldType.GetField(StringResources.Lookup("", 61973), BindingFlags.Instance | BindingFlags.NonPublic);
				}
				else
				{
					innerField = null;
				}
			}
			catch (Exception ex)
			{
				if (ex is SecurityException || ex is FieldAccessException)
				{
					outerField = null;
					innerField = null;
				}
				else
				{
					throw;
				}
			}
			cachedFields = new CachedFields
			{
				OuterField = outerField,
				InnerField = innerField,
				ArrayField = null,
			};
			// Failed lookups are cached too, so a type without these fields is not searched again
			// and returns null at the next check.
			cache.Add(collectionType, cachedFields);
		}
		if (outerField == null || innerField == null)
		{
			return null;
		}
		try
		{
			object outerValue = outerField.GetValue(collection);
			if (outerValue != null)
			{
				object innerValue = innerField.GetValue(outerValue);
				if (innerValue != null)
				{
					if (isCached)
					{
						arrayField = cachedFields.ArrayField;
					}
					else
					{
						// The third field is searched on the inner value's runtime type only on
						// the first call for a collection type.
						arrayField = innerValue.GetType().GetField(StringResources.Lookup("", 60940), BindingFlags.Instance | BindingFlags.NonPublic);
						cachedFields.ArrayField = arrayField;
					}
					if (arrayField != null)
					{
						// The as cast gives null when the field holds something other than a T[].
						result = arrayField.GetValue(innerValue) as T[];
					}
				}
			}
		}
		catch (Exception ex)
		{
			// Security or access failures replace the cache entry with empty fields, so later
			// calls for this type return null without reflecting; other exceptions propagate.
			if (ex is SecurityException || ex is FieldAccessException)
			{
				cachedFields = new CachedFields
				{
					OuterField = null,
					InnerField = null,
					ArrayField = null,
				};
				cache[collectionType] = cachedFields;
				result = null;
			}
			else
			{
				throw;
			}
		}
		return result;
	}
	private class CachedFields
	{
		public FieldInfo OuterField;
		public FieldInfo InnerField;
		public FieldInfo ArrayField;

	}
}
