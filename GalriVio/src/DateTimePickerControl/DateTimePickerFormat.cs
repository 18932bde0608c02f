/*
 * Two display formats, long and short, for a date picker.
 */
using System.Windows.Forms;

namespace DateTimePickerControl
{
	public enum DateTimePickerFormat
	{
		Long,
		Short
	}
}
