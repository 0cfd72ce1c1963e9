// Stands in for the webcam dialog: there is no camera here, so the dialog offers an image file in
// place of a webcam frame and hands it to the caller as the "photo" when 拍照 is pressed.
using System.Drawing;
using System.Windows.Forms;

namespace Common
{
    public class CameraWizard : Form
    {
        public delegate void CameraHandler(Image picImage);

        private readonly CameraHandler _handler;
        private readonly PictureBox _frame = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom };

        public CameraWizard(CameraHandler handler)
        {
            _handler = handler;
            Text = "拍照";
            ClientSize = new Size(480, 400);
            StartPosition = FormStartPosition.CenterScreen;

            Button openButton = new Button { Text = "选择图片...", Dock = DockStyle.Left, Width = 120 };
            openButton.Click += (sender, e) =>
            {
                using (OpenFileDialog dialog = new OpenFileDialog { Filter = "图片|*.png;*.jpg;*.jpeg;*.bmp;*.gif" })
                {
                    if (dialog.ShowDialog(this) == DialogResult.OK)
                    {
                        // A copy, so the file is not kept locked while the dialog is open.
                        using (Image image = Image.FromFile(dialog.FileName))
                        {
                            _frame.Image = new Bitmap(image);
                        }
                    }
                }
            };
            Button shootButton = new Button { Text = "拍照", Dock = DockStyle.Right, Width = 120 };
            shootButton.Click += (sender, e) =>
            {
                if (_frame.Image != null)
                {
                    // The caller takes the photo over (and disposes it), so the frame lets it go.
                    Image photo = _frame.Image;
                    _frame.Image = null;
                    _handler?.Invoke(photo);
                    Close();
                }
            };
            Panel buttons = new Panel { Dock = DockStyle.Bottom, Height = 32 };
            buttons.Controls.Add(openButton);
            buttons.Controls.Add(shootButton);
            Controls.Add(_frame);
            Controls.Add(buttons);
        }
    }
}
