/*
 * Helpers that edit directory entries through System.DirectoryServices. One sets a single property
 * value; the other adjusts the .cs mapping inside an entry's ScriptMaps list.
 */
using System;
using System.DirectoryServices;

public class InstallCommon
{
	public static void changeValue(DirectoryEntry entry, string strProp, object value)
	{
		PropertyValueCollection values;

		// A null value changes nothing, and a value whose text is empty clears the property.
		// Otherwise the value is added or replaces the first one. The != compares references, so
		// an equal but distinct object is still written.
		if (value != null)
		{
			values = entry.Properties[strProp];
			if (values.Count == 0)
			{
				if (value.ToString() == "")
					values.Clear();
				else
					values.Add(value);
			}
			else if (values[0] != value)
			{
				if (value.ToString() == "")
					values.Clear();
				else
					values[0] = value;
			}
		}
	}

	public static void FixCSAppMapping(DirectoryEntry dir)
	{
		object[] maps;

		maps = (object[])dir.Properties["ScriptMaps"].Value;
		for (int i = 0; i < maps.Length; i++)
		{
			object o = maps[i];
			if (o.ToString().StartsWith(".cs,"))
			{
				Console.WriteLine(o.ToString());
				string[] maptokens;
				int originalValue;
				int newvalue;
				bool changed;
				bool needsGetPost;
				bool needsGet;

				// Entries are comma-separated, and ".cs,x.dll,5,GET" becomes
				// ".cs,x.dll,1,GET,POST". The third field is forced to 1. When verbs are listed,
				// POST and GET are added if missing, by exact, case-sensitive match.
				maptokens = o.ToString().Split(',');
				originalValue = int.Parse(maptokens[2]);

				changed = false;
				if (originalValue != 1)
				{
					newvalue = 1;
					maptokens[2] = newvalue.ToString();
					changed = true;
				}

				needsGetPost = true;
				needsGet = true;
				if (maptokens.Length > 3)
				{
					needsGetPost = false;
					needsGet = false;
					for (int j = 3; j < maptokens.Length; j++)
					{
						if (maptokens[j].Equals("POST"))
						{
							needsGetPost = true;
						}
						if (maptokens[j].Equals("GET"))
						{
							needsGet = true;
						}
					}
					if (!needsGetPost)
					{
						string[] temp;

						temp = new string[maptokens.Length + 1];
						Array.Copy(maptokens, temp, maptokens.Length);
						temp[temp.Length - 1] = "POST";
						maptokens = temp;
						changed = true;
					}
					if (!needsGet)
					{
						string[] temp;

						temp = new string[maptokens.Length + 1];
						Array.Copy(maptokens, temp, maptokens.Length);
						temp[temp.Length - 1] = "GET";
						maptokens = temp;
						changed = true;
					}
				}

				if (changed)
				{
					maps[i] = string.Join(",", maptokens);
					dir.Properties["ScriptMaps"].Value = maps;
					dir.CommitChanges();
				}
				// Only the first .cs entry is handled, and changes are committed only when
				// something differed.
				break;
			}
		}
	}
}
