/// <summary>
/// Gives array access to the contents of WPF point, vector and integer collections. When it can, it
/// reads a collection's internal backing array through three non-public fields: one read from the
/// collection, one from that result, and one holding the array. Otherwise it copies the items into
/// a new array. Field maps for Point3DCollection, PointCollection, Vector3DCollection and
/// Int32Collection are built once and kept in static fields, while any other collection type gets a
/// new map on every call. Callers should check the copied flag: when it is false, the array
/// returned is the collection's own storage, not a copy.
/// </summary>
internal class CollectionArrayCache
{
	private class ArrayFieldMap
	{
		public System.Reflection.FieldInfo ItemsHolderField;

		public System.Reflection.FieldInfo ListField;

		public System.Reflection.FieldInfo ArrayField;
	}

	/// <summary>
	/// AsArrayIfLarge returns lists with fewer than 30 items unchanged, with copied set to false.
	/// </summary>
	private const int MinArrayCount = 30;

	private static object syncRoot = new object();

	private static CollectionArrayCache.ArrayFieldMap point3DCollectionMap;

	private static CollectionArrayCache.ArrayFieldMap pointCollectionMap;

	private static CollectionArrayCache.ArrayFieldMap vector3DCollectionMap;

	private static CollectionArrayCache.ArrayFieldMap int32CollectionMap;

	/// <summary>
	/// Builds all four cached maps up front, using small sample collections created with capacity
	/// 10. GetFieldMap also fills in any map that is still missing, on first use.
	/// </summary>
	public static void EnsureAccessors()
	{
		lock (syncRoot)
		{
			if (CollectionArrayCache.point3DCollectionMap == null)
			{
				CollectionArrayCache.CreateFieldMap(new System.Windows.Media.Media3D.Point3DCollection(10), out CollectionArrayCache.point3DCollectionMap);
			}
			if (CollectionArrayCache.pointCollectionMap == null)
			{
				CollectionArrayCache.CreateFieldMap(new System.Windows.Media.PointCollection(10), out CollectionArrayCache.pointCollectionMap);
			}
			if (CollectionArrayCache.vector3DCollectionMap == null)
			{
				CollectionArrayCache.CreateFieldMap(new System.Windows.Media.Media3D.Vector3DCollection(10), out CollectionArrayCache.vector3DCollectionMap);
			}
			if (CollectionArrayCache.int32CollectionMap == null)
			{
				CollectionArrayCache.CreateFieldMap(new System.Windows.Media.Int32Collection(10), out CollectionArrayCache.int32CollectionMap);
			}
		}
	}

	public static System.Collections.Generic.IList<T> AsArrayIfLarge<T>(System.Collections.Generic.IList<T> list)
	{
		return CollectionArrayCache.AsArrayIfLarge(list, out var _);
	}

	public static int[] GetTriangleIndices(System.Windows.Media.Int32Collection indices)
	{
		bool copied = default(bool);
		// This array may be the collection's own backing array. When it is trimmed below, the
		// result is a new array instead.
		int[] array = CollectionArrayCache.CopyToArray(indices, out copied);
		// Drops trailing indices that do not make a whole triangle. Example: 8 indices give 8 - 8
		// % 3 = 6, so two triangles are kept.
		if (array.Length % 3 != 0)
		{
			int wholeTrianglesLength = array.Length - array.Length % 3;
			int[] trimmedArray = new int[wholeTrianglesLength];
			System.Array.Copy(array, trimmedArray, wholeTrianglesLength);
			array = trimmedArray;
		}
		return array;
	}

	public static System.Collections.Generic.IList<T> AsArrayIfLarge<T>(System.Collections.Generic.IList<T> list, out bool copied)
	{
		if (list.Count < MinArrayCount)
		{
			copied = false;
			return list;
		}
		// For a Point3D, Vector3D, Point or Int32 collection, CopyToArray always returns an array
		// for a non-null list, so the list itself is the fallback only when CopyToArray returns
		// null.
		T[] result = CollectionArrayCache.CopyToArray(list, out copied);
		if (result != null)
		{
			return result;
		}
		return list;
	}

	public static T[] CopyToArray<T>(System.Collections.Generic.IList<T> list)
	{
		return CollectionArrayCache.CopyToArray(list, out var _);
	}

	public static T[] CopyToArray<T>(System.Collections.Generic.IList<T> list, out bool copied)
	{
		if (list == null)
		{
			copied = false;
			return null;
		}
		int count = list.Count;
		T[] result = CollectionArrayCache.GetBackingArray(list);
		// A backing array usually has spare capacity beyond Count. Example: capacity 10 holding 7
		// items gives a length of 10, not 7. Only an array whose length equals Count is handed out
		// directly; any other case takes a copy.
		if (result == null || result.Length != count)
		{
			if (list is System.Windows.Media.Media3D.Point3DCollection)
			{
				System.Windows.Media.Media3D.Point3D[] array = new System.Windows.Media.Media3D.Point3D[count];
				(list as System.Windows.Media.Media3D.Point3DCollection).CopyTo(array, 0);
				result = (array as T[]);
			}
			else if (list is System.Windows.Media.Media3D.Vector3DCollection)
			{
				System.Windows.Media.Media3D.Vector3D[] array = new System.Windows.Media.Media3D.Vector3D[count];
				(list as System.Windows.Media.Media3D.Vector3DCollection).CopyTo(array, 0);
				result = (array as T[]);
			}
			else if (list is System.Windows.Media.PointCollection)
			{
				System.Windows.Point[] array = new System.Windows.Point[count];
				(list as System.Windows.Media.PointCollection).CopyTo(array, 0);
				result = (array as T[]);
			}
			else if (list is System.Windows.Media.Int32Collection)
			{
				int[] array = new int[count];
				(list as System.Windows.Media.Int32Collection).CopyTo(array, 0);
				result = (array as T[]);
			}
			else
			{
				// Collection types other than the four handled above are always copied with LINQ.
				result = System.Linq.Enumerable.ToArray(list);
			}
			copied = true;
		}
		else
		{
			copied = false;
		}
		return result;
	}

	public static T[] GetBackingArray<T>(System.Collections.Generic.IList<T> list)
	{
		T[] result = null;
		// Lists of 6 or fewer items never yield a backing array, so CopyToArray copies them.
		if (list.Count <= 6)
		{
			return null;
		}
		CollectionArrayCache.ArrayFieldMap fieldMap = CollectionArrayCache.GetFieldMap(list);
		if (fieldMap == null)
		{
			return null;
		}
		// The backing array is read in three steps. If any step finds null, or the array is not of
		// type T[], the result is null and the caller copies instead.
		object itemsHolder = fieldMap.ItemsHolderField.GetValue(list);
		if (itemsHolder != null)
		{
			object itemsList = fieldMap.ListField.GetValue(itemsHolder);
			if (itemsList != null)
			{
				result = (fieldMap.ArrayField.GetValue(itemsList) as T[]);
			}
		}
		return result;
	}

	private static CollectionArrayCache.ArrayFieldMap GetFieldMap(object collection)
	{
		if (collection is System.Windows.Media.Media3D.Point3DCollection)
		{
			if (CollectionArrayCache.point3DCollectionMap == null)
			{
				CollectionArrayCache.CreateFieldMap(collection, out CollectionArrayCache.point3DCollectionMap);
			}
			return CollectionArrayCache.point3DCollectionMap;
		}
		if (collection is System.Windows.Media.Media3D.Vector3DCollection)
		{
			if (CollectionArrayCache.vector3DCollectionMap == null)
			{
				CollectionArrayCache.CreateFieldMap(collection, out CollectionArrayCache.vector3DCollectionMap);
			}
			return CollectionArrayCache.vector3DCollectionMap;
		}
		if (collection is System.Windows.Media.PointCollection)
		{
			if (CollectionArrayCache.pointCollectionMap == null)
			{
				CollectionArrayCache.CreateFieldMap(collection, out CollectionArrayCache.pointCollectionMap);
			}
			return CollectionArrayCache.pointCollectionMap;
		}
		if (collection is System.Windows.Media.Int32Collection)
		{
			if (CollectionArrayCache.int32CollectionMap == null)
			{
				CollectionArrayCache.CreateFieldMap(collection, out CollectionArrayCache.int32CollectionMap);
			}
			return CollectionArrayCache.int32CollectionMap;
		}
		// Maps for other collection types are not cached, so the fields are looked up again on
		// every call.
		CollectionArrayCache.CreateFieldMap(collection, out var fieldMap);
		return fieldMap;
	}

	/// <summary>
	/// Needs a live collection instance, because the types holding the second and third fields are
	/// taken from the runtime values.
	/// </summary>
	private static void CreateFieldMap(object collection, out CollectionArrayCache.ArrayFieldMap fieldMap)
	{
		System.Reflection.FieldInfo listField = null;
		System.Reflection.FieldInfo arrayField = null;
		try
		{
			System.Reflection.FieldInfo itemsHolderField = collection.GetType().GetField(StringResources.Lookup("", 59545), System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
			if (itemsHolderField != null)
			{
				listField = itemsHolderField.FieldType.GetField(StringResources.Lookup("", 57581), System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
				if (listField != null)
				{
					object itemsHolder = itemsHolderField.GetValue(collection);
					// If the sample collection's holder or list object is null, no array field is
					// found and the map stays null.
					if (itemsHolder != null)
					{
						object itemsList = listField.GetValue(itemsHolder);
						if (itemsList != null)
						{
							arrayField = itemsList.GetType().GetField(StringResources.Lookup("", 57553), System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
						}
					}
				}
			}
			// A map is returned only when all three fields were found. A partial lookup, or any
			// exception thrown during the lookup, yields null.
			if (itemsHolderField != null && listField != null && arrayField != null)
			{
				fieldMap = new ArrayFieldMap
				{
					ItemsHolderField = itemsHolderField,
					ListField = listField,
					ArrayField = arrayField
				};
			}
			else
			{
				fieldMap = null;
			}
		}
		catch
		{
			fieldMap = null;
		}
	}
}
