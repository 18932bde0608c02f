/*
 * Array list of strings whose lookups ignore case: Contains and Remove both go through the
 * overridden IndexOf, which lowercases both sides and returns the first match.
 */
using System;
using System.Collections;

namespace Quamelor
{
	public class CaseInsensitiveStringCollection : ArrayList
	{
		public CaseInsensitiveStringCollection() : base()
		{}
		public CaseInsensitiveStringCollection(ICollection c) : base(c)
		{}
		
		public override bool Contains(object item)
		{
			return (IndexOf(item) >= 0);
		}
		public override int IndexOf(object value)
		{
			if (value is string)
			{
				string s = ((string)value).ToLower();
				for (int i=0; i<Count; i++)
				{
					if (this[i] != null && this[i].ToLower() == s)
						return i;
				}
				return -1;
			}
			// Values that are not strings fall back to the ordinary equality search.
			return base.IndexOf (value);
		}
		
		public override void Remove(object obj)
		{
			int i = IndexOf(obj);
			if (i >= 0)
				RemoveAt(i);
		}

		public new string this [int index]
		{
			get { return (string)base[index]; }
			set { base[index] = value; }
		}
	}
}
