/*
 * Shows a modal text-input dialog built entirely in code and returns what the user typed. Each
 * public Show overload rebuilds the form with InitializeComponent and stores its arguments in
 * static fields. prepareToShow then copies those fields onto the controls and places and sizes the
 * form, and ShowDialog blocks until the dialog closes. The OK and Cancel handlers, or Enter in the
 * text box, write the outcome into the shared static _Result, which Show returns. All state is
 * static, so the title, default text and position remain from one call to the next unless a later
 * call replaces them.
 */
using System;
using System.Windows.Forms;

namespace Ev
{
	/// <summary>
	/// InputBox je třída emulující Basicový showInpurBox.
	/// </summary>
	public class InputBox
	{
		//Creates the inputbox form from within code
		private static Form frmInputBox;
		private static Label lblPrompt;
		private static BrisalioControls.MyButton btnOK;
		private static BrisalioControls.MyButton btnCancel;
		private static TextBox txtInput;
		private static ImageList ImageList1;

		public InputBox() {}



		//private static declarations

		private static string _Title = string.Empty;
		private static string _Prompt = string.Empty;
		/// <summary>
		/// One shared instance: every Show call returns this same object, so a result a caller kept
		/// from an earlier dialog is overwritten by the next one.
		/// </summary>
		private static InputBoxResult _Result = new InputBoxResult();
		private static string _Default = string.Empty;
		/// <summary>
		/// -1 means no position is stored; prepareToShow then centres the form on screen.
		/// </summary>
		private static int _Xpos = -1;
		private static int _Ypos = -1;

		//Performs initial setup on the inputbox
		private static void InitializeComponent()
		{
			frmInputBox = new Form();
			lblPrompt = new Label();
			btnOK = new BrisalioControls.MyButton();
			btnCancel = new BrisalioControls.MyButton();
			txtInput = new TextBox();
			ImageList1 = new ImageList();
			frmInputBox.SuspendLayout();
			//
			//lblPrompt
			//
			lblPrompt.Anchor = (AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right);
			lblPrompt.BackColor = System.Drawing.SystemColors.Control;
			lblPrompt.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			lblPrompt.Location = new System.Drawing.Point(12, 9);
			lblPrompt.Name = "lblPrompt";
			lblPrompt.Size = new System.Drawing.Size(302, 82);
			lblPrompt.TabIndex = 3;
			//
			//btnOK
			//
			btnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
			btnOK.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
			btnOK.ImageIndex = 0;
			btnOK.ImageList = ImageList1;
			btnOK.Location = new System.Drawing.Point(290, 8);
			btnOK.Name = "btnOK";
			btnOK.TabIndex = 1;
			btnOK.Text = "      Ok";
			btnOK.Click += new System.EventHandler(btnOK_Click);
			//
			//btnCancel
			//
			btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			btnCancel.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
			btnCancel.ImageIndex = 1;
			btnCancel.ImageList = ImageList1;
			btnCancel.Location = new System.Drawing.Point(290, 40);
			btnCancel.Name = "btnCancel";
			btnCancel.TabIndex = 2;
			btnCancel.Text = "    Storno";
			btnCancel.Click += new System.EventHandler(btnCancel_Click);
			//
			//txtInput
			//
			txtInput.Location = new System.Drawing.Point(8, 100);
			txtInput.Name = "txtInput";
			txtInput.Size = new System.Drawing.Size(379, 20);
			txtInput.TabIndex = 0;
			txtInput.Text = "";
			txtInput.KeyPress += new System.Windows.Forms.KeyPressEventHandler(txtInput_KeyPress);
			//
			//frmInputBox
			//
			frmInputBox.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			frmInputBox.ClientSize = new System.Drawing.Size(398, 128);
			frmInputBox.Controls.Add(txtInput);
			frmInputBox.Controls.Add(btnCancel);
			frmInputBox.Controls.Add(btnOK);
			frmInputBox.Controls.Add(lblPrompt);
			frmInputBox.FormBorderStyle = FormBorderStyle.FixedDialog;
			frmInputBox.MaximizeBox = false;
			frmInputBox.MinimizeBox = false;
			frmInputBox.Name = "frmInputBox";
			frmInputBox.ResumeLayout(false);
			frmInputBox.ShowInTaskbar = false;
			frmInputBox.StartPosition = FormStartPosition.CenterParent;
		}
		//Configures the inputbox and shows it.
		private static void prepareToShow()
		{
			// Ignore remains the return code when the dialog is closed without either button, such
			// as with the title-bar close button.
			_Result.ReturnCode = DialogResult.Ignore;
			_Result.Text = string.Empty;
			txtInput.Text = _Default;
			lblPrompt.Text = _Prompt;
			frmInputBox.Text = _Title;
			System.Drawing.Rectangle r = System.Windows.Forms.Screen.PrimaryScreen.WorkingArea;
			// A stored position is used only if it lies inside the primary screen's working area
			// with 100 pixels to spare on the right and bottom. On a 1920-pixel-wide area, X must
			// be 0 to 1819; otherwise this replaces the CenterParent start position set in
			// InitializeComponent.
			if (_Xpos >= 0 && _Xpos < r.Width - 100 && _Ypos >= 0 && _Ypos < r.Height - 100)
			{
				frmInputBox.StartPosition = FormStartPosition.Manual;
				frmInputBox.Location = new System.Drawing.Point(_Xpos, _Ypos);
			}
			else
			{
				frmInputBox.StartPosition = FormStartPosition.CenterScreen;
			}
			//Now do size/location adjustments required.
			string str = lblPrompt.Text;
			int n = 0;
			int o = 0;
			// Counts the newline characters in the prompt; a single-line prompt is still treated
			// as one line, so n is at least 1.
			while (str.IndexOf("\n", o) > -1)
			{
				o = str.IndexOf("\n", o) + 1;
				n++;
			}
			if (n == 0)
			{
				n = 1;
			}
			System.Drawing.Point loc = txtInput.Location;
			// Each counted line moves the text box 4 pixels lower and makes the form 4 pixels
			// taller. A prompt with two newlines gives n = 2, moves the text box from Y 100 to 108
			// and adds 8 pixels of height.
			loc.Y = loc.Y + (n * 4);
			txtInput.Location = loc;
			System.Drawing.Size sz = frmInputBox.Size;
			sz.Height = sz.Height + (n * 4);
			frmInputBox.Size = sz;
			// Selects the whole default text so that typing replaces it.
			txtInput.SelectionStart = 0;
			txtInput.SelectionLength = txtInput.Text.Length;
			txtInput.Focus();
		}


		private static void txtInput_KeyPress(object Sender, KeyPressEventArgs e)
		{

			// Enter confirms like OK; marking the key handled keeps the carriage return out of the
			// text box.
			if (e.KeyChar == '\r')
			{
				e.Handled = true;
				btnOK_Click(null, null);
			}

		}

		private static void btnOK_Click(object Sender, System.EventArgs e)
		{
			_Result.ReturnCode = DialogResult.OK;
			_Result.Text = txtInput.Text;
			// Disposing the form ends the modal ShowDialog call in Show.
			frmInputBox.Dispose();
		}
		private static void btnCancel_Click(object Sender, System.EventArgs e)
		{
			_Result.ReturnCode = DialogResult.Cancel;
			_Result.Text = string.Empty;
			frmInputBox.Dispose();
		}



		/// <summary>
		/// Zobrazí InputBox pouze s promptem
		/// </summary>
		public static InputBoxResult Show(string Prompt)
		{
			InitializeComponent();
			_Prompt = Prompt;
			prepareToShow();
			frmInputBox.ShowDialog();
			frmInputBox.Dispose();
			return _Result;
		}


		/// <summary>
		/// Zobrazí InputBox s promptem a titulkem okna
		/// </summary>
		public static InputBoxResult Show(string Prompt, string Title)
		{
			InitializeComponent();
			_Title = Title;
			_Prompt = Prompt;
			prepareToShow();
			frmInputBox.ShowDialog();
			frmInputBox.Dispose();
			return _Result;
		}

		/// <summary>
		/// Zobrazí InputBox s promptem, titulkem okna a výchozí hodnotou
		/// </summary>
		public static InputBoxResult Show(string Prompt, string Title, string Default)
		{
			InitializeComponent();
			_Title = Title;
			_Prompt = Prompt;
			_Default = Default;
			prepareToShow();
			frmInputBox.ShowDialog();
			frmInputBox.Dispose();
			return _Result;
		}

		/// <summary>
		/// Zobrazí InputBox s promptem, titulkem okna, výchozí hodnotou a pozicí na Form
		/// </summary>
		public static InputBoxResult Show(string Prompt, string Title, string Default, int XPos, int YPos)
		{
			InitializeComponent();
			_Title = Title;
			_Prompt = Prompt;
			_Default = Default;
			// SetXPos and SetYPos ignore negative values, so passing -1 keeps whatever position an
			// earlier call stored.
			SetXPos(XPos);
			SetYPos(YPos);
			prepareToShow();
			frmInputBox.ShowDialog();
			frmInputBox.Dispose();
			return _Result;
		}



		//get/set methods
		private static void SetTitle(string Title)
		{
			_Title = Title;
		}
		private static void SetPrompt(string Prompt)
		{
			_Prompt = Prompt;
		}
		private static InputBoxResult GetResult()
		{
			return _Result;
		}
		private static void SetResult(InputBoxResult Result)
		{
			_Result = Result;
		}
		private static void SetDefault(string Default)
		{
			_Default = Default;
		}
		private static void SetXPos(int Xpos)
		{
			if (Xpos >= 0)
			{
				_Xpos = Xpos;
			}
		}
		private static void SetYPos(int Ypos)
		{
			if (Ypos >= 0)
			{
				_Ypos = Ypos;
			}
		}
	}


	/// <summary>
	/// InputBoxResult is returned from the InputBox class embodying the result of the InputBox.Show method.
	/// </summary>
	public class InputBoxResult
	{
		/// <summary>
		/// ReturnCode is either OK, Cancel or Ignore (in the case that the form is closed without pressing a button).
		/// </summary>
		public DialogResult ReturnCode;
		/// <summary>
		/// The string value of what has been typed into the inputbox.
		/// </summary>
		public string Text;
	}
}
