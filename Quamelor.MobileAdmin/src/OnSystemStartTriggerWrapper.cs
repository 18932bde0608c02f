/*
 * Wraps a trigger that runs at system startup. The form shows a label and a Save button and has
 * nothing to read back, because the trigger carries no settings.
 */
namespace Quamelor.MobileAdmin
{
	using TaskScheduler;

	/// <summary>
	/// Summary description for OnSystemStartTriggerWrapper.
	/// </summary>
	internal class OnSystemStartTriggerWrapper : TriggerWrapper
	{
		OnSystemStartTrigger trigger;
		
		public OnSystemStartTriggerWrapper(OnSystemStartTrigger trigger) : base()
		{
			// A null argument is replaced by a new default trigger, so the Trigger property is
			// never null.
			if (trigger == null)
				this.trigger = new OnSystemStartTrigger();
			else
				this.trigger = trigger;
		}

		#region Properties
		public override string Description
		{
			get { return GetLocalString("Run At Startup"); }
		}

		public override Trigger Trigger
		{
			get { return trigger; }
		}
		#endregion

		public override void WriteForm(XmlForm form)
		{
			form.AddLabel(GetLocalString("Run At Startup"));
			form.AddSubmit(GetLocalString("Save"));
		}

		/// <summary>
		/// Left empty because the form has no editable fields.
		/// </summary>
		public override void ReadForm(System.Collections.Specialized.NameValueCollection form)
		{
		}
	}
}
