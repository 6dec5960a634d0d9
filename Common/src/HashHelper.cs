/*
 * Combines the hash codes of several values, or of a sequence's elements, by multiplying the
 * running hash by 31 and adding the next code; one variant ignores element order. Wildcard turns
 * shell-style * and ? patterns into an anchored regular expression.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Common
{
	public static class HashHelper
	{
		public static int GetHashCode<T1, T2>(T1 arg1, T2 arg2)
		{
			// Example: hashes 2 and 5 give 31*2+5 = 67. Swapping the arguments gives 161, so order
			// matters. Overflow wraps in the default unchecked context.
			return 31 * arg1.GetHashCode() + arg2.GetHashCode();
		}

		public static int GetHashCode<T1, T2, T3>(T1 arg1, T2 arg2, T3 arg3)
		{
			int hash = arg1.GetHashCode();
			hash = 31 * hash + arg2.GetHashCode();
			return 31 * hash + arg3.GetHashCode();
		}

		public static int GetHashCode<T1, T2, T3, T4>(T1 arg1, T2 arg2, T3 arg3, T4 arg4)
		{
			int hash = arg1.GetHashCode();
			hash = 31 * hash + arg2.GetHashCode();
			hash = 31 * hash + arg3.GetHashCode();
			return 31 * hash + arg4.GetHashCode();
		}

		public static int GetHashCode<T>(T[] list)
		{
			// An empty array returns 0. A null element throws NullReferenceException when its
			// GetHashCode is called.
			int hash = 0;
			foreach (T item in list)
			{
				hash = 31 * hash + item.GetHashCode();
			}
			return hash;
		}

		public static int GetHashCode<T>(IEnumerable<T> list)
		{
			int hash = 0;
			foreach (T item in list)
			{
				hash = 31 * hash + item.GetHashCode();
			}
			return hash;
		}

		/// <summary>
		/// Summing makes {a,b} and {b,a} hash alike; the final count term keeps sequences with
		/// equal sums but different lengths apart.
		/// </summary>
		public static int GetHashCodeForOrderNoMatterCollection<T>(IEnumerable<T> list)
		{
			int sum = 0;
			int count = 0;
			foreach (T item in list)
			{
				sum += item.GetHashCode();
				++count;
			}
			return 31 * sum + count.GetHashCode();
		}
	}

	public class Wildcard : Regex
	{
		public static string WildcardToRegex(string pattern)
		{
			if (pattern == null)
			{
				return "";
			}

			// Escape turns * into \* and ? into \?, and these are then replaced with .* and .
			// respectively. Example: "a*.txt" becomes "^a.*\.txt$". A null pattern gives "", which
			// matches any input.
			return "^" + Regex.Escape(pattern).
							Replace("\\*", ".*").
							Replace("\\?", ".") + "$";
		}

		public Wildcard(string pattern) : base(WildcardToRegex(pattern)) { }
		public Wildcard(string pattern, RegexOptions options) : base(Wildcard.WildcardToRegex(pattern), options) { }
	}
}
