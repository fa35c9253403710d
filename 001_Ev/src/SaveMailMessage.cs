/*
 * Turns a MailMessage into .eml bytes without sending it. An SmtpClient set to pickup-directory
 * delivery writes the message into a new, uniquely named temporary folder. The single resulting
 * file is copied to the caller's stream, and the folder is then deleted. SaveMailMessageToFile
 * wraps this to write to a file path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace Ev
{
    /// <summary>
    /// MailMessage - extension methods for saving a message as an .eml file.
    /// </summary>
    public static class SaveMailMessage
    {
        public static void SaveMailMessageToFile(this System.Net.Mail.MailMessage msg,string filePath)
        {
            // FileMode.Create overwrites an existing file, so a shorter message leaves no trailing
            // bytes from the old content.
            using(System.IO.FileStream fStream = new System.IO.FileStream(filePath, System.IO.FileMode.Create))
            {
                msg.ToEMLStream(fStream);
            }
        }

        public static void ToEMLStream(this System.Net.Mail.MailMessage msg, System.IO.Stream str)
        {
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            
            using (System.Net.Mail.SmtpClient client = new System.Net.Mail.SmtpClient())
            {
                // A GUID folder under <temp>/<assembly name>/emlMsg keeps concurrent calls from
                // picking up each other's files.
                Guid guid = Guid.NewGuid();

                string tempDir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.Reflection.Assembly.GetExecutingAssembly().GetName().Name);
                tempDir = System.IO.Path.Combine(tempDir, "emlMsg");
                tempDir = System.IO.Path.Combine(tempDir, guid.ToString());

                if (!System.IO.Directory.Exists(tempDir))
                    System.IO.Directory.CreateDirectory(tempDir);

                client.UseDefaultCredentials = true;
                client.DeliveryMethod = System.Net.Mail.SmtpDeliveryMethod.SpecifiedPickupDirectory;
                client.PickupDirectoryLocation = tempDir;
                try
                {
                client.Send(msg);

                String[] files = System.IO.Directory.GetFiles(tempDir);
                // Single throws unless exactly one file is present; since the folder is new, the
                // one expected file is the one Send just wrote.
                String file = files.Single();

                using (System.IO.FileStream fileStream = new System.IO.FileStream(file, System.IO.FileMode.Open))
                {
                    // The caller's stream is written from its current position and is left open
                    // for the caller to rewind or close.
                    fileStream.CopyTo(str);
                }
                }
                finally
                {
                // Runs on success and on failure, so the temporary folder is always removed.
                if (System.IO.Directory.Exists(tempDir))
                    System.IO.Directory.Delete(tempDir,true);
                }
            }
            
        }
    }
}
