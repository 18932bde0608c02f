using System.Windows.Forms;

namespace GalriVio
{
	public enum LVSortMode
	{
		Descending = -1, // Sorted Z..A or 9..0
		None = 0,      // Not sorted
		Ascending = 1  // Sorted A..Z or 0..9
	}

	// Column Formatting
	public enum LVColFormat
	{
		Txt = 0,      // Text
		Numeric = 1
	}
}
