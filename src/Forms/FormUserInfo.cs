using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using ElveRel.Code.Common_Layer;

namespace ElveRel.Forms
{
    public partial class FormUserInfo : Form
    {
        #region === Constructors ===

        /// <summary>
        /// All arguments may be null: FormCellInfo opens this with nulls when no user matched the
        /// row's owner.
        /// </summary>
        public FormUserInfo(string name, string group, string email, byte[] image)
        {
            InitializeComponent();

            txtName.Text = string.IsNullOrEmpty(name) ? "(user not found)" : name;
            txtGroup.Text = group ?? string.Empty;
            txtEmail.Text = email ?? string.Empty;
            picUser.Image = LoadImage(image);
        }

        #endregion

        #region === Overrides ===

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // PictureBox does not own its image, so the bitmap made here is released here.
                if (picUser.Image != null)
                {
                    picUser.Image.Dispose();
                    picUser.Image = null;
                }

                if (components != null)
                {
                    components.Dispose();
                }
            }

            base.Dispose(disposing);
        }

        #endregion

        #region === Private Methods ===

        /// <summary>
        /// The image comes from the user's data URL on the server, so a broken one is only logged:
        /// the rest of the user's details are still worth showing.
        /// </summary>
        private static Image LoadImage(byte[] image)
        {
            if (image == null || image.Length == 0)
            {
                return null;
            }

            try
            {
                using (var stream = new MemoryStream(image))
                using (var decoded = Image.FromStream(stream))
                {
                    // GDI+ reads lazily from the stream it was given, so a copy detached from the
                    // stream is kept instead.
                    return new Bitmap(decoded);
                }
            }
            catch (Exception ex)
            {
                Logger.CurrentLogger.WriteError(ex);
                return null;
            }
        }

        #endregion
    }
}
