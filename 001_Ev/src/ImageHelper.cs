using System;
using System.Windows.Forms;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Data;

namespace Ev
{
    /// <summary>
    /// This Class is used to fasilitate the load and save of Images in a database.
    /// </summary>
    public class ImageHelper
    {
        bool boolSucces;
        string strError = string.Empty;
        /// <summary>
        /// 2097152 bytes is 2 × 1024 × 1024, that is 2 MiB.
        /// </summary>
        private int iMaxImageSize = 2097152;

        public ImageHelper()
        {
        }

        public bool GetSucces()
        {
            return boolSucces;
        }

        private string GetError()
        {
            return strError;
        }

        private void SetError(string Value)
        {
            strError = Value;
        }


        /// <summary>
        /// The image is encoded again in the format the caller chooses, so the bytes can differ
        /// from the original file.
        /// </summary>
        public byte[] ImageToByte(Image image, ImageFormat format)
        {
            using var ms = new MemoryStream();
            // Convert Image to byte[]
            image.Save(ms, format);
            byte[] imageBytes = ms.ToArray();
            return imageBytes;
        }

        /// <summary>
        /// ImageConverter writes the image in its own raw format rather than in a format chosen by
        /// the caller.
        /// </summary>
        public byte[] ImageToByte(System.Drawing.Image img)
        {
            ImageConverter converter = new ImageConverter();
            return (byte[])converter.ConvertTo(img, typeof(byte[]));
        }

        /// <summary>
        /// Lets the user select an image and then saves the image to the database.
        /// </summary>
        /// <param name="tbName">le table in the database in wich the image is stored</param>
        /// <param name="colName">the column in the table in wich the image is stored</param>
        /// <param name="id">the key value for the desired record.</param>
        public void ChooseAndSaveImage(string tbName, string colName, int id)
        {
            try
            {
                boolSucces = false;
                using OpenFileDialog openFileDialog1 = new OpenFileDialog
                {
                    InitialDirectory = @"D:\Projekty C#\Ev\Ev\Ev\bin\Documents",
                    Title = "Vyber obrázek osoby",
                    Filter = "Soubory jpeg (*.jpg)|*.jpg",
                };
                System.Windows.Forms.DialogResult chosenDialog = openFileDialog1.ShowDialog();
                // The dialog only returns OK for a chosen file. The Exists test also covers a file
                // removed in between.
                if ((chosenDialog == System.Windows.Forms.DialogResult.OK) && System.IO.File.Exists(openFileDialog1.FileName))
                {
                    using System.Drawing.Image img = new Bitmap(openFileDialog1.FileName);
                    // Convert image to byte array
                    byte[] imageBytes = ImageToByte(img, ImageFormat.Jpeg);
                    SaveImage(imageBytes, tbName ,colName ,id);
                }
            }
            catch (System.Exception ex)
            {
                // Errors are logged with this message and are not rethrown; GetSucces() then
                // returns false.
                new ErrToLog(ex, "Problém UL1625", true, App.AppName);
            }
        }

        /// <summary>
        /// Saves the actual image to the database.
        /// </summary>
        /// <param name="imageN">The image itself.</param>
        /// <param name="tbName">le table in the database in wich the image is stored</param>
        /// <param name="colName">the column in the table in wich the image is stored</param>
        /// <param name="id">the key value for the desired record.</param>
        public void SaveImage(byte[] imageN, string tbName, string colName, int id)
        {
            boolSucces = false;
            try
            {
                AdoSQLite AdoDb = new AdoSQLite();
                // Table and column names are joined into the text, while the id and the bytes go
                // in as @1 and @0. The table must have a column named ID.
                AdoDb.SetQuery = "Update " + tbName + " set [" + colName + "]=@0 WHERE ID=@1";
                AdoDb.AddParameter("1",id);
                AdoDb.AddParameter("0", imageN, false, false);
                AdoDb.ExecuteCommand();
                boolSucces = true;
            }
            catch (System.Exception ex)
            {
                // A failed update is logged; GetSucces() then returns false.
                new ErrToLog(ex, "Problém UL1625", true, App.AppName);
            }

        }

        public void LoadImage(PictureBox pb, string tbName, string colName, int id)
        {
            AdoSQLite AdoDb = new AdoSQLite();
            AdoDb.SetQuery = "Select " + colName + " from " + tbName + " WHERE ID=@1";
            AdoDb.AddParameter("1", id);
            DataTable dt = AdoDb.ReturnDataTable();
            // With no matching row or a NULL value, the PictureBox keeps whatever image it already
            // had.
            if ((dt.Rows.Count > 0) && (dt.Rows[0][0] != System.DBNull.Value))
            {
                // The cast requires the column to hold a blob. Any other stored type throws here.
                byte[] arrImage = (byte[])dt.Rows[0][0];
                using MemoryStream ms = new MemoryStream(arrImage);
                using System.Drawing.Image loaded = System.Drawing.Image.FromStream(ms);
                // Convert byte[] to Image
                pb.Image = new Bitmap(loaded);
            }
        }
    }
}
