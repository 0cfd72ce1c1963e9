/*
 * Validates a three-field password change and submits it. The constructor hooks TextChanged on
 * each inner text box, and the designer hooks Paint on each outer box. All six of these handlers
 * keep three emptiness flags current and enable the confirm button only when all three boxes hold
 * text and the new and confirm entries are equal. The confirm click copies the passwords into the
 * shared User instance, runs the server call on a worker thread, and maps the returned state
 * string to a message or label. On success it stores the token, raises CloseButtonEvent and
 * publishes SendUserInformation, which this control also handles to clear its boxes.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

using CCWin.SkinControl;

using Business;
using Business.JsonData;
using Common;
using Infrastucture;
using Infrastucture.EventNames;
using Microsoft.Practices.Prism.Events;
using MessageBox = System.Windows.Forms.MessageBox;

namespace MindNetCommon.FormAndCtrls
{
    public partial class ChangePasswordForm : UserControl
    {
        /// <summary>
        /// Emptiness flags for the three boxes, shared by all six check handlers. They start false,
        /// so a box counts as filled until a Paint or TextChanged for it has run; the first paint
        /// then sets them from the real text.
        /// </summary>
        private bool _isNewEmpty;
        private bool _isOldEmpty;
        private bool _isVerifyEmpty;
        public ChangePasswordForm()
        {
            InitializeComponent();
            // TextChanged is hooked on the inner SkinTxt rather than on the outer SkinTextBox; the
            // designer wires only Paint on the outer controls.
            OldPasswordTextBox.SkinTxt.TextChanged += OldPasswordTextBox_TextChanged;
            NewPasswordTextBox.SkinTxt.TextChanged += NewPasswordTextBox_TextChanged;
            VerifyPWTextBox.SkinTxt.TextChanged += VerifyPWTextBox_TextChanged;
        }

        /// <summary>
        /// Raised when the user clicks the close box and again after a successful change; the host
        /// decides how the panel is closed.
        /// </summary>
        public event CloseButtonDelegate CloseButtonEvent;

        /// <summary>
        /// Every check starts with all error labels hidden, so a mismatch shown by an earlier check
        /// goes away once the entries agree or a box is emptied.
        /// </summary>
        private void hideLabel()
        {
            OldPWErrorLabel.Hide();
            NewPWErrorLabel.Hide();
            VerifyPWErrorLabel.Hide();
        }

        /// <summary>
        /// Repeats the TextChanged check on each repaint. Example: old "a", new "abc", confirm
        /// "abd" leaves every flag saying filled, Equals returns false, the mismatch label shows
        /// and the button is disabled. With any box empty the button is disabled and no label
        /// shows.
        /// </summary>
        private void OldPasswordTextBox_Paint(object sender, PaintEventArgs e)
        {
            hideLabel();
            if (!string.IsNullOrEmpty(OldPasswordTextBox.Text))
            {
                _isOldEmpty = false;
                if (!_isNewEmpty && !_isVerifyEmpty)
                {
                    // Equals here is ordinal and case-sensitive, so "Abc" and "abc" do not match.
                    if (NewPasswordTextBox.Text.Equals(VerifyPWTextBox.Text))
                    {
                        DoneBtn.Enabled = true;
                        return;
                    }
                    else
                    {
                        VerifyPWErrorLabel.Text = "密码不匹配";
                        VerifyPWErrorLabel.Show();
                    }
                }
            }
            else
            {
                _isOldEmpty = true;
            }

            DoneBtn.Enabled = false;
        }

        private void NewPasswordTextBox_Paint(object sender, PaintEventArgs e)
        {
            hideLabel();
            if (!string.IsNullOrEmpty(NewPasswordTextBox.Text))
            {
                _isNewEmpty = false;
                if (!_isOldEmpty && !_isVerifyEmpty)
                {
                    if (NewPasswordTextBox.Text.Equals(VerifyPWTextBox.Text))
                    {
                        DoneBtn.Enabled = true;
                        return;
                    }
                    else
                    {
                        VerifyPWErrorLabel.Text = "密码不匹配";
                        VerifyPWErrorLabel.Show();
                    }
                }
            }
            else
            {
                _isNewEmpty = true;
            }

            DoneBtn.Enabled = false;
        }

        /// <summary>
        /// Besides the check, each repaint forces the confirm box to single-line masked input,
        /// overriding the designer's Multiline = true; the old and new boxes get the same settings
        /// in their TextChanged handlers instead.
        /// </summary>
        private void VerifyPWTextBox_Paint(object sender, PaintEventArgs e)
        {
            VerifyPWTextBox.IsSystemPasswordChar = true;
            VerifyPWTextBox.Multiline = false;
            VerifyPWTextBox.SkinTxt.Multiline = false;
            VerifyPWTextBox.SkinTxt.UseSystemPasswordChar = true;
            hideLabel();
            if (!string.IsNullOrEmpty(VerifyPWTextBox.Text))
            {
                _isVerifyEmpty = false;
                if (!_isNewEmpty && !_isOldEmpty)
                {
                    if (NewPasswordTextBox.Text.Equals(VerifyPWTextBox.Text))
                    {
                        DoneBtn.Enabled = true;
                        return;
                    }
                    else
                    {
                        VerifyPWErrorLabel.Text = "密码不匹配";
                        VerifyPWErrorLabel.Show();
                    }
                }
            }
            else
            {
                _isVerifyEmpty = true;
            }

            DoneBtn.Enabled = false;
        }

        private void OldPasswordTextBox_TextChanged(object sender, EventArgs e)
        {
            // Switches the box to single-line masked input on the first text change, since the
            // designer creates it multiline.
            OldPasswordTextBox.IsSystemPasswordChar = true;
            OldPasswordTextBox.Multiline = false;
            OldPasswordTextBox.SkinTxt.Multiline = false;
            OldPasswordTextBox.SkinTxt.UseSystemPasswordChar = true;
            hideLabel();
            if (!string.IsNullOrEmpty(OldPasswordTextBox.Text))
            {
                _isOldEmpty = false;
                if (!_isNewEmpty && !_isVerifyEmpty)
                {
                    if (NewPasswordTextBox.Text.Equals(VerifyPWTextBox.Text))
                    {
                        DoneBtn.Enabled = true;
                        return;
                    }
                    else
                    {
                        VerifyPWErrorLabel.Text = "密码不匹配";
                        VerifyPWErrorLabel.Show();
                    }
                }
            }
            else
            {
                _isOldEmpty = true;
            }

            DoneBtn.Enabled = false;
        }

        private void NewPasswordTextBox_TextChanged(object sender, EventArgs e)
        {
            NewPasswordTextBox.IsSystemPasswordChar = true;
            NewPasswordTextBox.Multiline = false;
            NewPasswordTextBox.SkinTxt.Multiline = false;
            NewPasswordTextBox.SkinTxt.UseSystemPasswordChar = true;
            hideLabel();
            if (!string.IsNullOrEmpty(NewPasswordTextBox.Text))
            {
                _isNewEmpty = false;
                if (!_isOldEmpty && !_isVerifyEmpty)
                {
                    if (NewPasswordTextBox.Text.Equals(VerifyPWTextBox.Text))
                    {
                        DoneBtn.Enabled = true;
                        return;
                    }
                    else
                    {
                        VerifyPWErrorLabel.Text = "密码不匹配";
                        VerifyPWErrorLabel.Show();
                    }
                }
            }
            else
            {
                _isNewEmpty = true;
            }

            DoneBtn.Enabled = false;
        }

        /// <summary>
        /// Same rule as the other handlers, seen from the confirm box: only the flags of the other
        /// two boxes are read before new and confirm are compared.
        /// </summary>
        private void VerifyPWTextBox_TextChanged(object sender, EventArgs e)
        {
            hideLabel();
            if (!string.IsNullOrEmpty(VerifyPWTextBox.Text))
            {
                _isVerifyEmpty = false;
                if (!_isOldEmpty && !_isNewEmpty)
                {
                    if (NewPasswordTextBox.Text.Equals(VerifyPWTextBox.Text))
                    {
                        DoneBtn.Enabled = true;
                        return;
                    }
                    else
                    {
                        VerifyPWErrorLabel.Text = "密码不匹配";
                        VerifyPWErrorLabel.Show();
                    }
                }
            }
            else
            {
                _isVerifyEmpty = true;
            }
            DoneBtn.Enabled = false;
        }

        private void CloseBox_Click(object sender, EventArgs e)
        {
            CloseButtonEvent?.Invoke();
        }

        /// <summary>
        /// The passwords are written into the shared User.Instance before the request, so they stay
        /// there whatever the outcome.
        /// </summary>
        private async void DoneBtn_Click(object sender, EventArgs e)
        {
            hideLabel();
            User user = Business.User.Instance;
            user.oldPassword = OldPasswordTextBox.Text;
            user.Password = NewPasswordTextBox.Text;
            var state = "";
            var token = "";
            // The catch below takes exceptions from the await and from reading the result;
            // ChangePasswordAsync returns null when the server call throws, after publishing the
            // error, so nothing more is shown here.
            try
            {
                var result = await ChangePasswordAsync(user, state);
                if (result == null)
                    return;
                token = result.token;
                state = result.state;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                return;
            }
            // The state string picks the outcome. A 200 with a non-empty token counts as success,
            // 202 shows the old-password label, other known codes show a message box and anything
            // else shows the generic error. A 200 with an empty token does nothing.
            if (state.Equals("200"))
            {
                if (!string.IsNullOrEmpty(token))
                {
                    user.token = token;
                    ConfigHelper.UpdateUserLog();
                    // The close is raised first and then the event is published. This control's
                    // own GetUserInformation subscription clears the three boxes, and their
                    // TextChanged handlers then disable the button again.
                    CloseButtonEvent?.Invoke();
                    EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendUserInformation>().Publish(new UserInformation()
                    {
                        Email = user.Email
                    });
                    MMMessageBox.Show("密码修改成功！");
                }
            }
            else if (state.Equals("201"))
                MessageBox.Show("无效邮箱");
            else if (state.Equals("202"))
                OldPWErrorLabel.Show();
            else if (state.Equals("203"))
                MessageBox.Show("该邮箱没有注册");
            else if (state.Equals("500"))
                MessageBox.Show("网络异常，请检查网络");
            else
                MessageBox.Show("未知错误");
        }

        /// <summary>
        /// Runs ServerSessionUtil.ChangePassword on a thread-pool thread and packs the returned
        /// token, together with the state it writes back through ref, into one result. On an
        /// exception it publishes an error TrackedMessage and yields null instead of throwing.
        /// </summary>
        private async Task<RequestResult> ChangePasswordAsync(User user, string state)
        {
            return await Task.Run(() =>
            {
                try
                {
                    var result = new RequestResult();
                    var token = ServerSessionUtil.ChangePassword(ref state);
                    result.token = token;
                    result.state = state;
                    return result;

                }
                catch (Exception ex)
                {
                    TrackedMessage trackedMessage =
                        new TrackedMessage("修改密码时出错！", MessageType.Error, ex, false);
                    EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>()
                        .Publish(trackedMessage);
                    return null;
                }
            });
           
        }
        private void CloseBox_MouseMove(object sender, MouseEventArgs e)
        {
            CloseBox.BackColor = Color.FromArgb(254, 102, 85);
        }

        /// <summary>
        /// Restores the parent's background so the close box blends back in after the hover color.
        /// </summary>
        private void CloseBox_MouseLeave(object sender, EventArgs e)
        {
            CloseBox.BackColor = CloseBox.Parent.BackColor;
        }

        /// <summary>
        /// The subscription is made on Load, so the clearing in GetUserInformation applies only
        /// after the control has loaded.
        /// </summary>
        private void ChangePasswordForm_Load(object sender, EventArgs e)
        {
            EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendUserInformation>().Subscribe
                (GetUserInformation);
        }

        private void GetUserInformation(UserInformation obj)
        {
            OldPasswordTextBox.Text = "";
            NewPasswordTextBox.Text = "";
            VerifyPWTextBox.Text = "";
        }

        /// <summary>
        /// Wired to both the header panel and the control's own MouseDown. It dereferences
        /// ParentForm, so the control must be hosted on a Form.
        /// </summary>
        private void panel9_MouseDown(object sender, MouseEventArgs e)
        {
            Util.DragForm(ParentForm.Handle);
        }
    }
}
