/*
 * Provides byte-array formatting, dotted-quad address checking and a process-wide password store
 * keyed by serial.
 */
using System;
using System.Text;
using Microsoft.Win32;
using System.Collections.Generic;
using System.Linq;


namespace PelleRio
{
	public class Utils
	{
		public static string toString(byte[] bytes, string separator, bool hexadecimal = false)
		{
			StringBuilder s = new StringBuilder("");
			foreach (byte b in bytes)
			{
				if (hexadecimal)
				{
					s.AppendFormat("{0:x2}", b);
				}
				else
				{
					s.Append(b);
				}
				s.Append(separator);
			}
			if (s.Length > 0)
				s.Remove(s.Length - separator.Length, separator.Length);

			return s.ToString();
		}

		public static bool Validate(string str)
		{
			str = str.Trim();
			if (str.Length == 0)
				return false;

			foreach (char c in str)
			{
				if ((c < '0' || c > '9') && (c != '.'))
					return false;
			}

			if (str.Count(c => c == '.') != 3)
				return false;

			return str.Split('.').All(part => int.TryParse(part, out int number) && number <= 255);
		}

	}


	public class ValidPassword
	{
		/// <summary>
		/// Static and shared by the whole process: Add overwrites an existing entry, and Get
		/// returns null for an unknown serial.
		/// </summary>
		private static Dictionary<string, string> passwords = new Dictionary<string, string>();

		public static void Add(string serial_id, string authkey)
		{
			string currentValue;
			if (passwords.TryGetValue(serial_id, out currentValue))
			{
				if (currentValue == authkey)
					return;

				passwords[serial_id] = authkey;
				return;
			}
			passwords.Add(serial_id, authkey);
		}

		public static string Get(string serial_id)
		{
			string currentValue;
			if (passwords.TryGetValue(serial_id, out currentValue))
				return currentValue;

			return null;
		}

		public static void Remove(string serial_id)
		{
			passwords.Remove(serial_id);
		}
	}
}
