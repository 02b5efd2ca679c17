/*
 * Helpers that grow an array by one item and lower a string's first letter.
 */
using System;

namespace raksha{

public static class Utils{
	public static void AddToArray<T>(ref T[] array, T item){
		Array.Resize(ref array, (array == null ? 0 : array.Length) + 1);
		array[array.Length - 1] = item;
	}

	public static string LowerInitial(this string s){
		// Null or empty strings are returned unchanged, and "IdLabel" becomes "idLabel".
		return string.IsNullOrEmpty(s) ? s : char.ToLower(s[0]) + s.Substring(1);
	}
}

}
