/*
 * A dialog for editing a comment and picking a date, which must be a weekday between minDat and
 * termZak. The outcome goes back only through DialogResult: OK when the date or text changed, No
 * when nothing changed or the dialog was closed, and Abort for removal. The remove button is
 * hidden when the comment passed in is empty. Callers read the chosen values from the internal
 * txtComment and monthCalendar1.
 */
using System;
using System.Windows.Forms;


namespace OwnForm
{
    public partial class frmComment : Form
    {
        string commentText = "";
        DateTime termZak = DateTime.Now;
        DateTime vybrDat = DateTime.Now;
        DateTime minDat = DateTime.Now;
        public frmComment(string commentText, DateTime termZak, DateTime vybrDat, DateTime minDat)
        {
            InitializeComponent();
            this.commentText = commentText;
            txtComment.Text = commentText;
            this.termZak = termZak;
            this.vybrDat = vybrDat;
            this.minDat = minDat;
            // minDat must not be later than termZak, because MonthCalendar rejects a MaxDate that
            // is below its MinDate.
            monthCalendar1.MinDate = minDat;
            monthCalendar1.MaxDate = termZak;
            monthCalendar1.SelectionStart = vybrDat;
            txtComment.Focus();
            txtComment.Select();
            if (string.IsNullOrEmpty(commentText))
            {
                btnRemove.Visible = false;
            }
            

        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            errorProvider1.Clear();
            DateTime datum;
            datum = monthCalendar1.SelectionStart;

            // A value of 0 is Sunday. For a weekend day the error is shown and DialogResult stays
            // unset, so the dialog stays open.
            if ((int)datum.DayOfWeek == 0 || datum.DayOfWeek == DayOfWeek.Saturday)
            {
                errorProvider1.SetError(monthCalendar1, "Zadejte den od pondělí do pátku!");
            }
            else
            {
                // If the date chosen is the starting date and the text is unchanged, No lets the
                // caller skip saving.
                if (datum == vybrDat && commentText == txtComment.Text)
                {
                    this.DialogResult = DialogResult.No;
                }
                else
                {
                    this.DialogResult = DialogResult.OK;                
                }                
            }
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.No;

        }

        private void btnRemove_Click(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.Abort;
        }
    }
}
