/*
 * String helpers the dispatcher client uses for checksums, case-insensitive search and parsing
 * service replies.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using BraroNia.Network;

namespace BraroNia.Network
{
	static class StringExtensions
	{
		/// <summary>
		/// Each hash byte becomes two lowercase hex digits, so the 16-byte MD5 yields 32
		/// characters.
		/// </summary>
		public static string GetMD5ChecksumHex(this string toHash)
		{
			byte[] hash = MD5.Create ().ComputeHash (Encoding.UTF8.GetBytes (toHash));
			// http://blogs.msdn.com/b/bclteam/archive/2006/05/10/592737.aspx
			StringBuilder builder = new StringBuilder ();
			for (int i = 0; i < hash.Length; i++)
			{
				builder.Append (hash [i].ToString ("x2"));
			}
			return builder.ToString ();
		}

		public static bool Contains(this string source, string toCheck, StringComparison comp) 
		{
			return source.IndexOf(toCheck, comp) >= 0;
		}

		/// <summary>
		/// Throws FormatException on non-numeric text.
		/// </summary>
		public static int ToInt32(this string source)
		{
			return Convert.ToInt32 (source);
		}

		public static T JsonConvertTo<T>(this string source)
		{
			return JsonConvert.DeserializeObject<T> (source);
		}

		public static Guid ToGuid(this string source)
		{
			return Guid.Parse (source);
		}
	}
}
