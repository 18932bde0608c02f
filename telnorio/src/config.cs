/*
 * Shows a four-tab settings form for the main, network, log and GPS options, and keeps a second
 * copy of every setting in public fields. Values move from the controls to those fields through
 * apply, which runs from the apply button, from saving and whenever the form loses activation;
 * apply also resets the main form's GPS timer interval. saveconfig writes each control's value as
 * text under a section and key through the configuracion object, then applies. loadconfig reads
 * each key back, stores it in its field and pushes it into the control. Combo settings are stored
 * as list positions, so the item order built in InitializeComponent is part of the stored format.
 */
#pragma warning disable 1591

using System;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Microsoft.VisualBasic;

namespace telnorio
{
    /// <summary>
    /// One instance is both the editor and the holder of the applied settings: the public cm_, cn_,
    /// cl_ and cg_ fields keep the last applied values, while the controls may hold edits that have
    /// not been applied yet.
    /// </summary>
    public class config : System.Windows.Forms.Form
	{
		//Form overrides dispose to clean up the component list.
		#region Dispose Method Plus

		protected override void Dispose(bool disposing)
		{
			// Nothing specific to this form is released here; all disposal work is left to the
			// base Form.
			base.Dispose(disposing);
		}

		#endregion Dispose Method Plus

		/// <summary>
		/// Each control is reached through a property over a private underscore field.
		/// InitializeComponent assigns through these properties, so any logic in a setter also runs
		/// during construction.
		/// </summary>
		internal virtual System.Windows.Forms.TabControl TabControl1
		{
		    get
		    {
		        return this._TabControl1;
		    }
		    // Synchronized makes the setter hold a lock on the form instance while it runs, so two
		    // threads cannot swap the backing field at the same time; the getter takes no lock.
		    [MethodImpl(MethodImplOptions.Synchronized)]
		    set
		    {
		        if (this._TabControl1 != null)
		        {
		        }
		        this._TabControl1 = value;
		        if (this._TabControl1 != null)
		        {
		        }
		    }
		}
		internal virtual System.Windows.Forms.TabPage NET
		{
		    get
		    {
		        return this._NET;
		    }
		    [MethodImpl(MethodImplOptions.Synchronized)]
		    set
		    {
		        if (this._NET != null)
		        {
		        }
		        this._NET = value;
		        if (this._NET != null)
		        {
		        }
		    }
		}
		internal virtual System.Windows.Forms.TabPage GPS
		{
		    get
		    {
		        return this._GPS;
		    }
		    [MethodImpl(MethodImplOptions.Synchronized)]
		    set
		    {
		        if (this._GPS != null)
		        {
		        }
		        this._GPS = value;
		        if (this._GPS != null)
		        {
		        }
		    }
		}
		internal virtual System.Windows.Forms.TabPage LOG
		{
		    get
		    {
		        return this._LOG;
		    }
		    [MethodImpl(MethodImplOptions.Synchronized)]
		    set
		    {
		        if (this._LOG != null)
		        {
		        }
		        this._LOG = value;
		        if (this._LOG != null)
		        {
		        }
		    }
		}

		/// <summary>
		/// Builds the four tabs in the order MAIN, NET, LOG, GPS and fills the GPS combos. Their
		/// item order defines what the stored cg_ indexes mean: Combocom index 0 is "Automatic" and
		/// index 1 is "COM1"; Combodata index 4 is "Size8". Inserting or reordering items shifts
		/// the meaning of every saved file. The initial control values (port text "1596", frequency
		/// "5", Metric, Time and GPRMC checked) come from here, not from the fields set in the
		/// constructor. Assigning Button1 to Button6 through their properties is what connects
		/// their Click handlers.
		/// </summary>
		[System.Diagnostics.DebuggerStepThrough()]private void InitializeComponent()
		{
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(config));
			this.TabControl1 = new System.Windows.Forms.TabControl();
			this.MAIN = new System.Windows.Forms.TabPage();
			this.Label9 = new System.Windows.Forms.Label();
			this.Button6 = new System.Windows.Forms.Button();
			this.Button4 = new System.Windows.Forms.Button();
			this.Button1 = new System.Windows.Forms.Button();
			this.mainlaunch = new System.Windows.Forms.CheckBox();
			this.Label11 = new System.Windows.Forms.Label();
			this.TextBox1 = new System.Windows.Forms.TextBox();
			this.Label8 = new System.Windows.Forms.Label();
			this.mainminimized = new System.Windows.Forms.CheckBox();
			this.mainautorun = new System.Windows.Forms.CheckBox();
			this.TextBox9 = new System.Windows.Forms.TextBox();
			this.NET = new System.Windows.Forms.TabPage();
			this.netbuffer = new System.Windows.Forms.CheckBox();
			this.Label1 = new System.Windows.Forms.Label();
			this.netreconnect = new System.Windows.Forms.CheckBox();
			this.NETENABLED = new System.Windows.Forms.CheckBox();
			this.Panel1 = new System.Windows.Forms.Panel();
			this.netport = new System.Windows.Forms.TextBox();
			this.netip = new System.Windows.Forms.TextBox();
			this.Label5 = new System.Windows.Forms.Label();
			this.Label4 = new System.Windows.Forms.Label();
			this.netpass = new System.Windows.Forms.TextBox();
			this.netlogin = new System.Windows.Forms.TextBox();
			this.Label3 = new System.Windows.Forms.Label();
			this.Label2 = new System.Windows.Forms.Label();
			this.LOG = new System.Windows.Forms.TabPage();
			this.LOGENABLED = new System.Windows.Forms.CheckBox();
			this.Button3 = new System.Windows.Forms.Button();
			this.Button2 = new System.Windows.Forms.Button();
			this.TextBox8 = new System.Windows.Forms.TextBox();
			this.Label10 = new System.Windows.Forms.Label();
			this.GPS = new System.Windows.Forms.TabPage();
			this.Panel3 = new System.Windows.Forms.Panel();
			this.Label12 = new System.Windows.Forms.Label();
			this.RadioBImperial = new System.Windows.Forms.RadioButton();
			this.RadioBMetric = new System.Windows.Forms.RadioButton();
			this.sb = new System.Windows.Forms.TextBox();
			this.Button5 = new System.Windows.Forms.Button();
			this.RadioBdistance = new System.Windows.Forms.RadioButton();
			this.RadioBtime = new System.Windows.Forms.RadioButton();
			this.frequency = new System.Windows.Forms.TextBox();
			this.Label17 = new System.Windows.Forms.Label();
			this.ComboPARY = new System.Windows.Forms.ComboBox();
			this.Label16 = new System.Windows.Forms.Label();
			this.ComboSTOP = new System.Windows.Forms.ComboBox();
			this.Label15 = new System.Windows.Forms.Label();
			this.Combodata = new System.Windows.Forms.ComboBox();
			this.Label14 = new System.Windows.Forms.Label();
			this.ComboBaud = new System.Windows.Forms.ComboBox();
			this.Label13 = new System.Windows.Forms.Label();
			this.onlyvalide = new System.Windows.Forms.CheckBox();
			this.gpsenabled = new System.Windows.Forms.CheckBox();
			this.Label7 = new System.Windows.Forms.Label();
			this.Panel2 = new System.Windows.Forms.Panel();
			this.CheckBoxgpgga = new System.Windows.Forms.CheckBox();
			this.CheckBoxgprmc = new System.Windows.Forms.CheckBox();
			this.Combocom = new System.Windows.Forms.ComboBox();
			this.Label6 = new System.Windows.Forms.Label();
			this.MainMenu1 = new System.Windows.Forms.MainMenu();
			this.SaveFileDialog1 = new System.Windows.Forms.SaveFileDialog();

			//
			//TabControl1
			//
			this.TabControl1.Controls.Add(this.MAIN);
			this.TabControl1.Controls.Add(this.NET);
			this.TabControl1.Controls.Add(this.LOG);
			this.TabControl1.Controls.Add(this.GPS);
			this.TabControl1.SelectedIndex = 0;
			this.TabControl1.Size = new System.Drawing.Size(240, 272);
			//
			//MAIN
			//
			this.MAIN.Controls.Add(this.Label9);
			this.MAIN.Controls.Add(this.Button6);
			this.MAIN.Controls.Add(this.Button4);
			this.MAIN.Controls.Add(this.Button1);
			this.MAIN.Controls.Add(this.mainlaunch);
			this.MAIN.Controls.Add(this.Label11);
			this.MAIN.Controls.Add(this.TextBox1);
			this.MAIN.Controls.Add(this.Label8);
			this.MAIN.Controls.Add(this.mainminimized);
			this.MAIN.Controls.Add(this.mainautorun);
			this.MAIN.Controls.Add(this.TextBox9);
			this.MAIN.Location = new System.Drawing.Point(4, 4);
			this.MAIN.Size = new System.Drawing.Size(232, 246);
			this.MAIN.Text = "MAIN";
			//
			//Label9
			//
			this.Label9.Location = new System.Drawing.Point(8, 200);
			this.Label9.Size = new System.Drawing.Size(160, 16);
			this.Label9.Text = "Configuration:";
			//
			//Button6
			//
			this.Button6.Location = new System.Drawing.Point(160, 216);
			this.Button6.Size = new System.Drawing.Size(56, 24);
			this.Button6.Text = "apply";
			//
			//Button4
			//
			this.Button4.Location = new System.Drawing.Point(88, 216);
			this.Button4.Size = new System.Drawing.Size(56, 24);
			this.Button4.Text = "load";
			//
			//Button1
			//
			this.Button1.Location = new System.Drawing.Point(16, 216);
			this.Button1.Size = new System.Drawing.Size(56, 24);
			this.Button1.Text = "save";
			//
			//mainlaunch
			//
			this.mainlaunch.Location = new System.Drawing.Point(40, 144);
			this.mainlaunch.Size = new System.Drawing.Size(144, 16);
			this.mainlaunch.Text = "LAUNCH NETWORK";
			//
			//Label11
			//
			this.Label11.Location = new System.Drawing.Point(8, 64);
			this.Label11.Size = new System.Drawing.Size(32, 16);
			this.Label11.Text = "KEY:";
			//
			//TextBox1
			//
			this.TextBox1.Location = new System.Drawing.Point(16, 80);
			this.TextBox1.Multiline = true;
			this.TextBox1.Size = new System.Drawing.Size(200, 56);
			this.TextBox1.Text = "";
			//
			//Label8
			//
			this.Label8.Location = new System.Drawing.Point(8, 8);
			this.Label8.Size = new System.Drawing.Size(24, 16);
			this.Label8.Text = "ID:";
			//
			//mainminimized
			//
			this.mainminimized.Location = new System.Drawing.Point(40, 176);
			this.mainminimized.Size = new System.Drawing.Size(128, 16);
			this.mainminimized.Text = "START MINIMIZED";
			//
			//mainautorun
			//
			this.mainautorun.Location = new System.Drawing.Point(40, 160);
			this.mainautorun.Size = new System.Drawing.Size(168, 16);
			this.mainautorun.Text = "AUTORUN";
			//
			//TextBox9
			//
			this.TextBox9.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.0f, System.Drawing.FontStyle.Regular);
			this.TextBox9.Location = new System.Drawing.Point(16, 24);
			this.TextBox9.Multiline = true;
			this.TextBox9.ReadOnly = true;
			this.TextBox9.Size = new System.Drawing.Size(200, 40);
			this.TextBox9.Text = "";
			//
			//NET
			//
			this.NET.Controls.Add(this.netbuffer);
			this.NET.Controls.Add(this.Label1);
			this.NET.Controls.Add(this.netreconnect);
			this.NET.Controls.Add(this.NETENABLED);
			this.NET.Controls.Add(this.Panel1);
			this.NET.Controls.Add(this.netpass);
			this.NET.Controls.Add(this.netlogin);
			this.NET.Controls.Add(this.Label3);
			this.NET.Controls.Add(this.Label2);
			this.NET.Location = new System.Drawing.Point(4, 4);
			this.NET.Size = new System.Drawing.Size(232, 246);
			this.NET.Text = "NET";
			//
			//netbuffer
			//
			this.netbuffer.Location = new System.Drawing.Point(16, 184);
			this.netbuffer.Size = new System.Drawing.Size(160, 16);
			this.netbuffer.Text = "BEEP";
			//
			//Label1
			//
			this.Label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25f, System.Drawing.FontStyle.Bold);
			this.Label1.Location = new System.Drawing.Point(16, 32);
			this.Label1.Size = new System.Drawing.Size(144, 16);
			this.Label1.Text = "SERVER:";
			//
			//netreconnect
			//
			this.netreconnect.Location = new System.Drawing.Point(16, 168);
			this.netreconnect.Size = new System.Drawing.Size(160, 16);
			this.netreconnect.Text = "RECONNECT";
			//
			//NETENABLED
			//
			this.NETENABLED.Location = new System.Drawing.Point(16, 8);
			this.NETENABLED.Size = new System.Drawing.Size(160, 16);
			this.NETENABLED.Text = "ENABLED";
			//
			//Panel1
			//
			this.Panel1.BackColor = System.Drawing.Color.Silver;
			this.Panel1.Controls.Add(this.netport);
			this.Panel1.Controls.Add(this.netip);
			this.Panel1.Controls.Add(this.Label5);
			this.Panel1.Controls.Add(this.Label4);
			this.Panel1.Location = new System.Drawing.Point(8, 48);
			this.Panel1.Size = new System.Drawing.Size(216, 56);
			//
			//netport
			//
			this.netport.Location = new System.Drawing.Point(40, 32);
			this.netport.Size = new System.Drawing.Size(48, 20);
			this.netport.Text = "1596";
			//
			//netip
			//
			this.netip.Location = new System.Drawing.Point(40, 8);
			this.netip.Size = new System.Drawing.Size(168, 20);
			this.netip.Text = "192.168.55.100";
			//
			//Label5
			//
			this.Label5.Location = new System.Drawing.Point(8, 32);
			this.Label5.Size = new System.Drawing.Size(32, 16);
			this.Label5.Text = "Port";
			//
			//Label4
			//
			this.Label4.Location = new System.Drawing.Point(8, 8);
			this.Label4.Size = new System.Drawing.Size(24, 16);
			this.Label4.Text = "IP";
			//
			//netpass
			//
			this.netpass.Location = new System.Drawing.Point(56, 136);
			this.netpass.Size = new System.Drawing.Size(168, 20);
			this.netpass.Text = "Pass";
			//
			//netlogin
			//
			this.netlogin.Location = new System.Drawing.Point(56, 112);
			this.netlogin.Size = new System.Drawing.Size(168, 20);
			this.netlogin.Text = "Login";
			//
			//Label3
			//
			this.Label3.Location = new System.Drawing.Point(16, 144);
			this.Label3.Size = new System.Drawing.Size(32, 16);
			this.Label3.Text = "Pass";
			//
			//Label2
			//
			this.Label2.Location = new System.Drawing.Point(16, 120);
			this.Label2.Size = new System.Drawing.Size(32, 16);
			this.Label2.Text = "Login";
			//
			//LOG
			//
			this.LOG.Controls.Add(this.LOGENABLED);
			this.LOG.Controls.Add(this.Button3);
			this.LOG.Controls.Add(this.Button2);
			this.LOG.Controls.Add(this.TextBox8);
			this.LOG.Controls.Add(this.Label10);
			this.LOG.Location = new System.Drawing.Point(4, 4);
			this.LOG.Size = new System.Drawing.Size(232, 246);
			this.LOG.Text = "LOG";
			//
			//LOGENABLED
			//
			this.LOGENABLED.Location = new System.Drawing.Point(16, 8);
			this.LOGENABLED.Size = new System.Drawing.Size(168, 16);
			this.LOGENABLED.Text = "ENABLED";
			//
			//Button3
			//
			this.Button3.Location = new System.Drawing.Point(136, 88);
			this.Button3.Size = new System.Drawing.Size(56, 24);
			this.Button3.Text = "Clear";
			//
			//Button2
			//
			this.Button2.Location = new System.Drawing.Point(200, 56);
			this.Button2.Size = new System.Drawing.Size(24, 24);
			this.Button2.Text = "...";
			//
			//TextBox8
			//
			this.TextBox8.Location = new System.Drawing.Point(16, 56);
			this.TextBox8.Size = new System.Drawing.Size(176, 20);
			this.TextBox8.Text = "LOG.txt";
			//
			//Label10
			//
			this.Label10.Location = new System.Drawing.Point(16, 40);
			this.Label10.Size = new System.Drawing.Size(24, 16);
			this.Label10.Text = "File";
			//
			//GPS
			//
			this.GPS.Controls.Add(this.Panel3);
			this.GPS.Controls.Add(this.sb);
			this.GPS.Controls.Add(this.Button5);
			this.GPS.Controls.Add(this.RadioBdistance);
			this.GPS.Controls.Add(this.RadioBtime);
			this.GPS.Controls.Add(this.frequency);
			this.GPS.Controls.Add(this.Label17);
			this.GPS.Controls.Add(this.ComboPARY);
			this.GPS.Controls.Add(this.Label16);
			this.GPS.Controls.Add(this.ComboSTOP);
			this.GPS.Controls.Add(this.Label15);
			this.GPS.Controls.Add(this.Combodata);
			this.GPS.Controls.Add(this.Label14);
			this.GPS.Controls.Add(this.ComboBaud);
			this.GPS.Controls.Add(this.Label13);
			this.GPS.Controls.Add(this.onlyvalide);
			this.GPS.Controls.Add(this.gpsenabled);
			this.GPS.Controls.Add(this.Label7);
			this.GPS.Controls.Add(this.Panel2);
			this.GPS.Controls.Add(this.Combocom);
			this.GPS.Controls.Add(this.Label6);
			this.GPS.Location = new System.Drawing.Point(4, 4);
			this.GPS.Size = new System.Drawing.Size(232, 246);
			this.GPS.Text = "GPS";
			//
			//Panel3
			//
			this.Panel3.Controls.Add(this.Label12);
			this.Panel3.Controls.Add(this.RadioBImperial);
			this.Panel3.Controls.Add(this.RadioBMetric);
			this.Panel3.Location = new System.Drawing.Point(8, 184);
			this.Panel3.Size = new System.Drawing.Size(128, 32);
			//
			//Label12
			//
			this.Label12.Location = new System.Drawing.Point(8, 0);
			this.Label12.Size = new System.Drawing.Size(104, 16);
			this.Label12.Text = "Units";
			//
			//RadioBImperial
			//
			this.RadioBImperial.Location = new System.Drawing.Point(64, 16);
			this.RadioBImperial.Size = new System.Drawing.Size(64, 16);
			this.RadioBImperial.Text = "Imperial";
			//
			//RadioBMetric
			//
			this.RadioBMetric.Checked = true;
			this.RadioBMetric.Location = new System.Drawing.Point(8, 16);
			this.RadioBMetric.Size = new System.Drawing.Size(56, 16);
			this.RadioBMetric.Text = "Metric";
			//
			//sb
			//
			this.sb.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.0f, System.Drawing.FontStyle.Regular);
			this.sb.Location = new System.Drawing.Point(8, 224);
			this.sb.Size = new System.Drawing.Size(216, 18);
			this.sb.Text = "";
			//
			//Button5
			//
			this.Button5.Location = new System.Drawing.Point(16, 40);
			this.Button5.Size = new System.Drawing.Size(64, 24);
			this.Button5.Text = "DETECT";
			//
			//RadioBdistance
			//
			this.RadioBdistance.Location = new System.Drawing.Point(8, 144);
			this.RadioBdistance.Size = new System.Drawing.Size(120, 16);
			this.RadioBdistance.Text = "Distance (Meters)";
			//
			//RadioBtime
			//
			this.RadioBtime.Checked = true;
			this.RadioBtime.Location = new System.Drawing.Point(8, 128);
			this.RadioBtime.Size = new System.Drawing.Size(120, 16);
			this.RadioBtime.Text = "Time (Seconds)";
			//
			//frequency
			//
			this.frequency.Location = new System.Drawing.Point(16, 104);
			this.frequency.Size = new System.Drawing.Size(56, 20);
			this.frequency.Text = "5";
			//
			//Label17
			//
			this.Label17.Location = new System.Drawing.Point(8, 88);
			this.Label17.Size = new System.Drawing.Size(80, 16);
			this.Label17.Text = "FREQUENCY:";
			//
			//ComboPARY
			//
			this.ComboPARY.DisplayMember = "None";
			this.ComboPARY.Items.Add("None");
			this.ComboPARY.Items.Add("Odd");
			this.ComboPARY.Items.Add("Even");
			this.ComboPARY.Items.Add("Mark");
			this.ComboPARY.Items.Add("Space");
			this.ComboPARY.Location = new System.Drawing.Point(128, 104);
			this.ComboPARY.Size = new System.Drawing.Size(96, 21);
			this.ComboPARY.ValueMember = "None";
			//
			//Label16
			//
			this.Label16.Location = new System.Drawing.Point(88, 112);
			this.Label16.Size = new System.Drawing.Size(36, 16);
			this.Label16.Text = "PARY";
			//
			//ComboSTOP
			//
			this.ComboSTOP.DisplayMember = "Bit1";
			this.ComboSTOP.Items.Add("Bit1");
			this.ComboSTOP.Items.Add("Bit2");
			this.ComboSTOP.Items.Add("Bit1Point5");
			this.ComboSTOP.Location = new System.Drawing.Point(128, 80);
			this.ComboSTOP.Size = new System.Drawing.Size(96, 21);
			this.ComboSTOP.ValueMember = "Bit1";
			//
			//Label15
			//
			this.Label15.Location = new System.Drawing.Point(88, 88);
			this.Label15.Size = new System.Drawing.Size(36, 16);
			this.Label15.Text = "STOP";
			//
			//Combodata
			//
			this.Combodata.DisplayMember = "Size8";
			this.Combodata.Items.Add("Size4");
			this.Combodata.Items.Add("Size5");
			this.Combodata.Items.Add("Size6");
			this.Combodata.Items.Add("Size7");
			this.Combodata.Items.Add("Size8");
			this.Combodata.Location = new System.Drawing.Point(128, 56);
			this.Combodata.Size = new System.Drawing.Size(96, 21);
			this.Combodata.ValueMember = "Size8";
			//
			//Label14
			//
			this.Label14.Location = new System.Drawing.Point(88, 64);
			this.Label14.Size = new System.Drawing.Size(36, 16);
			this.Label14.Text = "DATA";
			//
			//ComboBaud
			//
			this.ComboBaud.DisplayMember = "Automatic";
			this.ComboBaud.Items.Add("Automatic");
			this.ComboBaud.Items.Add("Baud110");
			this.ComboBaud.Items.Add("Baud300");
			this.ComboBaud.Items.Add("Baud600");
			this.ComboBaud.Items.Add("Baud1200");
			this.ComboBaud.Items.Add("Baud2400");
			this.ComboBaud.Items.Add("Baud4800");
			this.ComboBaud.Items.Add("Baud9600");
			this.ComboBaud.Items.Add("Baud14400");
			this.ComboBaud.Items.Add("Baud19200");
			this.ComboBaud.Items.Add("Baud38400");
			this.ComboBaud.Items.Add("Baud56000");
			this.ComboBaud.Items.Add("Baud57600");
			this.ComboBaud.Items.Add("Baud115200");
			this.ComboBaud.Items.Add("Baud128000");
			this.ComboBaud.Items.Add("Baud256000");
			this.ComboBaud.Location = new System.Drawing.Point(128, 32);
			this.ComboBaud.Size = new System.Drawing.Size(96, 21);
			this.ComboBaud.ValueMember = "AUTOMATIC";
			//
			//Label13
			//
			this.Label13.Location = new System.Drawing.Point(88, 40);
			this.Label13.Size = new System.Drawing.Size(36, 16);
			this.Label13.Text = "BAUD";
			//
			//onlyvalide
			//
			this.onlyvalide.Location = new System.Drawing.Point(24, 160);
			this.onlyvalide.Size = new System.Drawing.Size(96, 16);
			this.onlyvalide.Text = "ONLY VALIDE";
			//
			//gpsenabled
			//
			this.gpsenabled.Location = new System.Drawing.Point(16, 8);
			this.gpsenabled.Size = new System.Drawing.Size(80, 16);
			this.gpsenabled.Text = "ENABLED";
			//
			//Label7
			//
			this.Label7.Location = new System.Drawing.Point(144, 136);
			this.Label7.Size = new System.Drawing.Size(32, 16);
			this.Label7.Text = "Filter";
			//
			//Panel2
			//
			this.Panel2.BackColor = System.Drawing.Color.Silver;
			this.Panel2.Controls.Add(this.CheckBoxgpgga);
			this.Panel2.Controls.Add(this.CheckBoxgprmc);
			this.Panel2.Location = new System.Drawing.Point(144, 152);
			this.Panel2.Size = new System.Drawing.Size(80, 48);
			//
			//CheckBoxgpgga
			//
			this.CheckBoxgpgga.Location = new System.Drawing.Point(16, 24);
			this.CheckBoxgpgga.Size = new System.Drawing.Size(152, 16);
			this.CheckBoxgpgga.Text = "GPGGA";
			//
			//CheckBoxgprmc
			//
			this.CheckBoxgprmc.Checked = true;
			this.CheckBoxgprmc.CheckState = System.Windows.Forms.CheckState.Checked;
			this.CheckBoxgprmc.Location = new System.Drawing.Point(16, 8);
			this.CheckBoxgprmc.Size = new System.Drawing.Size(152, 16);
			this.CheckBoxgprmc.Text = "GPRMC";
			//
			//Combocom
			//
			this.Combocom.DisplayMember = "AUTOMATIC";
			this.Combocom.Items.Add("Automatic");
			this.Combocom.Items.Add("COM1");
			this.Combocom.Items.Add("COM2");
			this.Combocom.Items.Add("COM3");
			this.Combocom.Items.Add("COM4");
			this.Combocom.Items.Add("COM5");
			this.Combocom.Items.Add("COM6");
			this.Combocom.Items.Add("COM7");
			this.Combocom.Items.Add("COM8");
			this.Combocom.Items.Add("COM9");
			this.Combocom.Items.Add("COM10");
			this.Combocom.Items.Add("COM11");
			this.Combocom.Items.Add("COM12");
			this.Combocom.Items.Add("COM13");
			this.Combocom.Location = new System.Drawing.Point(128, 8);
			this.Combocom.Size = new System.Drawing.Size(96, 21);
			this.Combocom.ValueMember = "AUTOMATIC";
			//
			//Label6
			//
			this.Label6.Location = new System.Drawing.Point(96, 16);
			this.Label6.Size = new System.Drawing.Size(32, 16);
			this.Label6.Text = "COM:";
			//
			//SaveFileDialog1
			//
			this.SaveFileDialog1.FileName = "doc1";
			//
			//config
			//
			this.Controls.Add(this.TabControl1);
			this.Icon = (System.Drawing.Icon)resources.GetObject("$this.Icon");
			this.MaximizeBox = false;
			this.Menu = this.MainMenu1;
			this.Text = "Config Brabenia";
		}
		internal virtual System.Windows.Forms.Label Label2
		{
		    get
		    {
		        return this._Label2;
		    }
		    [MethodImpl(MethodImplOptions.Synchronized)]
		    set
		    {
		        if (this._Label2 != null)
		        {
		        }
		        this._Label2 = value;
		        if (this._Label2 != null)
		        {
		        }
		    }
		}
		internal virtual System.Windows.Forms.Label Label3
		{
		    get
		    {
		        return this._Label3;
		    }
		    [MethodImpl(MethodImplOptions.Synchronized)]
		    set
		    {
		        if (this._Label3 != null)
		        {
		        }
		        this._Label3 = value;
		        if (this._Label3 != null)
		        {
		        }
		    }
		}
		internal virtual System.Windows.Forms.Panel Panel1
		{
		    get
		    {
		        return this._Panel1;
		    }
		    [MethodImpl(MethodImplOptions.Synchronized)]
		    set
		    {
		        if (this._Panel1 != null)
		        {
		        }
		        this._Panel1 = value;
		        if (this._Panel1 != null)
		        {
		        }
		    }
		}
		internal virtual System.Windows.Forms.Label Label4
		{
		    get
		    {
		        return this._Label4;
		    }
		    [MethodImpl(MethodImplOptions.Synchronized)]
		    set
		    {
		        if (this._Label4 != null)
		        {
		        }
		        this._Label4 = value;
		        if (this._Label4 != null)
		        {
		        }
		    }
		}
		internal virtual System.Windows.Forms.Label Label5
		{
		    get
		    {
		        return this._Label5;
		    }
		    [MethodImpl(MethodImplOptions.Synchronized)]
		    set
		    {
		        if (this._Label5 != null)
		        {
		        }
		        this._Label5 = value;
		        if (this._Label5 != null)
		        {
		        }
		    }
		}
		internal virtual System.Windows.Forms.Label Label6
		{
		    get
		    {
		        return this._Label6;
		    }
		    [MethodImpl(MethodImplOptions.Synchronized)]
		    set
		    {
		        if (this._Label6 != null)
		        {
		        }
		        this._Label6 = value;
		        if (this._Label6 != null)
		        {
		        }
		    }
		}
		internal virtual System.Windows.Forms.Panel Panel2
		{
		    get
		    {
		        return this._Panel2;
		    }
		    [MethodImpl(MethodImplOptions.Synchronized)]
		    set
		    {
		        if (this._Panel2 != null)
		        {
		        }
		        this._Panel2 = value;
		        if (this._Panel2 != null)
		        {
		        }
		    }
		}
		internal virtual System.Windows.Forms.Label Label7
		{
		    get
		    {
		        return this._Label7;
		    }
		    [MethodImpl(MethodImplOptions.Synchronized)]
		    set
		    {
		        if (this._Label7 != null)
		        {
		        }
		        this._Label7 = value;
		        if (this._Label7 != null)
		        {
		        }
		    }
		}
		internal virtual System.Windows.Forms.Label Label10
		{
		    get
		    {
		        return this._Label10;
		    }
		    [MethodImpl(MethodImplOptions.Synchronized)]
		    set
		    {
		        if (this._Label10 != null)
		        {
		        }
		        this._Label10 = value;
		        if (this._Label10 != null)
		        {
		        }
		    }
		}
		internal virtual System.Windows.Forms.Button Button2
		{
		    get
		    {
		        return this._Button2;
		    }
		    [MethodImpl(MethodImplOptions.Synchronized)]
		    set
		    {
		        if (this._Button2 != null)
		        {
		            // The Click handler is detached from the old button before the field changes
		            // and attached to the new one. Replacing the button therefore keeps exactly
		            // one handler wired, and the old instance no longer calls Button2_Click.
		            this._Button2.Click -= new System.EventHandler(this.Button2_Click);
		        }
		        this._Button2 = value;
		        if (this._Button2 != null)
		        {
		            this._Button2.Click += new System.EventHandler(this.Button2_Click);
		        }
		    }
		}
		internal virtual System.Windows.Forms.Button Button3
		{
		    get
		    {
		        return this._Button3;
		    }
		    [MethodImpl(MethodImplOptions.Synchronized)]
		    set
		    {
		        if (this._Button3 != null)
		        {
		            // Same detach-then-attach pattern: only the button currently stored in
		            // _Button3 raises the log-clearing confirmation.
		            this._Button3.Click -= new System.EventHandler(this.Button3_Click);
		        }
		        this._Button3 = value;
		        if (this._Button3 != null)
		        {
		            this._Button3.Click += new System.EventHandler(this.Button3_Click);
		        }
		    }
		}
		internal virtual System.Windows.Forms.TabPage MAIN
		{
		    get
		    {
		        return this._MAIN;
		    }
		    [MethodImpl(MethodImplOptions.Synchronized)]
		    set
		    {
		        if (this._MAIN != null)
		        {
		        }
		        this._MAIN = value;
		        if (this._MAIN != null)
		        {
		        }
		    }
		}
		internal virtual System.Windows.Forms.TextBox TextBox9
		{
		    get
		    {
		        return this._TextBox9;
		    }
		    [MethodImpl(MethodImplOptions.Synchronized)]
		    set
		    {
		        if (this._TextBox9 != null)
		        {
		        }
		        this._TextBox9 = value;
		        if (this._TextBox9 != null)
		        {
		        }
		    }
		}
		internal virtual System.Windows.Forms.MainMenu MainMenu1
		{
		    get
		    {
		        return this._MainMenu1;
		    }
		    [MethodImpl(MethodImplOptions.Synchronized)]
		    set
		    {
		        if (this._MainMenu1 != null)
		        {
		        }
		        this._MainMenu1 = value;
		        if (this._MainMenu1 != null)
		        {
		        }
		    }
		}
		internal virtual System.Windows.Forms.TextBox netport
		{
		    get
		    {
		        return this._netport;
		    }
		    [MethodImpl(MethodImplOptions.Synchronized)]
		    set
		    {
		        if (this._netport != null)
		        {
		        }
		        this._netport = value;
		        if (this._netport != null)
		        {
		        }
		    }
		}
		internal virtual System.Windows.Forms.TextBox netip
		{
		    get
		    {
		        return this._netip;
		    }
		    [MethodImpl(MethodImplOptions.Synchronized)]
		    set
		    {
		        if (this._netip != null)
		        {
		        }
		        this._netip = value;
		        if (this._netip != null)
		        {
		        }
		    }
		}
		internal virtual System.Windows.Forms.TextBox netpass
		{
		    get
		    {
		        return this._netpass;
		    }
		    [MethodImpl(MethodImplOptions.Synchronized)]
		    set
		    {
		        if (this._netpass != null)
		        {
		        }
		        this._netpass = value;
		        if (this._netpass != null)
		        {
		        }
		    }
		}
		internal virtual System.Windows.Forms.TextBox netlogin
		{
		    get
		    {
		        return this._netlogin;
		    }
		    [MethodImpl(MethodImplOptions.Synchronized)]
		    set
		    {
		        if (this._netlogin != null)
		        {
		        }
		        this._netlogin = value;
		        if (this._netlogin != null)
		        {
		        }
		    }
		}
		internal virtual System.Windows.Forms.CheckBox onlyvalide
		{
		    get
		    {
		        return this._onlyvalide;
		    }
		    [MethodImpl(MethodImplOptions.Synchronized)]
		    set
		    {
		        if (this._onlyvalide != null)
		        {
		        }
		        this._onlyvalide = value;
		        if (this._onlyvalide != null)
		        {
		        }
		    }
		}
		internal virtual System.Windows.Forms.Label Label1
		{
		    get
		    {
		        return this._Label1;
		    }
		    [MethodImpl(MethodImplOptions.Synchronized)]
		    set
		    {
		        if (this._Label1 != null)
		        {
		        }
		        this._Label1 = value;
		        if (this._Label1 != null)
		        {
		        }
		    }
		}
		internal virtual System.Windows.Forms.Label Label8
		{
		    get
		    {
		        return this._Label8;
		    }
		    [MethodImpl(MethodImplOptions.Synchronized)]
		    set
		    {
		        if (this._Label8 != null)
		        {
		        }
		        this._Label8 = value;
		        if (this._Label8 != null)
		        {
		        }
		    }
		}
		internal virtual System.Windows.Forms.TextBox TextBox1
		{
		    get
		    {
		        return this._TextBox1;
		    }
		    [MethodImpl(MethodImplOptions.Synchronized)]
		    set
		    {
		        if (this._TextBox1 != null)
		        {
		        }
		        this._TextBox1 = value;
		        if (this._TextBox1 != null)
		        {
		        }
		    }
		}
		internal virtual System.Windows.Forms.Label Label11
		{
		    get
		    {
		        return this._Label11;
		    }
		    [MethodImpl(MethodImplOptions.Synchronized)]
		    set
		    {
		        if (this._Label11 != null)
		        {
		        }
		        this._Label11 = value;
		        if (this._Label11 != null)
		        {
		        }
		    }
		}
		internal virtual System.Windows.Forms.Label Label13
		{
		    get
		    {
		        return this._Label13;
		    }
		    [MethodImpl(MethodImplOptions.Synchronized)]
		    set
		    {
		        if (this._Label13 != null)
		        {
		        }
		        this._Label13 = value;
		        if (this._Label13 != null)
		        {
		        }
		    }
		}
		internal virtual System.Windows.Forms.Label Label14
		{
		    get
		    {
		        return this._Label14;
		    }
		    [MethodImpl(MethodImplOptions.Synchronized)]
		    set
		    {
		        if (this._Label14 != null)
		        {
		        }
		        this._Label14 = value;
		        if (this._Label14 != null)
		        {
		        }
		    }
		}
		internal virtual System.Windows.Forms.Label Label15
		{
		    get
		    {
		        return this._Label15;
		    }
		    [MethodImpl(MethodImplOptions.Synchronized)]
		    set
		    {
		        if (this._Label15 != null)
		        {
		        }
		        this._Label15 = value;
		        if (this._Label15 != null)
		        {
		        }
		    }
		}
		internal virtual System.Windows.Forms.Label Label16
		{
		    get
		    {
		        return this._Label16;
		    }
		    [MethodImpl(MethodImplOptions.Synchronized)]
		    set
		    {
		        if (this._Label16 != null)
		        {
		        }
		        this._Label16 = value;
		        if (this._Label16 != null)
		        {
		        }
		    }
		}
		internal virtual System.Windows.Forms.Label Label17
		{
		    get
		    {
		        return this._Label17;
		    }
		    [MethodImpl(MethodImplOptions.Synchronized)]
		    set
		    {
		        if (this._Label17 != null)
		        {
		        }
		        this._Label17 = value;
		        if (this._Label17 != null)
		        {
		        }
		    }
		}
		internal virtual System.Windows.Forms.TextBox frequency
		{
		    get
		    {
		        return this._frequency;
		    }
		    [MethodImpl(MethodImplOptions.Synchronized)]
		    set
		    {
		        if (this._frequency != null)
		        {
		        }
		        this._frequency = value;
		        if (this._frequency != null)
		        {
		        }
		    }
		}
		internal virtual System.Windows.Forms.SaveFileDialog SaveFileDialog1
		{
		    get
		    {
		        return this._SaveFileDialog1;
		    }
		    [MethodImpl(MethodImplOptions.Synchronized)]
		    set
		    {
		        if (this._SaveFileDialog1 != null)
		        {
		        }
		        this._SaveFileDialog1 = value;
		        if (this._SaveFileDialog1 != null)
		        {
		        }
		    }
		}
		internal virtual System.Windows.Forms.Button Button1
		{
		    get
		    {
		        return this._Button1;
		    }
		    [MethodImpl(MethodImplOptions.Synchronized)]
		    set
		    {
		        if (this._Button1 != null)
		        {
		            // This setter is the only place Button1's Click is connected to
		            // Button1_Click_1, which saves the configuration.
		            this._Button1.Click -= new System.EventHandler(this.Button1_Click_1);
		        }
		        this._Button1 = value;
		        if (this._Button1 != null)
		        {
		            this._Button1.Click += new System.EventHandler(this.Button1_Click_1);
		        }
		    }
		}
		internal virtual System.Windows.Forms.Button Button4
		{
		    get
		    {
		        return this._Button4;
		    }
		    [MethodImpl(MethodImplOptions.Synchronized)]
		    set
		    {
		        if (this._Button4 != null)
		        {
		            // Wires Button4 to Button4_Click, which reloads every control from storage and
		            // overwrites unsaved edits on screen.
		            this._Button4.Click -= new System.EventHandler(this.Button4_Click);
		        }
		        this._Button4 = value;
		        if (this._Button4 != null)
		        {
		            this._Button4.Click += new System.EventHandler(this.Button4_Click);
		        }
		    }
		}
		internal virtual System.Windows.Forms.CheckBox netbuffer
		{
		    get
		    {
		        return this._netbuffer;
		    }
		    [MethodImpl(MethodImplOptions.Synchronized)]
		    set
		    {
		        if (this._netbuffer != null)
		        {
		        }
		        this._netbuffer = value;
		        if (this._netbuffer != null)
		        {
		        }
		    }
		}
		internal virtual System.Windows.Forms.CheckBox netreconnect
		{
		    get
		    {
		        return this._netreconnect;
		    }
		    [MethodImpl(MethodImplOptions.Synchronized)]
		    set
		    {
		        if (this._netreconnect != null)
		        {
		        }
		        this._netreconnect = value;
		        if (this._netreconnect != null)
		        {
		        }
		    }
		}
		internal virtual System.Windows.Forms.CheckBox NETENABLED
		{
		    get
		    {
		        return this._NETENABLED;
		    }
		    [MethodImpl(MethodImplOptions.Synchronized)]
		    set
		    {
		        if (this._NETENABLED != null)
		        {
		        }
		        this._NETENABLED = value;
		        if (this._NETENABLED != null)
		        {
		        }
		    }
		}
		internal virtual System.Windows.Forms.CheckBox LOGENABLED
		{
		    get
		    {
		        return this._LOGENABLED;
		    }
		    [MethodImpl(MethodImplOptions.Synchronized)]
		    set
		    {
		        if (this._LOGENABLED != null)
		        {
		        }
		        this._LOGENABLED = value;
		        if (this._LOGENABLED != null)
		        {
		        }
		    }
		}
		internal virtual System.Windows.Forms.ComboBox Combocom
		{
		    get
		    {
		        return this._Combocom;
		    }
		    [MethodImpl(MethodImplOptions.Synchronized)]
		    set
		    {
		        if (this._Combocom != null)
		        {
		        }
		        this._Combocom = value;
		        if (this._Combocom != null)
		        {
		        }
		    }
		}
		internal virtual System.Windows.Forms.CheckBox gpsenabled
		{
		    get
		    {
		        return this._gpsenabled;
		    }
		    [MethodImpl(MethodImplOptions.Synchronized)]
		    set
		    {
		        if (this._gpsenabled != null)
		        {
		        }
		        this._gpsenabled = value;
		        if (this._gpsenabled != null)
		        {
		        }
		    }
		}
		internal virtual System.Windows.Forms.ComboBox ComboPARY
		{
		    get
		    {
		        return this._ComboPARY;
		    }
		    [MethodImpl(MethodImplOptions.Synchronized)]
		    set
		    {
		        if (this._ComboPARY != null)
		        {
		        }
		        this._ComboPARY = value;
		        if (this._ComboPARY != null)
		        {
		        }
		    }
		}
		internal virtual System.Windows.Forms.ComboBox ComboSTOP
		{
		    get
		    {
		        return this._ComboSTOP;
		    }
		    [MethodImpl(MethodImplOptions.Synchronized)]
		    set
		    {
		        if (this._ComboSTOP != null)
		        {
		        }
		        this._ComboSTOP = value;
		        if (this._ComboSTOP != null)
		        {
		        }
		    }
		}
		internal virtual System.Windows.Forms.ComboBox Combodata
		{
		    get
		    {
		        return this._Combodata;
		    }
		    [MethodImpl(MethodImplOptions.Synchronized)]
		    set
		    {
		        if (this._Combodata != null)
		        {
		        }
		        this._Combodata = value;
		        if (this._Combodata != null)
		        {
		        }
		    }
		}
		internal virtual System.Windows.Forms.ComboBox ComboBaud
		{
		    get
		    {
		        return this._ComboBaud;
		    }
		    [MethodImpl(MethodImplOptions.Synchronized)]
		    set
		    {
		        if (this._ComboBaud != null)
		        {
		        }
		        this._ComboBaud = value;
		        if (this._ComboBaud != null)
		        {
		        }
		    }
		}
		internal virtual System.Windows.Forms.RadioButton RadioBdistance
		{
		    get
		    {
		        return this._RadioBdistance;
		    }
		    [MethodImpl(MethodImplOptions.Synchronized)]
		    set
		    {
		        if (this._RadioBdistance != null)
		        {
		        }
		        this._RadioBdistance = value;
		        if (this._RadioBdistance != null)
		        {
		        }
		    }
		}
		internal virtual System.Windows.Forms.RadioButton RadioBtime
		{
		    get
		    {
		        return this._RadioBtime;
		    }
		    [MethodImpl(MethodImplOptions.Synchronized)]
		    set
		    {
		        if (this._RadioBtime != null)
		        {
		        }
		        this._RadioBtime = value;
		        if (this._RadioBtime != null)
		        {
		        }
		    }
		}
		internal virtual System.Windows.Forms.CheckBox CheckBoxgpgga
		{
		    get
		    {
		        return this._CheckBoxgpgga;
		    }
		    [MethodImpl(MethodImplOptions.Synchronized)]
		    set
		    {
		        if (this._CheckBoxgpgga != null)
		        {
		        }
		        this._CheckBoxgpgga = value;
		        if (this._CheckBoxgpgga != null)
		        {
		        }
		    }
		}
		internal virtual System.Windows.Forms.CheckBox CheckBoxgprmc
		{
		    get
		    {
		        return this._CheckBoxgprmc;
		    }
		    [MethodImpl(MethodImplOptions.Synchronized)]
		    set
		    {
		        if (this._CheckBoxgprmc != null)
		        {
		        }
		        this._CheckBoxgprmc = value;
		        if (this._CheckBoxgprmc != null)
		        {
		        }
		    }
		}
		internal virtual System.Windows.Forms.TextBox TextBox8
		{
		    get
		    {
		        return this._TextBox8;
		    }
		    [MethodImpl(MethodImplOptions.Synchronized)]
		    set
		    {
		        if (this._TextBox8 != null)
		        {
		        }
		        this._TextBox8 = value;
		        if (this._TextBox8 != null)
		        {
		        }
		    }
		}
		internal virtual System.Windows.Forms.CheckBox mainlaunch
		{
		    get
		    {
		        return this._mainlaunch;
		    }
		    [MethodImpl(MethodImplOptions.Synchronized)]
		    set
		    {
		        if (this._mainlaunch != null)
		        {
		        }
		        this._mainlaunch = value;
		        if (this._mainlaunch != null)
		        {
		        }
		    }
		}
		internal virtual System.Windows.Forms.CheckBox mainminimized
		{
		    get
		    {
		        return this._mainminimized;
		    }
		    [MethodImpl(MethodImplOptions.Synchronized)]
		    set
		    {
		        if (this._mainminimized != null)
		        {
		        }
		        this._mainminimized = value;
		        if (this._mainminimized != null)
		        {
		        }
		    }
		}
		internal virtual System.Windows.Forms.CheckBox mainautorun
		{
		    get
		    {
		        return this._mainautorun;
		    }
		    [MethodImpl(MethodImplOptions.Synchronized)]
		    set
		    {
		        if (this._mainautorun != null)
		        {
		        }
		        this._mainautorun = value;
		        if (this._mainautorun != null)
		        {
		        }
		    }
		}
		internal virtual System.Windows.Forms.Button Button5
		{
		    get
		    {
		        return this._Button5;
		    }
		    [MethodImpl(MethodImplOptions.Synchronized)]
		    set
		    {
		        if (this._Button5 != null)
		        {
		            // Wires Button5 to the receiver detection in Button5_Click.
		            this._Button5.Click -= new System.EventHandler(this.Button5_Click);
		        }
		        this._Button5 = value;
		        if (this._Button5 != null)
		        {
		            this._Button5.Click += new System.EventHandler(this.Button5_Click);
		        }
		    }
		}
		internal virtual System.Windows.Forms.TextBox sb
		{
		    get
		    {
		        return this._sb;
		    }
		    [MethodImpl(MethodImplOptions.Synchronized)]
		    set
		    {
		        if (this._sb != null)
		        {
		        }
		        this._sb = value;
		        if (this._sb != null)
		        {
		        }
		    }
		}
		internal virtual System.Windows.Forms.Button Button6
		{
		    get
		    {
		        return this._Button6;
		    }
		    [MethodImpl(MethodImplOptions.Synchronized)]
		    set
		    {
		        if (this._Button6 != null)
		        {
		            // Wires Button6 to Button6_Click, which applies the controls without writing
		            // anything to storage.
		            this._Button6.Click -= new System.EventHandler(this.Button6_Click);
		        }
		        this._Button6 = value;
		        if (this._Button6 != null)
		        {
		            this._Button6.Click += new System.EventHandler(this.Button6_Click);
		        }
		    }
		}
		internal virtual System.Windows.Forms.Label Label9
		{
		    get
		    {
		        return this._Label9;
		    }
		    [MethodImpl(MethodImplOptions.Synchronized)]
		    set
		    {
		        if (this._Label9 != null)
		        {
		        }
		        this._Label9 = value;
		        if (this._Label9 != null)
		        {
		        }
		    }
		}
		internal virtual System.Windows.Forms.Panel Panel3
		{
		    get
		    {
		        return this._Panel3;
		    }
		    [MethodImpl(MethodImplOptions.Synchronized)]
		    set
		    {
		        if (this._Panel3 != null)
		        {
		        }
		        this._Panel3 = value;
		        if (this._Panel3 != null)
		        {
		        }
		    }
		}
		internal virtual System.Windows.Forms.RadioButton RadioBMetric
		{
		    get
		    {
		        return this._RadioBMetric;
		    }
		    [MethodImpl(MethodImplOptions.Synchronized)]
		    set
		    {
		        if (this._RadioBMetric != null)
		        {
		        }
		        this._RadioBMetric = value;
		        if (this._RadioBMetric != null)
		        {
		        }
		    }
		}
		internal virtual System.Windows.Forms.RadioButton RadioBImperial
		{
		    get
		    {
		        return this._RadioBImperial;
		    }
		    [MethodImpl(MethodImplOptions.Synchronized)]
		    set
		    {
		        if (this._RadioBImperial != null)
		        {
		        }
		        this._RadioBImperial = value;
		        if (this._RadioBImperial != null)
		        {
		        }
		    }
		}
		internal virtual System.Windows.Forms.Label Label12
		{
		    get
		    {
		        return this._Label12;
		    }
		    [MethodImpl(MethodImplOptions.Synchronized)]
		    set
		    {
		        if (this._Label12 != null)
		        {
		        }
		        this._Label12 = value;
		        if (this._Label12 != null)
		        {
		        }
		    }
		}
		/// <summary>
		/// The backing fields are set only through the properties above; writing a button field
		/// directly would skip the Click wiring in its setter.
		/// </summary>
		private System.Windows.Forms.Label _Label11;
		private System.Windows.Forms.Button _Button6;
		private System.Windows.Forms.Label _Label9;
		private System.Windows.Forms.Panel _Panel3;
		private System.Windows.Forms.TabControl _TabControl1;
		private System.Windows.Forms.RadioButton _RadioBMetric;
		private System.Windows.Forms.RadioButton _RadioBImperial;
		private System.Windows.Forms.Label _Label12;
		private System.Windows.Forms.Button _Button5;
		private System.Windows.Forms.TabPage _NET;
		private System.Windows.Forms.CheckBox _mainautorun;
		private System.Windows.Forms.TabPage _GPS;
		private System.Windows.Forms.Label _Label2;
		private System.Windows.Forms.Label _Label3;
		private System.Windows.Forms.Panel _Panel1;
		private System.Windows.Forms.CheckBox _mainminimized;
		private System.Windows.Forms.Label _Label4;
		private System.Windows.Forms.CheckBox _mainlaunch;
		private System.Windows.Forms.Label _Label5;
		private System.Windows.Forms.TextBox _TextBox8;
		private System.Windows.Forms.Label _Label6;
		private System.Windows.Forms.Panel _Panel2;
		private System.Windows.Forms.CheckBox _CheckBoxgprmc;
		private System.Windows.Forms.Label _Label7;
		private System.Windows.Forms.CheckBox _CheckBoxgpgga;
		private System.Windows.Forms.RadioButton _RadioBtime;
		private System.Windows.Forms.RadioButton _RadioBdistance;
		private System.Windows.Forms.Label _Label10;
		private System.Windows.Forms.ComboBox _ComboBaud;
		private System.Windows.Forms.ComboBox _Combodata;
		private System.Windows.Forms.ComboBox _ComboSTOP;
		private System.Windows.Forms.Button _Button2;
		private System.Windows.Forms.Label _Label1;
		private System.Windows.Forms.ComboBox _ComboPARY;
		private System.Windows.Forms.Button _Button3;
		private System.Windows.Forms.CheckBox _gpsenabled;
		private System.Windows.Forms.ComboBox _Combocom;
		private System.Windows.Forms.TabPage _MAIN;
		private System.Windows.Forms.CheckBox _LOGENABLED;
		private System.Windows.Forms.TextBox _TextBox9;
		private System.Windows.Forms.MainMenu _MainMenu1;
		private System.Windows.Forms.CheckBox _NETENABLED;
		private System.Windows.Forms.CheckBox _netreconnect;
		private System.Windows.Forms.CheckBox _netbuffer;
		private System.Windows.Forms.Button _Button4;
		private System.Windows.Forms.TextBox _netport;
		private System.Windows.Forms.TabPage _LOG;
		private System.Windows.Forms.TextBox _netip;
		private System.Windows.Forms.TextBox _netpass;
		private System.Windows.Forms.Button _Button1;
		private System.Windows.Forms.TextBox _netlogin;
		private System.Windows.Forms.SaveFileDialog _SaveFileDialog1;
		private System.Windows.Forms.CheckBox _onlyvalide;
		private System.Windows.Forms.TextBox _frequency;
		private System.Windows.Forms.Label _Label17;
		private System.Windows.Forms.Label _Label16;
		private System.Windows.Forms.Label _Label8;
		private System.Windows.Forms.Label _Label15;
		private System.Windows.Forms.Label _Label14;
		private System.Windows.Forms.TextBox _TextBox1;
		private System.Windows.Forms.TextBox _sb;
		private System.Windows.Forms.Label _Label13;

		/// <summary>
		/// Created in the constructor, this is the only store used by saveconfig and loadconfig.
		/// Every value travels as a string under a section name ("NET", "GPS", "LOG", "MAIN") and a
		/// key equal to the field name.
		/// </summary>
		public configuracion configuracionob;
		public string cm_id;
		public string cm_key;
		public bool cm_launchnet;
		public bool cm_autorun;
		public bool cm_minimized;
		public string cn_ip;
		/// <summary>
		/// The port is kept as text exactly as typed; nothing in this class parses or range-checks
		/// it.
		/// </summary>
		public string cn_port;
		public string cn_login;
		public string cn_pass;
		public bool cn_enabled;
		public bool cn_reconnect;
		public bool cn_buffergps;
		public string cl_file;
		public bool cl_enabled;
		public bool cg_enabled;
		/// <summary>
		/// cg_com through cg_stop hold the SelectedIndex of the matching combo, not a port number
		/// or a line speed. For example, cg_baud 7 means "Baud9600" in the list built by
		/// InitializeComponent. A value of -1 means no entry was selected, which is what a combo
		/// reports before anything is picked.
		/// </summary>
		public int cg_com;
		public int cg_baud;
		public int cg_data;
		public int cg_pary;
		public int cg_stop;
		/// <summary>
		/// Kept as the frequency box's text. apply turns that text into the main form's timer
		/// interval in milliseconds.
		/// </summary>
		public string cg_fre;
		/// <summary>
		/// These two mirror radio buttons on the GPS page. Checking one clears the other, so
		/// normally only one of them is true after apply.
		/// </summary>
		public bool cg_time;
		public bool cg_distance;
		public bool cg_gprmc;
		public bool cg_gpgga;
		public bool cg_validate;
		/// <summary>
		/// These mirror RadioBMetric and RadioBImperial, which share Panel3 and so exclude each
		/// other the same way.
		/// </summary>
		public bool cg_metric;
		public bool cg_imperial;

		/// <summary>
		/// Writes every setting from the controls, not from the fields, in the order NET, GPS, LOG,
		/// MAIN. Unapplied edits on screen are therefore what gets stored.
		/// </summary>
		public void saveconfig()
		{
			configuracionob.WriteConfigInfo("NET", "cn_ip", this.netip.Text);
			configuracionob.WriteConfigInfo("NET", "cn_port", this.netport.Text);
			configuracionob.WriteConfigInfo("NET", "cn_login", this.netlogin.Text);
			configuracionob.WriteConfigInfo("NET", "cn_pass", this.netpass.Text);
			// Booleans are written as bool.ToString text, "True" or "False". loadconfig turns this
			// back into a bool with Convert.ToBoolean.
			configuracionob.WriteConfigInfo("NET", "cn_enabled", this.NETENABLED.Checked.ToString());
			configuracionob.WriteConfigInfo("NET", "cn_reconnect", this.netreconnect.Checked.ToString());
			configuracionob.WriteConfigInfo("NET", "cn_buffergps", this.netbuffer.Checked.ToString());

			configuracionob.WriteConfigInfo("GPS", "cg_enabled", this.gpsenabled.Checked.ToString());
			// The position is stored, not the item text. A Combocom entry saved as "2" is restored
			// as SelectedIndex 2, "COM2", and "-1" restores an empty selection.
			configuracionob.WriteConfigInfo("GPS", "cg_com", this.Combocom.SelectedIndex.ToString());
			configuracionob.WriteConfigInfo("GPS", "cg_baud", this.ComboBaud.SelectedIndex.ToString());
			configuracionob.WriteConfigInfo("GPS", "cg_data", this.Combodata.SelectedIndex.ToString());
			configuracionob.WriteConfigInfo("GPS", "cg_pary", this.ComboPARY.SelectedIndex.ToString());
			configuracionob.WriteConfigInfo("GPS", "cg_stop", this.ComboSTOP.SelectedIndex.ToString());
			// Stored as typed, so text such as "2.5" or "abc" is saved unchanged and only
			// interpreted when applied.
			configuracionob.WriteConfigInfo("GPS", "cg_fre", this.frequency.Text);
			configuracionob.WriteConfigInfo("GPS", "cg_time", this.RadioBtime.Checked.ToString());
			configuracionob.WriteConfigInfo("GPS", "cg_distance", this.RadioBdistance.Checked.ToString());
			configuracionob.WriteConfigInfo("GPS", "cg_gprmc", this.CheckBoxgprmc.Checked.ToString());
			configuracionob.WriteConfigInfo("GPS", "cg_gpgga", this.CheckBoxgpgga.Checked.ToString());
			configuracionob.WriteConfigInfo("GPS", "cg_validate", this.onlyvalide.Checked.ToString());
			configuracionob.WriteConfigInfo("GPS", "cg_metric", this.RadioBMetric.Checked.ToString());
			configuracionob.WriteConfigInfo("GPS", "cg_imperial", this.RadioBImperial.Checked.ToString());
			
			// May be a full path chosen through Button2's dialog, or the bare file name left in
			// the box.
			configuracionob.WriteConfigInfo("LOG", "cl_file", this.TextBox8.Text);
			configuracionob.WriteConfigInfo("LOG", "cl_enabled", this.LOGENABLED.Checked.ToString());
			
			configuracionob.WriteConfigInfo("MAIN", "cm_key", this.TextBox1.Text);
			configuracionob.WriteConfigInfo("MAIN", "cm_launchnet", this.mainlaunch.Checked.ToString());
			configuracionob.WriteConfigInfo("MAIN", "cm_autorun", this.mainautorun.Checked.ToString());
			configuracionob.WriteConfigInfo("MAIN", "cm_minimized", this.mainminimized.Checked.ToString());
			// Applying after writing keeps the fields and the GPS timer in step with what was just
			// stored, so a save never leaves the running settings older than the saved ones.
			apply();
		}

		/// <summary>
		/// Copies every control into its field with no checks, then sets
		/// principal.formulario1.timergps.Interval to Val of the frequency text times 1000,
		/// rounded. "5" gives 5000 ms and "2.5" gives 2500. Val reads only the leading number, so
		/// "3s" gives 3000. The interval is set from this text even when the Distance option is
		/// selected. apply runs from Button6, from saveconfig and on every Deactivate.
		/// </summary>
		public void apply()
		{
			this.cn_ip = this.netip.Text;
			this.cn_port = this.netport.Text;
			this.cn_login = this.netlogin.Text;
			this.cn_pass = this.netpass.Text;
			this.cn_enabled = this.NETENABLED.Checked;
			this.cn_reconnect = this.netreconnect.Checked;
			this.cn_buffergps = this.netbuffer.Checked;

			this.cg_enabled = this.gpsenabled.Checked;
			// A combo with no selection copies -1 into its field.
			this.cg_com = this.Combocom.SelectedIndex;
			this.cg_baud = this.ComboBaud.SelectedIndex;
			this.cg_data = this.Combodata.SelectedIndex;
			this.cg_pary = this.ComboPARY.SelectedIndex;
			this.cg_stop = this.ComboSTOP.SelectedIndex;
			this.cg_fre = this.frequency.Text;
			this.cg_time = this.RadioBtime.Checked;
			this.cg_distance = this.RadioBdistance.Checked;
			this.cg_gprmc = this.CheckBoxgprmc.Checked;
			this.cg_gpgga = this.CheckBoxgpgga.Checked;
			this.cg_validate = this.onlyvalide.Checked;
			this.cg_metric = this.RadioBMetric.Checked;
			this.cg_imperial = this.RadioBImperial.Checked;
			
			this.cl_file = this.TextBox8.Text;
			this.cl_enabled = this.LOGENABLED.Checked;
			
			this.cm_key = this.TextBox1.Text;
			this.cm_launchnet = this.mainlaunch.Checked;
			this.cm_autorun = this.mainautorun.Checked;
			this.cm_minimized = this.mainminimized.Checked;

			//
			// AQUI LOS DELEGADOS, COSAS QUE DEBEN HACERSE UNA VEZ APLICAOD.
			//
			principal.formulario1.intervalogps(this.cg_fre);
		}

		/// <summary>
		/// Reads each key through GetConfigInfo, passing the section, the key and the field's
		/// current value as text, then takes item 1 of the returned VB Collection, which is
		/// 1-based. Each value goes into its field and then into its control, in the order MAIN,
		/// LOG, NET, GPS. Because ToString is called on the string fields, they must not be null;
		/// the constructor makes sure of this. The GPS timer is not changed until apply runs.
		/// </summary>
		public void loadconfig()
		{
			Microsoft.VisualBasic.Collection grupok1;

			// Item 1 is the first element of the Collection; index 0 would be out of range for a
			// VB Collection.
			grupok1 = configuracionob.GetConfigInfo("MAIN", "cm_key", this.cm_key.ToString());
			this.cm_key = System.Convert.ToString(grupok1[1]);
			this.TextBox1.Text = this.cm_key;
			grupok1 = configuracionob.GetConfigInfo("MAIN", "cm_launchnet", this.cm_launchnet.ToString());
			// Convert.ToBoolean accepts "True" or "False" in any letter case and throws
			// FormatException on other text, so a hand-edited value such as "yes" stops the load
			// at this key.
			this.cm_launchnet = Convert.ToBoolean(grupok1[1]);
			this.mainlaunch.Checked = this.cm_launchnet;
			grupok1 = configuracionob.GetConfigInfo("MAIN", "cm_autorun", this.cm_autorun.ToString());
			this.cm_autorun = Convert.ToBoolean(grupok1[1]);
			this.mainautorun.Checked = this.cm_autorun;
			grupok1 = configuracionob.GetConfigInfo("MAIN", "cm_minimized", this.cm_minimized.ToString());
			this.cm_minimized = Convert.ToBoolean(grupok1[1]);
			this.mainminimized.Checked = this.cm_minimized;

			grupok1 = configuracionob.GetConfigInfo("LOG", "cl_file", this.cl_file.ToString());
			this.cl_file = System.Convert.ToString(grupok1[1]);
			this.TextBox8.Text = this.cl_file;
			grupok1 = configuracionob.GetConfigInfo("LOG", "cl_enabled", this.cl_enabled.ToString());
			this.cl_enabled = Convert.ToBoolean(grupok1[1]);
			this.LOGENABLED.Checked = this.cl_enabled;

			grupok1 = configuracionob.GetConfigInfo("NET", "cn_ip", this.cn_ip.ToString());
			this.cn_ip = System.Convert.ToString(grupok1[1]);
			this.netip.Text = this.cn_ip;
			grupok1 = configuracionob.GetConfigInfo("NET", "cn_port", this.cn_port.ToString());
			this.cn_port = System.Convert.ToString(grupok1[1]);
			this.netport.Text = this.cn_port;
			grupok1 = configuracionob.GetConfigInfo("NET", "cn_login", this.cn_login.ToString());
			this.cn_login = System.Convert.ToString(grupok1[1]);
			this.netlogin.Text = this.cn_login;
			grupok1 = configuracionob.GetConfigInfo("NET", "cn_pass", this.cn_pass.ToString());
			this.cn_pass = System.Convert.ToString(grupok1[1]);
			this.netpass.Text = this.cn_pass;
			grupok1 = configuracionob.GetConfigInfo("NET", "cn_enabled", this.cn_enabled.ToString());
			this.cn_enabled = Convert.ToBoolean(grupok1[1]);
			this.NETENABLED.Checked = this.cn_enabled;
			grupok1 = configuracionob.GetConfigInfo("NET", "cn_reconnect", this.cn_reconnect.ToString());
			this.cn_reconnect = Convert.ToBoolean(grupok1[1]);
			this.netreconnect.Checked = this.cn_reconnect;
			grupok1 = configuracionob.GetConfigInfo("NET", "cn_buffergps", this.cn_buffergps.ToString());
			this.cn_buffergps = Convert.ToBoolean(grupok1[1]);
			this.netbuffer.Checked = this.cn_buffergps;

			grupok1 = configuracionob.GetConfigInfo("GPS", "cg_enabled", this.cg_enabled.ToString());
			this.cg_enabled = Convert.ToBoolean(grupok1[1]);
			this.gpsenabled.Checked = this.cg_enabled;
			grupok1 = configuracionob.GetConfigInfo("GPS", "cg_com", this.cg_com.ToString());
			// The stored text is parsed again for the control. SelectedIndex accepts -1 or a valid
			// position. Combocom has 14 entries, so "13" selects "COM13" and "14" throws
			// ArgumentOutOfRangeException.
			this.cg_com = System.Convert.ToInt32(grupok1[1]);//COM
			this.Combocom.SelectedIndex = System.Convert.ToInt32(grupok1[1]);
			grupok1 = configuracionob.GetConfigInfo("GPS", "cg_baud", this.cg_baud.ToString());
			this.cg_baud = System.Convert.ToInt32(grupok1[1]);//BAUD
			// ComboBaud has 16 entries, positions 0 to 15; 0 is "Automatic".
			this.ComboBaud.SelectedIndex = System.Convert.ToInt32(grupok1[1]);
			grupok1 = configuracionob.GetConfigInfo("GPS", "cg_data", this.cg_data.ToString());
			this.cg_data = System.Convert.ToInt32(grupok1[1]);//DATA
			this.Combodata.SelectedIndex = System.Convert.ToInt32(grupok1[1]);
			grupok1 = configuracionob.GetConfigInfo("GPS", "cg_pary", this.cg_pary.ToString());
			this.cg_pary = System.Convert.ToInt32(grupok1[1]);
			this.ComboPARY.SelectedIndex = System.Convert.ToInt32(grupok1[1]);
			grupok1 = configuracionob.GetConfigInfo("GPS", "cg_stop", this.cg_stop.ToString());
			this.cg_stop = System.Convert.ToInt32(grupok1[1]);
			this.ComboSTOP.SelectedIndex = System.Convert.ToInt32(grupok1[1]);
			grupok1 = configuracionob.GetConfigInfo("GPS", "cg_fre", this.cg_fre.ToString());
			this.cg_fre = System.Convert.ToString(grupok1[1]);
			// Only the text is restored; the timer interval keeps its old value until apply
			// converts this text.
			this.frequency.Text = System.Convert.ToString(grupok1[1]);
			grupok1 = configuracionob.GetConfigInfo("GPS", "cg_time", this.cg_time.ToString());
			this.cg_time = Convert.ToBoolean(grupok1[1]);
			// RadioBtime is set before RadioBdistance. Setting the second one true clears the
			// first, so if both were stored as true the Distance choice wins.
			this.RadioBtime.Checked = this.cg_time;
			grupok1 = configuracionob.GetConfigInfo("GPS", "cg_distance", this.cg_distance.ToString());
			this.cg_distance = Convert.ToBoolean(grupok1[1]);
			this.RadioBdistance.Checked = this.cg_distance;
			grupok1 = configuracionob.GetConfigInfo("GPS", "cg_gprmc", this.cg_gprmc.ToString());
			this.cg_gprmc = Convert.ToBoolean(grupok1[1]);
			this.CheckBoxgprmc.Checked = this.cg_gprmc;
			grupok1 = configuracionob.GetConfigInfo("GPS", "cg_gpgga", this.cg_gpgga.ToString());
			this.cg_gpgga = Convert.ToBoolean(grupok1[1]);
			this.CheckBoxgpgga.Checked = this.cg_gpgga;
			grupok1 = configuracionob.GetConfigInfo("GPS", "cg_validate", this.cg_validate.ToString());
			this.cg_validate = Convert.ToBoolean(grupok1[1]);
			this.onlyvalide.Checked = this.cg_validate;
			grupok1 = configuracionob.GetConfigInfo("GPS", "cg_metric", this.cg_metric.ToString());
			this.cg_metric = Convert.ToBoolean(grupok1[1]);
			// Same order rule for units: if both were stored as true, Imperial, set last, ends up
			// selected.
			this.RadioBMetric.Checked = this.cg_metric;
			grupok1 = configuracionob.GetConfigInfo("GPS", "cg_imperial", this.cg_imperial.ToString());
			this.cg_imperial = Convert.ToBoolean(grupok1[1]);
			this.RadioBImperial.Checked = this.cg_imperial;
		}

		/// <summary>
		/// Hooks Deactivate, creates the store and sets the field defaults, then builds the
		/// controls. The controls start from their own values in InitializeComponent, not from
		/// these fields. The two sets of values only agree after loadconfig or apply, so an early
		/// Deactivate copies those control values over the defaults.
		/// </summary>
		public config()
			: base()
		{
			// Any loss of activation runs apply, so edits take effect without pressing apply;
			// nothing is written to storage on this path.
			this.Deactivate += new System.EventHandler(this.config_minimize);
			// Must exist before saveconfig or loadconfig is called; both use it without a null
			// check.
			configuracionob = new configuracion();
			//Variables por Defecto.
			cm_id = "12345678900987654321";
			cm_key = "Don´t you have a key?  visit: www.gpsvendor.example";
			cm_launchnet = true;
			cm_autorun = false;
			cm_minimized = false;

			cn_ip = "www.trackserver.example";
			cn_port = "1595";
			cn_login = "demo_user";
			cn_pass = "YOUR_PASSWORD";
			cn_enabled = true;
			cn_reconnect = true;
			cn_buffergps = true;

			cl_file = "log.txt";
			cl_enabled = true;

			cg_enabled = true;
			// Positions in the combo lists: cg_com 0 and cg_baud 0 are "Automatic", cg_data 4 is
			// "Size8", cg_pary 0 is "None", cg_stop 0 is "Bit1".
			cg_com = 0;
			cg_baud = 0;
			cg_data = 4;
			cg_pary = 0;
			cg_stop = 0;

			// Seconds as text, the same unit the frequency box uses; "10" would become a 10000 ms
			// interval once applied.
			cg_fre = "10";
			cg_time = true;
			cg_distance = false;
			cg_gprmc = true;
			cg_gpgga = false;
			cg_validate = true;
			cg_metric = true;
			cg_imperial = false;

			// Runs after the defaults and does not read them; the order matters only because
			// loadconfig later needs both the fields and the controls.
			InitializeComponent();
		}

		/// <summary>
		/// Lets the user choose the log path with a save dialog limited to .txt files; the choice
		/// only reaches cl_file on apply or save.
		/// </summary>
		private void Button2_Click(System.Object sender, System.EventArgs e)
		{
			this.SaveFileDialog1.Filter = "log files (*.txt)|*.txt";
			this.SaveFileDialog1.FilterIndex = 1;
			// Only an OK result changes the box; cancelling leaves the previous path in place.
			if (this.SaveFileDialog1.ShowDialog() == DialogResult.OK)
			{
				this.TextBox8.Text = this.SaveFileDialog1.FileName.ToString();
			}
		}

		/// <summary>
		/// Asks for confirmation, then empties the log through the main form's log object.
		/// </summary>
		private void Button3_Click(System.Object sender, System.EventArgs e)
		{
			string titulok;
			string mensajek;
			MessageBoxIcon colgenerals;
			MessageBoxButtons botoneslocals;

			mensajek = " Are you sure?";
			titulok = " Delete log";
			colgenerals = MessageBoxIcon.Question;
			botoneslocals = MessageBoxButtons.YesNo;
			// Button2, the "No" choice, is the default, so confirming by accident with the default
			// key keeps the log.
			DialogResult loknosub = MessageBox.Show(mensajek, titulok, botoneslocals, colgenerals, MessageBoxDefaultButton.Button2);
			if (loknosub == DialogResult.No)
			{
				return;
			}
			// Runs immediately and does not check LOGENABLED or the file name shown on this tab.
			principal.formulario1.log.borra();
		}

		private void putsettings(object sender, System.EventArgs e)
		{
			configuracionob.WriteConfigInfo("NET", "IP", this.netip.Text);
		}
		private void getsettings(object sender, System.EventArgs e)
		{
			Microsoft.VisualBasic.Collection loks;
			loks = configuracionob.GetConfigInfo("NET", "IP", "");
		}

		private void filltextbox1(Microsoft.VisualBasic.Collection clx)
		{
			int loki;
			int lokj;

			lokj = 1;
			loki = clx.Count;
			while (lokj <= loki)
			{
				lokj = checked(lokj + 1);
			}
		}
		private void config_minimize(object sender, System.EventArgs e)
		{
			// Same as the apply button: the fields and the timer follow the controls whenever the
			// form is left.
			apply();
		}

		private void Button1_Click_1(System.Object sender, System.EventArgs e)
		{
			// Writes all controls to storage, then applies them.
			saveconfig();
		}

		private void Button4_Click(System.Object sender, System.EventArgs e)
		{
			// Replaces every control value and field with the stored values; unsaved edits are
			// lost.
			loadconfig();
		}

		/// <summary>
		/// Sets the FenbeRex detector to search the GPS serial ports in fast mode, then copies
		/// the first receiver's line settings into the combos.
		/// </summary>
		private void Button5_Click(System.Object sender, System.EventArgs e)
		{
			FenbeRex.Gps.DeviceSettingsDetector.DetectionMode = FenbeRex.Gps.DeviceDetectionMode.GpsSerialPorts;
			FenbeRex.Gps.DeviceSettingsDetector.PerformanceMode = FenbeRex.Gps.DetectionPerformanceMode.Fast;
			// A new search starts only when none is running; the result list is read in either
			// case.
			if (FenbeRex.Gps.DeviceSettingsDetector.IsDetectionInProgress == false)
			{
				FenbeRex.Gps.DeviceSettingsDetector.Detect();
			}
			// With no detected receiver, the combos keep their current selections.
			if (FenbeRex.Gps.DeviceSettingsDetector.Items.Count > 0)
			{
				FenbeRex.Gps.DeviceSettings device;
				device = (FenbeRex.Gps.DeviceSettings)FenbeRex.Gps.DeviceSettingsDetector.Items[0];
				// Each setting's text is matched against the combo's string entries, so an entry
				// is selected only where the text equals an item such as "Baud4800" or "Bit1". The
				// result stays on screen until apply or save.
				this.Combocom.SelectedItem = device.ComPort.ToString();
				this.ComboBaud.SelectedItem = device.BaudRate.ToString();
				this.Combodata.SelectedItem = device.DataBits.ToString();
				this.ComboPARY.SelectedItem = device.Parity.ToString();
				this.ComboSTOP.SelectedItem = device.StopBits.ToString();
			}
		}

		private void Button6_Click(System.Object sender, System.EventArgs e)
		{
			// Copies the controls into the fields and resets the GPS timer without saving.
			apply();
		}
	}
}

#pragma warning restore 1591
