/*
 * Collects a point's name, description and type, and on Send hands them, with the stored fix
 * string, to the main window's winsock.poi as one tagged string, then empties the fields. The fix
 * comes from the public nmeavalid field, which the owner sets and this form only reads. The
 * wrapper properties keep the Send and Clear buttons wired to their handlers whenever a control is
 * assigned. Activation shows the input panel and deactivation hides it.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;


namespace telnorio
{
    public class POI : Form
    {
        [AccessedThroughProperty("type")]
        private TextBox _type;
        [AccessedThroughProperty("MainMenu1")]
        private MainMenu _MainMenu1;
        [AccessedThroughProperty("Clear")]
        private Button _Clear;
        [AccessedThroughProperty("Label2")]
        private Label _Label2;
        [AccessedThroughProperty("name")]
        private TextBox _name;
        [AccessedThroughProperty("Label1")]
        private Label _Label1;
        [AccessedThroughProperty("send")]
        private Button _send;
        [AccessedThroughProperty("Label3")]
        private Label _Label3;
        [AccessedThroughProperty("desc")]
        private TextBox _desc;

        public POI()
        {
            this.Deactivate += new EventHandler(POI_minimize);
            this.Activated += new EventHandler(POI_maximize);

            // This call is required by the Windows Form Designer.
            InitializeComponent();
        }

        //Form overrides dispose to clean up the component list.
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }

        //NOTE: The following procedure is required by the Windows Form Designer
        //It can be modified using the Windows Form Designer.  
        //Do not modify it using the code editor.
        internal virtual Label Label1
        {
            get
            {
                Label Result = _Label1;
                return Result;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                if (_Label1 != null)
                {
                }

                _Label1 = value;
                if (_Label1 != null)
                {
                }
            }
        }

        /// <summary>
        /// Like the labels and the menu, this setter only stores the box and hooks no event for it.
        /// </summary>
        internal virtual TextBox name
        {
            get
            {
                TextBox result = _name;
                return result;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                if (_name != null)
                {
                }

                _name = value;
                if (_name != null)
                {
                }
            }
        }

        internal virtual TextBox desc
        {
            get
            {
                TextBox result = _desc;
                return result;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                if (_desc != null)
                {
                }

                _desc = value;
                if (_desc != null)
                {
                }
            }
        }

        internal virtual Label Label2
        {
            get
            {
                Label result = _Label2;
                return result;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                if (_Label2 != null)
                {
                }

                _Label2 = value;
                if (_Label2 != null)
                {
                }
            }
        }

        internal virtual TextBox type
        {
            get
            {
                TextBox result = _type;
                return result;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                if (_type != null)
                {
                }

                _type = value;
                if (_type != null)
                {
                }
            }
        }

        internal virtual Label Label3
        {
            get
            {
                Label result = _Label3;
                return result;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                if (_Label3 != null)
                {
                }

                _Label3 = value;
                if (_Label3 != null)
                {
                }
            }
        }

        internal virtual Button send
        {
            get
            {
                Button result = _send;
                return result;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                // Unhooks send_Click from the old button before storing the new one, so swapping
                // buttons never leaves two buttons sending, or one button subscribed twice.
                if (_send != null)
                {
                    _send.Click -= send_Click;
                }

                _send = value;
                if (_send != null)
                {
                    _send.Click += send_Click;
                }
            }
        }

        internal virtual MainMenu MainMenu1
        {
            get
            {
                MainMenu result = _MainMenu1;
                return result;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                if (_MainMenu1 != null)
                {
                }

                _MainMenu1 = value;
                if (_MainMenu1 != null)
                {
                }
            }
        }

        internal virtual Button Clear
        {
            get
            {
                Button result = _Clear;
                return result;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                if (_Clear != null)
                {
                    // Same swap as send: the old Clear button loses Clear_Click before the new one
                    // gets it.
                    _Clear.Click -= Clear_Click;
                }

                _Clear = value;
                if (_Clear != null)
                {
                    _Clear.Click += Clear_Click;
                }
            }
        }

        /// <summary>
        /// Assigns each control through its property, so send and Clear are wired to their Click
        /// handlers as soon as they are created; controls are placed at fixed pixel positions.
        /// </summary>
        [DebuggerStepThrough()]
        private void InitializeComponent()
        {
            this.Label1 = new Label();
            this.name = new TextBox();
            this.desc = new TextBox();
            this.Label2 = new Label();
            this.type = new TextBox();
            this.Label3 = new Label();
            this.send = new Button();
            this.MainMenu1 = new MainMenu();
            this.Clear = new Button();
            // 
            // Label1
            // 
            this.Label1.Location = new Point(8, 8);
            this.Label1.Size = new Size(48, 16);
            this.Label1.Text = "Name:";
            // 
            // name
            // 
            this.name.Location = new Point(48, 8);
            this.name.Size = new Size(176, 20);
            this.name.Text = "";
            // 
            // desc
            // 
            this.desc.Location = new Point(16, 48);
            this.desc.Multiline = true;
            this.desc.ScrollBars = ScrollBars.Vertical;
            this.desc.Size = new Size(208, 104);
            this.desc.Text = "";
            // 
            // Label2
            // 
            this.Label2.Location = new Point(8, 32);
            this.Label2.Size = new Size(128, 16);
            this.Label2.Text = "Description";
            // 
            // type
            // 
            this.type.Location = new Point(48, 160);
            this.type.Size = new Size(112, 20);
            this.type.Text = "";
            // 
            // Label3
            // 
            this.Label3.Location = new Point(8, 160);
            this.Label3.Size = new Size(32, 24);
            this.Label3.Text = "Type";
            // 
            // send
            // 
            this.send.Location = new Point(176, 160);
            this.send.Size = new Size(48, 24);
            this.send.Text = "Send";
            // 
            // Clear
            // 
            this.Clear.Location = new Point(72, 208);
            this.Clear.Size = new Size(80, 24);
            this.Clear.Text = "Clear";
            this.Controls.Add(this.Clear);
            this.Controls.Add(this.send);
            this.Controls.Add(this.Label3);
            this.Controls.Add(this.type);
            this.Controls.Add(this.Label2);
            this.Controls.Add(this.desc);
            this.Controls.Add(this.name);
            this.Controls.Add(this.Label1);
            this.Menu = this.MainMenu1;
            this.Text = "POI";
        }
        /// <summary>
        /// Sends only when the name box is not empty, compared with StrCmp in binary mode; with no
        /// name, nothing is sent and the fields stay filled.
        /// </summary>
        private void send_Click(object sender, System.EventArgs e)
        {
            //intentar mandar informacion de un punto.
            if (StringType.StrCmp(this.name.Text, "", false) != 0)
            {
                // Example: type A, fix X, name B and description C give
                // <t>A</t><rmc>X</rmc><Name>B</Name><Desc>C</Desc>. A null nmeavalid becomes an
                // empty rmc element through string concatenation. This needs principal.formulario1
                // to be set, which Main does before the loop runs.
                principal.formulario1.winsock.poi("<t>" + Cliente.textoxml(this.type.Text) + "</t><rmc>" + this.nmeavalid + "</rmc><Name>" + Cliente.textoxml(this.name.Text) + "</Name><Desc>" + Cliente.textoxml(this.desc.Text) + "</Desc>");
                // Fields are cleared only after the call returns; if poi throws, they keep their
                // text.
                borra();
            }
        }

        /// <summary>
        /// Shared by Send and Clear; empties all three input boxes but leaves nmeavalid as it is.
        /// </summary>
        private void borra()
        {
            //limpiar datos del proyecto.
            this.name.Text = "";
            this.desc.Text = "";
            this.type.Text = "";
        }

        /// <summary>
        /// Nothing in this class assigns it, and it is read only at send time, so each point goes
        /// out with whatever fix string the owner stored last.
        /// </summary>
        public string nmeavalid;
        private void Clear_Click(object sender, System.EventArgs e)
        {
            borra();
        }

        /// <summary>
        /// Runs on every loss of activation, including when another window of the program comes
        /// forward.
        /// </summary>
        private void POI_minimize(object sender, System.EventArgs e)
        {
            Sip.Hide();
        }

        /// <summary>
        /// Runs on every activation, so returning to the window reopens the input panel and puts
        /// the cursor back in the name box.
        /// </summary>
        private void POI_maximize(object sender, System.EventArgs e)
        {
            Sip.Show();
            this.name.Focus();
        }
    }
}
