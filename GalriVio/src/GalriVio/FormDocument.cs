using System;
using System.Drawing;
using System.Data;
using System.Collections;
using System.Xml;
using System.Windows.Forms;
using System.Reflection;
using DateTimePickerControl;
using DateTimePicker = DateTimePickerControl.DateTimePicker;
using DateTimePickerFormat = DateTimePickerControl.DateTimePickerFormat;

namespace GalriVio 
{
	/// <summary>
	/// Document that handles the &lt;form&gt; tag.
	/// </summary>
	public class FormDocument : Document 
	{
		// Vertical spacing (in pixels) between a label and its field.
		private int vertLabelSpacing;

		// Vertical spacing (in pixels) between two consecutive fields.
		private int vertFieldSpacing;

		// Vertical spacing (in pixels) between a picture and its neighbouring control(s).
		private int vertPicSpacing;

		// Width (in pixels) of the label within a label/field pair.
		private int labelWidth;

		// Right margin (in pixels) for the field within a label/field pair.
		private int rightMargin;

		// Number of pixels to add to the width of a checkbox text to prevent screen refresh glitches.
		private int checkboxMargin;

		// Width (in pixels) of the scroll bar margin.
		private int scrollMargin;

		// Scrolling speed (in pixels) of the document's main panel.
		private int scrollStep;

		// Image file name prefix.
		private string filePrefix;

		// Panel that holds all controls and is scrolled by the scrollbar.
		private Panel panel;

		// Vertical scrollbar of the document.
		private VScrollBar scrollbar;

		// Inner height (in pixels) of the document's content.
		private int height;


		// First control to get the input focus.
		private Control firstControl;

		// Last control to get the input focus.
		private Control lastControl;

		// Control that previously had the focus.
		private Control focussedControl;

		// Control that doesn't appear on the display,
		// so can be focussed on to move to the top of the document.
		private TextBox hiddenTopControl;

		// Control that doesn't appear on the display,
		// so can be focussed on to move to the bottom of the document.
		private TextBox hiddenBottomControl;

		// ArrayList of controls containing mandatory values for DoSubmit().
		private ArrayList mandatoryFields;


		// Set constants depending on device type.
		private void InitConstants() 
		{
			if (WinUtil.IsSmartPhone()) 
			{
				vertLabelSpacing=   4;
				vertFieldSpacing=   4;
				vertPicSpacing=     3;
				labelWidth=         75;
                rightMargin=        9;
				checkboxMargin=     2;
				scrollMargin=       10;
				scrollStep=         20;
				filePrefix=         "SP_";
			} 
			else 
			{
				vertLabelSpacing=   6;
				vertFieldSpacing=   2;
				vertPicSpacing=     5;
				labelWidth=         100;
				rightMargin=        15;
				checkboxMargin=     2;
				scrollMargin=       16;
				scrollStep=         20;
				filePrefix=         "PPC_";
			}
		}

		/// <summary>
		/// Load an XML &lt;form&gt; document including its sub-elements recursively.
		/// </summary>
		/// <param name="node">Node to read from.</param>
		/// <param name="prevUrl">Previous Url that linked to this document.</param>
		/// <param name="url">Url of this document.</param>
		/// <param name="force">True to force a new download of any sub-dataase.</param>
		public FormDocument(XmlNode node, Uri prevUrl, Uri url, bool force): base(prevUrl, url) 
		{
			height=             0;
			firstControl=       null;
			lastControl=        null;
			focussedControl=    null;
			hiddenTopControl=   null;
			hiddenBottomControl=null;
			mandatoryFields=    new ArrayList();

			InitConstants();

			// Set the title of this document.
			TitleBar(XmlUtil.Attribute(node, "title", ""), XmlUtil.Attribute(node, "img", ""));

			// Geneate controls that can be focussed on to navigate the display.
			if (WinUtil.IsSmartPhone()) 
			{
				hiddenTopControl=   new TextBox();
				hiddenTopControl.ReadOnly=
					true;
				hiddenTopControl.Left=
					-100;
				hiddenTopControl.Width=
					5;
				hiddenTopControl.Text=
					null;
				hiddenTopControl.KeyDown+=
					new KeyEventHandler(scroll_Key);
				hiddenTopControl.GotFocus+=
					new EventHandler(control_GotFocus);

				hiddenBottomControl=new TextBox();
				hiddenBottomControl.ReadOnly=
					true;
				hiddenBottomControl.Left=
					-100;
				hiddenBottomControl.Width=
					5;
				hiddenBottomControl.Text=
					null;
				hiddenBottomControl.KeyDown+=
					new KeyEventHandler(scroll_Key);
				hiddenBottomControl.GotFocus+=
					new EventHandler(control_GotFocus);
			}

			resizeEvent=
				new ResizeEvent(FormatLayout);
				
			// This is a panel that is used to scroll its contents based on the scrollbar.
			panel=
				new Panel(); 
			panel.BackColor=
				Color.GhostWhite;
				
			height=
				vertLabelSpacing; 

			foreach(XmlNode child in node.ChildNodes) 
			{
				switch (child.Name) 
				{
					case "image":
						// Image.
						Bitmap img=   
							null;

						string fileName="";
						if (XmlUtil.AttributeExists(child, "file")) 
						{
							fileName=
								XmlUtil.Attribute(child, "file");

							// First try to find an embedded file.
							try 
							{
								img=
									new Bitmap(Assembly.GetExecutingAssembly().GetManifestResourceStream(
									"GalriVio.img."+filePrefix+fileName));
							} 
							catch (Exception) {}

							// Then try to find an embedded file without the device prefix.
							if (img==null) 
							{
								try 
								{
									img=
										new Bitmap(Assembly.GetExecutingAssembly().GetManifestResourceStream(
										"GalriVio.img."+fileName));
								} 
								catch (Exception) {}
							}

							// Then try to find the device-specific cached file.
							if (img==null) 
							{
								try 
								{
									img=
										new Bitmap(Session.AppPath+Cache.cacheDir+System.IO.Path.DirectorySeparatorChar+filePrefix+fileName);
								} 
								catch (Exception) {}
							}

							// Then try to find a normal cached file if this failed.
							if (img==null) 
							{
								try 
								{
									img=
										new Bitmap(Session.AppPath+Cache.cacheDir+System.IO.Path.DirectorySeparatorChar+fileName);
								} 
								catch (Exception) {}
							}

							// No image available, so move on.
							if (img==null) 
							{
								break; // Move on
							}
						} 
						else if (XmlUtil.AttributeExists(child, "url"))
						{
							fileName=
								XmlUtil.Attribute(child, "url");
							try 
							{
								img=
									DocumentFactory.GetBitmap(url, fileName, force);
							} 
							catch (Exception) {}
						}
						
						if (img==null) 
						{
							break; // Move on
						}

						try 
						{
							PictureBox pb=
								new PictureBox();
							pb.Image=
								img;
							pb.Location=
								new Point(0, height+vertPicSpacing);
							pb.KeyDown+=
								new KeyEventHandler(scroll_Key);
							pb.Size=
								img.Size;
							pb.Left=
								(form.ClientRectangle.Width-pb.Width)/2;

							if (pb.Left<0) 
							{
								pb.Left=
									0;
							}
							panel.Controls.Add(pb);
							
							height+=
								pb.Height+vertPicSpacing*2;
						} 
						catch (Exception) {}
						break;
					
					case "label":
						// Label.
						if (WinUtil.IsSmartPhone()) 
						{
							Label lblL=
								new Label();

							// Smartphone has no support for multi-line labels.
							// In addition, only one column is allowed.
							lblL.Text=
								XmlUtil.Attribute(child, "label", "")+" "+
								XmlUtil.Attribute(child, "value", "");
							lblL.KeyDown+=
								new KeyEventHandler(scroll_Key);

							LayoutControlsToForm(lblL, null);
						} 
						else 
						{
							Label lblL=
								new Label();
							TextBox tbV=
								new TextBox();

							lblL.Text=
								XmlUtil.Attribute(child, "label", "");
							lblL.KeyDown+=
								new KeyEventHandler(scroll_Key);

							// Label for pocket pc.
							if (XmlUtil.AttributeExists(child, "value")) 
							{
								tbV.Text=
									WinUtil.ConvertToCRLF(XmlUtil.Attribute(child, "value", ""));
								tbV.KeyDown+=
									new KeyEventHandler(scroll_Key);
								tbV.GotFocus+=
									new EventHandler(control_GotFocus);

								tbV.Visible=
									true;
								tbV.Multiline=
									true;
								tbV.WordWrap=
									true;
								tbV.ReadOnly=
									true;
								tbV.Width=
									form.ClientRectangle.Width-labelWidth-rightMargin;
								AutoSizeHeight(form, tbV);
							} 
							else 
							{
								tbV.Visible=
									false;
							}

							LayoutControlsToForm(lblL, tbV);

						}
						break;
					
					case "textfield":
					case "email":
					case "url":
					case "numeric":
					case "phone":
						// Textfield, EMail, URL, Numeric, Phone.
						Label ctlLbl=
							new Label();
						TextBox ctlTxt=
							new TextBox();
					
						ctlLbl.Text=
							XmlUtil.Attribute(child, "label", "");
						ctlLbl.KeyDown+=
							new KeyEventHandler(scroll_Key);

						ctlTxt.Text=
							WinUtil.ConvertToCRLF(XmlUtil.Attribute(child, "value", ""));
						ctlTxt.KeyDown+=
							new KeyEventHandler(scroll_Key);

						if (child.Name=="numeric" || child.Name=="phone") 
						{
							ctlTxt.GotFocus+=
								new EventHandler(control_GotFocusNumeric);
						} 
						else 
						{
							ctlTxt.GotFocus+=
								new EventHandler(control_GotFocus);
						}

						// Add mandatory fields to the list.
						if (XmlUtil.Attribute(child, "m")=="true") 
						{
							mandatoryFields.Add(ctlTxt);
						}
									
						LayoutControlsToForm(ctlLbl, ctlTxt);
						break;
					
					case "password":
						// Password.
						Label pwLbl=
							new Label();
						TextBox pwtxt=
							new TextBox();
					
						pwLbl.Text=
							XmlUtil.Attribute(child, "label", "");
						pwLbl.KeyDown+=
							new KeyEventHandler(scroll_Key);

						pwtxt.PasswordChar=
							'*';
						pwtxt.KeyDown+=
							new KeyEventHandler(scroll_Key);
						pwtxt.GotFocus+=
							new EventHandler(control_GotFocus);
								

						// Add mandatory fields to the list.
						if (XmlUtil.Attribute(child, "m")=="true") 
						{
							mandatoryFields.Add(pwtxt);
						}
									
						LayoutControlsToForm(pwLbl, pwtxt);
						break;
					
					case "checkbox":
						// Checkbox.
						Label chkLbl=
							new Label();
						CheckBox chk=
							new CheckBox();
					
						// Label that fills the rest of the view and wraps (makes up the label part of the control).
						chkLbl.Text=
							XmlUtil.Attribute(child, "label", "");
						chkLbl.Location=
							new Point(chk.Height+checkboxMargin, height+1);
						chkLbl.Width=
							form.ClientRectangle.Width-chkLbl.Left-rightMargin;
						chkLbl.KeyDown+=
							new KeyEventHandler(scroll_Key);
						AutoSizeHeight(form, chkLbl);

						// Dummy checkbox that is just an empty box.
						chk.Text=
							"";
						chk.Checked=
							XmlUtil.Attribute(child, "value")=="true";
						chk.Location=
							new Point(0, height);
						chk.Width=
							chkLbl.Right+1;

						// Set the height to the height of the label (and convert width to height), since this 
						// is how the user will approach this object.
						chk.Height=
							chkLbl.Height+2;
						chk.KeyDown+=
							new KeyEventHandler(scroll_Key);
						chk.GotFocus+=
							new EventHandler(control_GotFocus);
									
						AddControlsToForm(chkLbl, chk);
						break;
					
					case "date":
						// Date.
						Label dtLbl=
							new Label();
                    
						dtLbl.Text=
							XmlUtil.Attribute(child, "label", "");
						dtLbl.KeyDown+=
							new KeyEventHandler(scroll_Key);

						int htdtctl=
							dtLbl.Height;
						DateTimePicker dtctl=
							new DateTimePicker();
						dtctl.Format=
							DateTimePickerFormat.Short;
                    
						dtctl.Height=
							htdtctl;
						dtctl.BlankAllowed=
							true;
						dtctl.GotFocus+=
							new EventHandler(control_GotFocus);

						long htime= 
							0;
						try 
						{
							htime=
								Convert.ToInt64(XmlUtil.Attribute(child, "value", "0"));
						} 
						catch {}	//eat parse error or missing name/value pair
						if (htime!=0) 
						{
							dtctl.Value=
								ConvertUtil.JavaToDateTime(htime);
						} 
						else 
						{
							dtctl.Blank=true;
						}
							
						LayoutControlsToForm(dtLbl, dtctl);
						break;
					
					case "select":
						// Select.
						Label selLbl=
							new Label();
					
						selLbl.Text=
							XmlUtil.Attribute(child, "label", "");
						selLbl.KeyDown+=
							new KeyEventHandler(scroll_Key);

						ComboBox cb= 
							new ComboBox();

						int i=
							0;
						foreach(XmlNode itemNode in child.ChildNodes) 
						{
							ComboSelectItem item= 
								new ComboSelectItem();
						
							item.Label=
								XmlUtil.Attribute(itemNode, "label");
							item.Value=
								XmlUtil.Attribute(itemNode, "value");
							cb.Items.Add(item);

							// If selected attribute is set, set the initial selected item of the combobox.
							if (XmlUtil.Attribute(itemNode, "selected")=="true") 
							{
								cb.SelectedIndex=
									i;
							}
							i++;
						}
						cb.KeyDown+=
							new KeyEventHandler(scroll_Key);
						cb.GotFocus+=
							new EventHandler(control_GotFocus);
							
						LayoutControlsToForm(selLbl, cb);
						break;
							
					case "submit":
						// Submit.
						Command ok= 
							new Command();
						ok.Text=
							XmlUtil.Attribute(child, "label", "");
						ok.Status=
							XmlUtil.Attribute(child, "status");
						ok.Url=
							XmlUtil.Attribute(child, "url");
						ok.Click+=
							new EventHandler(DoSubmit);

						bool customLocale= 
							ok.Text=="Login";

						AddMenuItem(ok, customLocale);
						break;

					case "a":
						// Normal link.
						Command link=
							new Command();
						link.Text=
							XmlUtil.Attribute(child, "label", "");
						link.Url=
							XmlUtil.Attribute(child, "url");
						link.Status=
							XmlUtil.Attribute(child, "status");
						link.Click+=
							new EventHandler(DoGet);

						link.Type=
							XmlUtil.Attribute(child, "type", "").ToLower();

						AddMenuItem(link, link.IsCancel());
						break;
            
					case "post":
						// POST link.
						Command post=
							new Command();
						post.Text=
							XmlUtil.Attribute(child, "label", "");
						post.Url=
							XmlUtil.Attribute(child, "url");
						post.Status=
							XmlUtil.Attribute(child, "status");
						post.Confirm=
							XmlUtil.Attribute(child, "confirm");
						post.PostData=
							XmlUtil.Attribute(child, "post");
						post.Click+=
							new EventHandler(DoPost);
						AddMenuItem(post, false);
						break;
					
					default:
						Console.WriteLine("ERROR: <form> Unrecognized XML tag: {0}\n", child.Name);
						break;
				}
				
				// "Easier way" to refresh the display after an important item has been rendered.
				// This makes sure that the console doesn't lag due to fast external database loading.
				if (DocumentFactory.loadingForm.Focused) 
				{
					System.Windows.Forms.Application.DoEvents();
				}
			}
            
			// Create the vertical scrollbar that only appears if necessary.
			scrollbar=
				new VScrollBar();
			scrollbar.ValueChanged+=
				new EventHandler(ScrollBarValueChanged);
			scrollbar.Maximum=
				height;
			scrollbar.LargeChange=
				form.ClientRectangle.Height-scrollMargin;
			form.Controls.Add(scrollbar);
			
			// Add margins around the panel.
			panel.Height=
				form.Height;
			panel.Width=
				form.ClientRectangle.Width;

			// Finally, add the main panel to the form and bind all controls to a focus method 
			// so the document can be scrolled using the arrow keys.
			form.Controls.Add(panel);
			form.KeyDown+=
				new KeyEventHandler(scroll_Key);
			panel.KeyDown+=
				new KeyEventHandler(scroll_Key);
			scrollbar.KeyDown+=
				new KeyEventHandler(scroll_Key);
			FormLoaded();

			// Executes a first focus event if this has been specified.
			ExecuteFirstFocus();
		}

		/// <summary>
		/// Scroll the document based on the keyboard commands, and give the focus to the main document (so it doesn't shift to
		/// internal controls).
		/// </summary>
		/// <param name="sender">Object that has received the key event.</param>
		/// <param name="e">Event information.</param>
		private void scroll_Key(object sender, KeyEventArgs e) 
		{
			int v=
				scrollbar.Value;

			switch (e.KeyCode) 
			{
				case System.Windows.Forms.Keys.Up:
					if (focussedControl is TextBox) 
					{
						((TextBox) focussedControl).SelectionStart=
							0;
					}
					v-=scrollStep;
					e.Handled=true;
					break;
				
				case System.Windows.Forms.Keys.Down:
					if (focussedControl is TextBox) 
					{
						((TextBox) focussedControl).SelectionStart=
							((TextBox) focussedControl).Text.Length;
					}
					v+=scrollStep;
					e.Handled=true;
					break;
				
				case System.Windows.Forms.Keys.Enter:
				case System.Windows.Forms.Keys.PageDown:
					if (focussedControl==null ||focussedControl is Label || focussedControl is TextBox) 
					{
						v+=scrollbar.Height-scrollStep;
						e.Handled=true;
					}
					break;
				
				case System.Windows.Forms.Keys.Home:
					if (!(focussedControl is TextBox)) 
					{
						v=0;
						e.Handled=true;
					}
					break;
				
				case System.Windows.Forms.Keys.End:
					if (!(focussedControl is TextBox)) 
					{
						v=scrollbar.Maximum;
						e.Handled=true;
					}
					break;
				
				case System.Windows.Forms.Keys.Left:
					break;
				
				case System.Windows.Forms.Keys.Right:
					break;
			}

			if (e.Handled) 
			{
				if (v<0) 
				{
					v=0;
				} 
				else if (v>scrollbar.Maximum) 
				{
					v=scrollbar.Maximum;
				}
				scrollbar.Value=
					v; 
				form.Refresh();
			}
		}

		/// <summary>
		/// Handle the GotFocus event for a numeric and phone field, and set the input mode properly.
		/// </summary>
		/// <param name="sender">Control that has the focus.</param>
		/// <param name="e">Event information.</param>
		private void control_GotFocusNumeric(object sender, System.EventArgs e) 
		{
			if (sender is Control) 
			{
				WinUtil.SetInputMode((Control)sender, WinUtil.InputMode.EIM_NUMBERS);
			}
			control_GotFocus(sender, e);
		}

		/// <summary>
		/// Scroll the document based on all controls being focussed to, so the control is always visible.
		/// </summary>
		/// <param name="sender">Control that has the focus.</param>
		/// <param name="e">Event information.</param>
		private void control_GotFocus(object sender, System.EventArgs e) 
		{
			if (sender is Control) 
			{
				Control c=
					(Control)sender;
				if (c.Top<-panel.Top || c.Height>scrollbar.Height) 
				{
					panel.Top=
						-c.Top;
					scrollbar.Value=
						-panel.Top*scrollbar.Maximum/height;
					form.Refresh();
				} 
				else if (c.Bottom>-panel.Top+scrollbar.Height) 
				{
					panel.Top=
						-c.Bottom+scrollbar.Height;
					scrollbar.Value=
						-panel.Top*scrollbar.Maximum/height;
					form.Refresh();
				}
				focussedControl=
					c;
			}
		}

		/// <summary>
		/// Used to handle resize events.
		/// </summary>
		private void FormatLayout() 
		{
			if (form!=null && scrollbar!=null && panel!=null) 
			{
				panel.Width=
					form.ClientRectangle.Width;

				int formHeight=
					form.ClientRectangle.Height-formTop-inputPanelHeight;

				scrollbar.Visible=
					height>formHeight;
				scrollbar.Top=
					formTop;
				scrollbar.Left=
					form.ClientRectangle.Width-scrollbar.Width;
				scrollbar.Height=
					formHeight;
				scrollbar.LargeChange=
					formHeight-scrollMargin;

				// Take off scrollbar width if neccesary.
				if (scrollbar.Visible) 
				{
					panel.Width-=
						scrollbar.Width;
				}

				ScrollBarValueChanged(null, EventArgs.Empty);			
			}
		}

		/// <summary>
		/// Refresh the form depending on the new scroll bar position.
		/// </summary>
		/// <param name="sender">Object that sent the event.</param>
		/// <param name="e">Event information.</param>
		private void ScrollBarValueChanged(Object sender, EventArgs e) 
		{
			int v=
				scrollbar.Value*height/scrollbar.Maximum;
			if (panel.Top>-v) 
			{
				panel.Top=
					formTop-v;
				panel.Height=
					v+scrollbar.Height;
			} 
			else 
			{
				panel.Height=
					v+scrollbar.Height;
				panel.Top=
					formTop-v;
			}
			form.Refresh();
		}

		/// <summary>
		/// Layout two controls left and right. On Smartphone. only left/distanced layout is supported.
		/// No text mode support for smartphone.
		/// </summary>
		private void LayoutControlsToForm(Control control1, Control control2) 
		{
			bool trueVal=
				true;
			bool ctl2Visible=
				control2!=null && control2.Visible==trueVal;

			int rightPos=
				form.ClientRectangle.Width-rightMargin;

			if (WinUtil.IsPocketPC()) 
			{
				// Normal layout.
				control1.Left=
					0;
				control1.Top=
					height;
				control1.Width=
					ctl2Visible ? labelWidth : rightPos;
				AutoSizeHeight(form, control1);
				
				if (ctl2Visible) 
				{
					control2.Left=
						control1.Width;
					control2.Top=
						height;
					control2.Width=
						rightPos-control2.Location.X;
					
					// For many lines, cancel and build another layout.
					if (control2 is TextBox) 
					{
						Graphics gtxt=
							form.CreateGraphics();

						int lines=
							WinUtil.GetLineCount(gtxt, control2);

						if (lines>3) 
						{
							control1.Width=
								rightPos;
							AutoSizeHeight(form, control1);

							control2.Left=
								0;
							control2.Top=
								control1.Bottom;
							control2.Width=
								rightPos;
							AutoSizeHeight(form, control2);
						}
						gtxt.Dispose();
					}
				}
			} 
			else 
			{
				// Text mode.
				control1.Text=
					WinUtil.ConvertToLF(control1.Text).Replace("\t", "        ");
						
				control1.Left=
					0;
				control1.Top=
					height;
				control1.Width=
					rightPos;
				AutoSizeHeight(form, control1);
				
				if (ctl2Visible) 
				{
					control2.Left=
						0;
					control2.Top=
						control1.Bottom;
					control2.Width=
						rightPos;
				}
			}

			AddControlsToForm(control1, control2);
		}

		/// <summary>
		/// Add controls to a panel and calculate the new inner height.
		/// </summary>
		private void AddControlsToForm(Control control1, Control control2) 
		{
			// Handle null objects or non-visible ones.
			if (control1!=null && control1.Visible) 
			{
				panel.Controls.Add(control1);
			} 
			else 
			{
				control1=
					null;
			}

			if (control2!=null && control2.Visible) 
			{
				UpdateFirstControl(control2);
				panel.Controls.Add(control2);
			}
			else
			{
				control2=
					null;
			}

			height+=
				GetYPosIncrement(control1, control2);
		}

		// Calculate the height increment caused by the given controls.
		private int GetYPosIncrement(Control control1, Control control2) 
		{
			int vertSpacing1=
				control1 is Label ? vertLabelSpacing : vertFieldSpacing;

			int vertSpacing2=
				control2 is Label ? vertLabelSpacing : vertFieldSpacing;

			// Handle null objects or non-visible ones.
			if (control1!=null) 
			{
				if (control2!=null) 
				{
					if (control1.Top+control1.Height>control2.Top+control2.Height) 
					{
						return 
							control1.Top-control2.Top+control1.Height+vertSpacing1;
					} 
					else 
					{
						return 
							control2.Top-control1.Top+control2.Height+vertSpacing2;
					}
				} 
				else 
				{
					return 
						control1.Height+vertSpacing1;
				}
			}
			else 
			{
				if (control2!=null) 
				{
					return 
						control2.Height+vertSpacing2;
				} 
				else 
				{
					return 
						vertLabelSpacing;
				}
			}
		}

		private void AutoSizeHeight(Form formInvolved, Control controlInvolved) 
		{
			if (formInvolved==null || controlInvolved==null) return;
				
			Graphics gtxt=
				formInvolved.CreateGraphics();

			int fontPixelHeight=
				WinUtil.GetFontPixelHeight(gtxt, formInvolved.Font);

			int lines=
				WinUtil.GetLineCount(gtxt, controlInvolved);

			controlInvolved.Height=
				lines*fontPixelHeight+
				WinUtil.GetTextBoxInternalVertMargin(gtxt);

			gtxt.Dispose();
		}

		// Update the first control in a form, so this control will receive the focus first.
		private void UpdateFirstControl(Control ctl) 
		{
			if (firstControl==null) 
			{
				firstControl=
					ctl;

				// To see if a user uses the bottom control to move to the top instantly.
				if (WinUtil.IsSmartPhone()) 
				{
					hiddenTopControl.Top=
						0;
					panel.Controls.Add(hiddenTopControl);
				}
			}
			lastControl=
				ctl;
		}

		// Valid after generation of controls.
		private void ExecuteFirstFocus() 
		{
			// Add a hidden bottom control after the last control is known.
			// This allows user to navigate the document.
			if (WinUtil.IsSmartPhone()) 
			{
				if (height<scrollbar.Height) 
				{
					hiddenTopControl.Visible=
						false;
					hiddenBottomControl.Visible=
						false;
				} 
				else if (lastControl!=null) 
				{
					hiddenBottomControl.Top=
						height-hiddenBottomControl.Height;
					panel.Controls.Add(hiddenBottomControl);
				}
			}

			if (firstControl!=null && !firstControl.Focused) 
			{
				firstControl.Focus();
			}
		}

		// Helper function for the DoSubmit() method.
		private void AppendPostData(ref string postData, string postName, string postValue) 
		{
			if (postData.Length>0) 
			{
				postData=
					postData+"&";
			}
			postData=
				postData+HttpUtility.UrlEncode(postName)+"="+HttpUtility.UrlEncode(postValue);
		}

		/// <summary>
		/// Server-side encode all parameters in the form, and override normal GET behavior.
		/// </summary>
		/// <param name="obj">Object that triggered this event.</param>
		/// <param name="args">Event information.</param>
		private void DoSubmit(object obj, EventArgs args) 
		{
			Enable(false);

			string postData=
				"";

			string lastLabel=
				"";

			foreach(Control ctl in panel.Controls) 
			{
				// Ignore the hidden top and bottom controls.
				if (ctl!=hiddenTopControl && ctl!=hiddenBottomControl) 
				{
					if (ctl is Label) 
					{
						lastLabel=
							((Label)ctl).Text;
					} 
					else if (ctl is TextBox) 
					{
						if (!((TextBox)ctl).ReadOnly) 
						{
							// Validate mandatory fields.
							string value=
								((TextBox)ctl).Text;
							if (value.Trim().Length==0 && mandatoryFields.IndexOf(ctl)>=0) 
							{
								MessageBox.Show("Error: Mandatory field '"+lastLabel.Trim(':')+"' must be set.",
									"GalriVio",
									MessageBoxButtons.OK,
									MessageBoxIcon.Exclamation,
									MessageBoxDefaultButton.Button1);


								ctl.Focus();
								Enable(true);
								return;
							}

							AppendPostData(ref postData, lastLabel, value);
						}
					} 
					else if (ctl is ComboBox) 
					{
						ComboSelectItem item=
							(ComboSelectItem)((ComboBox)ctl).SelectedItem;
						AppendPostData(ref postData, lastLabel, item!=null ? item.GetValue() : "");
					} 
					else if (ctl is CheckBox) 
					{
						AppendPostData(ref postData, lastLabel, ((CheckBox)ctl).Checked ? "true" : "false");
					} 
					else if (ctl is DateTimePicker) 
					{
						long htime=
							0;
						DateTimePicker ctldt=
							(DateTimePicker)ctl;
                    
						if (!ctldt.Blank) 
						{
							htime= ConvertUtil.DateTimeToJava(ctldt.Value);
						} 
					
						AppendPostData(ref postData, lastLabel, htime.ToString());
					}
				}
			}

			Command cmd=
				(Command) obj;
			if (cmd.Url==null) 
			{
				DocumentFactory.Post(this.url, this.url, postData, cmd.Status, this);
			} 
			else 
			{
				DocumentFactory.Post(this.url, HttpUtility.GetUri(this.url, cmd.Url), postData, cmd.Status, this);
			}
			Enable(true);
		}

		/// <summary>
		/// Displayable ComboBox item.
		/// </summary>
		private class ComboSelectItem 
		{
			public string Label=
				null;            
			public string Value=
				null;
                
			public ComboSelectItem() 
			{
			}
                
			public override string ToString() 
			{
				return 
					this.GetLabel();
			}
			
			public string GetLabel() 
			{
				if (this.Label!=null) 
				{
					return 
						this.Label;
				}
				if (this.Value!=null) 
				{
					return 
						this.Value;
				}
				return "";
			}

			public string GetValue() 
			{
				if (this.Value!=null) 
				{
					return 
						this.Value;
				}
				if (this.Label!=null) 
				{
					return 
						this.Label;
				}
				return "";
			}
		}
	}
}
