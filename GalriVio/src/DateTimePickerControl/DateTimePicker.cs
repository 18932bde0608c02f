namespace DateTimePickerControl
{
	/// <summary>
	/// A date picker that may be left blank: its check box, unchecked, means no date.
	/// </summary>
	public class DateTimePicker : System.Windows.Forms.DateTimePicker
	{
		public bool BlankAllowed
		{
			get { return ShowCheckBox; }
			set { ShowCheckBox = value; }
		}

		public bool Blank
		{
			get { return !Checked; }
			set { Checked = !value; }
		}

		public new DateTimePickerFormat Format
		{
			get { return base.Format == System.Windows.Forms.DateTimePickerFormat.Long ? DateTimePickerFormat.Long : DateTimePickerFormat.Short; }
			set { base.Format = value == DateTimePickerFormat.Long ? System.Windows.Forms.DateTimePickerFormat.Long : System.Windows.Forms.DateTimePickerFormat.Short; }
		}
	}
}
