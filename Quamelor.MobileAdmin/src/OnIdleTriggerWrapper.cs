/*
 * Wraps a trigger that runs when the machine is idle. The trigger has no settings, so the form is
 * only a label and a Save button, and reading it changes nothing.
 */
namespace Quamelor.MobileAdmin
{
	using TaskScheduler;

	/// <summary>
	/// Summary description for OnIdleTriggerWrapper.
	/// </summary>
	internal class OnIdleTriggerWrapper : TriggerWrapper
	{
		OnIdleTrigger trigger;
		
		public OnIdleTriggerWrapper(OnIdleTrigger trigger) : base()
		{
			// A null argument is replaced by a fresh trigger, so Trigger never returns null.
			if (trigger == null)
				this.trigger = new OnIdleTrigger();
			else
				this.trigger = trigger;
		}

		#region Properties
		public override Trigger Trigger
		{
			get { return trigger; }
		}

		public override string Description
		{
			get { return GetLocalString("Run When Idle"); }
		}
		#endregion

		public override void WriteForm(XmlForm form)
		{
			form.AddLabel(GetLocalString("Run When Idle"));
			form.AddSubmit(GetLocalString("Save"));
		}

		/// <summary>
		/// Left empty because the form has no input fields.
		/// </summary>
		public override void ReadForm(System.Collections.Specialized.NameValueCollection form)
		{
		}

	}
}
