/*
 * Orders dotted OIDs numerically per component: 1.3.10 after 1.3.9, and 1.3 before 1.3.1.
 */
using System;
using System.Collections.Generic;

namespace QuateTec
{
	[Serializable]
	class IdComparer : IComparer<string> {
		public int Compare(string x, string y) {
			string[] a = x.ToString().Split(new char[] { '.' });
			string[] b = y.ToString().Split(new char[] { '.' });

			int index = 0;
			while (index < a.Length && index < b.Length) {
				if (a[index] != b[index]) {
					// Convert.ToUInt32 throws if a differing component is not a number.
					if (Convert.ToUInt32(a[index]) < Convert.ToUInt32(b[index]))
						return -1;
					return 1;
				}
				index++;
			}

			if (a.Length < b.Length)
				return -1;
			if (a.Length > b.Length)
				return 1;

			return 0;
		}
	}
}
