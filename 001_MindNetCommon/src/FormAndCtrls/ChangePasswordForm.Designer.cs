using System;
using System.Windows.Forms;
using Business;
using Common;
using CCWin.SkinControl;
using Infrastucture;
using Infrastucture.EventNames;
using Microsoft.Practices.Prism.Events;
using MessageBox = System.Windows.Forms.MessageBox;

namespace MindNetCommon.FormAndCtrls
{
    public partial class ChangePasswordForm
    {
        /// <summary> 
        /// 必需的设计器变量。
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary> 
        /// 清理所有正在使用的资源。
        /// </summary>
        /// <param name="disposing">如果应释放托管资源，为 true；否则为 false。</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region 组件设计器生成的代码

        /// <summary> 
        /// 设计器支持所需的方法 - 不要修改
        /// 使用代码编辑器修改此方法的内容。
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.OldPWErrorLabel = new System.Windows.Forms.Label();
            this.NewPWErrorLabel = new System.Windows.Forms.Label();
            this.DoneBtn = new CCWin.SkinControl.SkinButton();
            this.NewPasswordTextBox = new CCWin.SkinControl.SkinTextBox();
            this.OldPasswordTextBox = new CCWin.SkinControl.SkinTextBox();
            this.panel9 = new System.Windows.Forms.Panel();
            this.CloseBox = new System.Windows.Forms.PictureBox();
            this.panel13 = new System.Windows.Forms.Panel();
            this.label3 = new System.Windows.Forms.Label();
            this.pictureBox2 = new System.Windows.Forms.PictureBox();
            this.label2 = new System.Windows.Forms.Label();
            this.VerifyPWErrorLabel = new System.Windows.Forms.Label();
            this.VerifyPWTextBox = new CCWin.SkinControl.SkinTextBox();
            this.panel1 = new System.Windows.Forms.Panel();
            this.panel2 = new System.Windows.Forms.Panel();
            this.panel3 = new System.Windows.Forms.Panel();
            this.panel9.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.CloseBox)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox2)).BeginInit();
            this.panel1.SuspendLayout();
            this.panel2.SuspendLayout();
            this.panel3.SuspendLayout();
            this.SuspendLayout();
            // 
            // OldPWErrorLabel
            // 
            this.OldPWErrorLabel.AutoSize = true;
            this.OldPWErrorLabel.Font = new System.Drawing.Font("微软雅黑", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.OldPWErrorLabel.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(254)))), ((int)(((byte)(102)))), ((int)(((byte)(85)))));
            this.OldPWErrorLabel.Location = new System.Drawing.Point(43, 222);
            this.OldPWErrorLabel.Name = "OldPWErrorLabel";
            this.OldPWErrorLabel.Size = new System.Drawing.Size(63, 16);
            this.OldPWErrorLabel.TabIndex = 32;
            this.OldPWErrorLabel.Text = "原密码错误";
            // 
            // NewPWErrorLabel
            // 
            this.NewPWErrorLabel.AutoSize = true;
            this.NewPWErrorLabel.Font = new System.Drawing.Font("微软雅黑", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.NewPWErrorLabel.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(254)))), ((int)(((byte)(102)))), ((int)(((byte)(85)))));
            this.NewPWErrorLabel.Location = new System.Drawing.Point(43, 278);
            this.NewPWErrorLabel.Name = "NewPWErrorLabel";
            this.NewPWErrorLabel.Size = new System.Drawing.Size(196, 16);
            this.NewPWErrorLabel.TabIndex = 31;
            this.NewPWErrorLabel.Text = "请输入6-18位由字母或数字组成的密码";
            // 
            // DoneBtn
            // 
            this.DoneBtn.BackColor = System.Drawing.Color.Transparent;
            this.DoneBtn.BaseColor = System.Drawing.Color.FromArgb(((int)(((byte)(254)))), ((int)(((byte)(102)))), ((int)(((byte)(85)))));
            this.DoneBtn.BorderColor = System.Drawing.Color.FromArgb(((int)(((byte)(254)))), ((int)(((byte)(102)))), ((int)(((byte)(85)))));
            this.DoneBtn.ControlState = CCWin.SkinClass.ControlState.Normal;
            this.DoneBtn.DownBack = null;
            this.DoneBtn.DownBaseColor = System.Drawing.Color.FromArgb(((int)(((byte)(254)))), ((int)(((byte)(102)))), ((int)(((byte)(85)))));
            this.DoneBtn.Font = new System.Drawing.Font("微软雅黑", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.DoneBtn.ForeColor = System.Drawing.Color.White;
            this.DoneBtn.IsDrawBorder = false;
            this.DoneBtn.IsDrawGlass = false;
            this.DoneBtn.Location = new System.Drawing.Point(40, 366);
            this.DoneBtn.MouseBack = null;
            this.DoneBtn.MouseBaseColor = System.Drawing.Color.FromArgb(((int)(((byte)(254)))), ((int)(((byte)(102)))), ((int)(((byte)(85)))));
            this.DoneBtn.Name = "DoneBtn";
            this.DoneBtn.NormlBack = null;
            this.DoneBtn.Size = new System.Drawing.Size(300, 40);
            this.DoneBtn.TabIndex = 30;
            this.DoneBtn.Text = "确认";
            this.DoneBtn.UseVisualStyleBackColor = false;
            this.DoneBtn.Click += new System.EventHandler(this.DoneBtn_Click);
            // 
            // NewPasswordTextBox
            // 
            this.NewPasswordTextBox.BackColor = System.Drawing.Color.Transparent;
            this.NewPasswordTextBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this.NewPasswordTextBox.DownBack = null;
            this.NewPasswordTextBox.Icon = null;
            this.NewPasswordTextBox.IconIsButton = false;
            this.NewPasswordTextBox.IconMouseState = CCWin.SkinClass.ControlState.Normal;
            this.NewPasswordTextBox.IsPasswordChat = '\0';
            this.NewPasswordTextBox.IsSystemPasswordChar = true;
            this.NewPasswordTextBox.Lines = new string[0];
            this.NewPasswordTextBox.Location = new System.Drawing.Point(0, 0);
            this.NewPasswordTextBox.Margin = new System.Windows.Forms.Padding(0);
            this.NewPasswordTextBox.MaxLength = 32767;
            this.NewPasswordTextBox.MinimumSize = new System.Drawing.Size(28, 26);
            this.NewPasswordTextBox.MouseBack = null;
            this.NewPasswordTextBox.MouseState = CCWin.SkinClass.ControlState.Normal;
            this.NewPasswordTextBox.Multiline = true;
            this.NewPasswordTextBox.Name = "NewPasswordTextBox";
            this.NewPasswordTextBox.NormlBack = null;
            this.NewPasswordTextBox.Padding = new System.Windows.Forms.Padding(11, 10, 10, 10);
            this.NewPasswordTextBox.ReadOnly = false;
            this.NewPasswordTextBox.ScrollBars = System.Windows.Forms.ScrollBars.None;
            this.NewPasswordTextBox.Size = new System.Drawing.Size(300, 40);
            // 
            // 
            // 
            this.NewPasswordTextBox.SkinTxt.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.NewPasswordTextBox.SkinTxt.Dock = System.Windows.Forms.DockStyle.Fill;
            this.NewPasswordTextBox.SkinTxt.Font = new System.Drawing.Font("微软雅黑", 9.75F);
            this.NewPasswordTextBox.SkinTxt.Location = new System.Drawing.Point(11, 10);
            this.NewPasswordTextBox.SkinTxt.Multiline = true;
            this.NewPasswordTextBox.SkinTxt.Name = "BaseText";
            this.NewPasswordTextBox.SkinTxt.Size = new System.Drawing.Size(279, 20);
            this.NewPasswordTextBox.SkinTxt.TabIndex = 0;
            this.NewPasswordTextBox.SkinTxt.UseSystemPasswordChar = true;
            this.NewPasswordTextBox.SkinTxt.WaterColor = System.Drawing.Color.FromArgb(((int)(((byte)(127)))), ((int)(((byte)(127)))), ((int)(((byte)(127)))));
            this.NewPasswordTextBox.SkinTxt.WaterText = "输入新密码";
            this.NewPasswordTextBox.SkinTxt.WordWrap = false;
            this.NewPasswordTextBox.TabIndex = 8;
            this.NewPasswordTextBox.TextAlign = System.Windows.Forms.HorizontalAlignment.Left;
            this.NewPasswordTextBox.WaterColor = System.Drawing.Color.FromArgb(((int)(((byte)(127)))), ((int)(((byte)(127)))), ((int)(((byte)(127)))));
            this.NewPasswordTextBox.WaterText = "输入新密码";
            this.NewPasswordTextBox.WordWrap = false;
            this.NewPasswordTextBox.Paint += new System.Windows.Forms.PaintEventHandler(this.NewPasswordTextBox_Paint);
            // 
            // OldPasswordTextBox
            // 
            this.OldPasswordTextBox.BackColor = System.Drawing.Color.White;
            this.OldPasswordTextBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this.OldPasswordTextBox.DownBack = null;
            this.OldPasswordTextBox.Icon = null;
            this.OldPasswordTextBox.IconIsButton = false;
            this.OldPasswordTextBox.IconMouseState = CCWin.SkinClass.ControlState.Normal;
            this.OldPasswordTextBox.IsPasswordChat = '\0';
            this.OldPasswordTextBox.IsSystemPasswordChar = true;
            this.OldPasswordTextBox.Lines = new string[0];
            this.OldPasswordTextBox.Location = new System.Drawing.Point(0, 0);
            this.OldPasswordTextBox.Margin = new System.Windows.Forms.Padding(0);
            this.OldPasswordTextBox.MaxLength = 32767;
            this.OldPasswordTextBox.MinimumSize = new System.Drawing.Size(28, 26);
            this.OldPasswordTextBox.MouseBack = null;
            this.OldPasswordTextBox.MouseState = CCWin.SkinClass.ControlState.Normal;
            this.OldPasswordTextBox.Multiline = true;
            this.OldPasswordTextBox.Name = "OldPasswordTextBox";
            this.OldPasswordTextBox.NormlBack = null;
            this.OldPasswordTextBox.Padding = new System.Windows.Forms.Padding(10, 11, 10, 10);
            this.OldPasswordTextBox.ReadOnly = false;
            this.OldPasswordTextBox.ScrollBars = System.Windows.Forms.ScrollBars.None;
            this.OldPasswordTextBox.Size = new System.Drawing.Size(300, 40);
            // 
            // 
            // 
            this.OldPasswordTextBox.SkinTxt.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.OldPasswordTextBox.SkinTxt.Dock = System.Windows.Forms.DockStyle.Fill;
            this.OldPasswordTextBox.SkinTxt.Font = new System.Drawing.Font("微软雅黑", 9.75F);
            this.OldPasswordTextBox.SkinTxt.Location = new System.Drawing.Point(10, 11);
            this.OldPasswordTextBox.SkinTxt.Multiline = true;
            this.OldPasswordTextBox.SkinTxt.Name = "BaseText";
            this.OldPasswordTextBox.SkinTxt.Size = new System.Drawing.Size(280, 19);
            this.OldPasswordTextBox.SkinTxt.TabIndex = 0;
            this.OldPasswordTextBox.SkinTxt.UseSystemPasswordChar = true;
            this.OldPasswordTextBox.SkinTxt.WaterColor = System.Drawing.Color.FromArgb(((int)(((byte)(127)))), ((int)(((byte)(127)))), ((int)(((byte)(127)))));
            this.OldPasswordTextBox.SkinTxt.WaterText = "输入原密码";
            this.OldPasswordTextBox.SkinTxt.WordWrap = false;
            this.OldPasswordTextBox.TabIndex = 3;
            this.OldPasswordTextBox.TextAlign = System.Windows.Forms.HorizontalAlignment.Left;
            this.OldPasswordTextBox.WaterColor = System.Drawing.Color.FromArgb(((int)(((byte)(127)))), ((int)(((byte)(127)))), ((int)(((byte)(127)))));
            this.OldPasswordTextBox.WaterText = "输入原密码";
            this.OldPasswordTextBox.WordWrap = false;
            this.OldPasswordTextBox.Paint += new System.Windows.Forms.PaintEventHandler(this.OldPasswordTextBox_Paint);
            // 
            // panel9
            // 
            this.panel9.BackColor = System.Drawing.Color.White;
            this.panel9.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Center;
            this.panel9.Controls.Add(this.CloseBox);
            this.panel9.Controls.Add(this.panel13);
            this.panel9.Controls.Add(this.label3);
            this.panel9.Controls.Add(this.pictureBox2);
            this.panel9.Controls.Add(this.label2);
            this.panel9.Location = new System.Drawing.Point(0, 0);
            this.panel9.Name = "panel9";
            this.panel9.Size = new System.Drawing.Size(374, 154);
            this.panel9.TabIndex = 27;
            this.panel9.MouseDown += new System.Windows.Forms.MouseEventHandler(this.panel9_MouseDown);
            // 
            // CloseBox
            // 
            this.CloseBox.Image = global::MindNetCommon.Properties.Resources.software_quit;
            this.CloseBox.Location = new System.Drawing.Point(328, 0);
            this.CloseBox.Name = "CloseBox";
            this.CloseBox.Size = new System.Drawing.Size(46, 26);
            this.CloseBox.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.CloseBox.TabIndex = 16;
            this.CloseBox.TabStop = false;
            this.CloseBox.Click += new System.EventHandler(this.CloseBox_Click);
            this.CloseBox.MouseLeave += new System.EventHandler(this.CloseBox_MouseLeave);
            this.CloseBox.MouseMove += new System.Windows.Forms.MouseEventHandler(this.CloseBox_MouseMove);
            // 
            // panel13
            // 
            this.panel13.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(200)))), ((int)(((byte)(199)))), ((int)(((byte)(204)))));
            this.panel13.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.panel13.Location = new System.Drawing.Point(0, 153);
            this.panel13.Name = "panel13";
            this.panel13.Size = new System.Drawing.Size(374, 1);
            this.panel13.TabIndex = 15;
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Font = new System.Drawing.Font("微软雅黑", 11.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.label3.Location = new System.Drawing.Point(152, 16);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(69, 20);
            this.label3.TabIndex = 4;
            this.label3.Text = "修改密码";
            // 
            // pictureBox2
            // 
            this.pictureBox2.Image = global::MindNetCommon.Properties.Resources.pop_code_icon;
            this.pictureBox2.Location = new System.Drawing.Point(147, 52);
            this.pictureBox2.Name = "pictureBox2";
            this.pictureBox2.Size = new System.Drawing.Size(80, 60);
            this.pictureBox2.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.pictureBox2.TabIndex = 3;
            this.pictureBox2.TabStop = false;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Font = new System.Drawing.Font("微软雅黑", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.label2.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(117)))), ((int)(((byte)(123)))), ((int)(((byte)(136)))));
            this.label2.Location = new System.Drawing.Point(128, 125);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(118, 16);
            this.label2.TabIndex = 1;
            this.label2.Text = "请妥善保护好您的密码";
            this.label2.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // VerifyPWErrorLabel
            // 
            this.VerifyPWErrorLabel.AutoSize = true;
            this.VerifyPWErrorLabel.Font = new System.Drawing.Font("微软雅黑", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.VerifyPWErrorLabel.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(254)))), ((int)(((byte)(102)))), ((int)(((byte)(85)))));
            this.VerifyPWErrorLabel.Location = new System.Drawing.Point(43, 336);
            this.VerifyPWErrorLabel.Name = "VerifyPWErrorLabel";
            this.VerifyPWErrorLabel.Size = new System.Drawing.Size(63, 16);
            this.VerifyPWErrorLabel.TabIndex = 34;
            this.VerifyPWErrorLabel.Text = "密码不匹配";
            // 
            // VerifyPWTextBox
            // 
            this.VerifyPWTextBox.BackColor = System.Drawing.Color.Transparent;
            this.VerifyPWTextBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this.VerifyPWTextBox.DownBack = null;
            this.VerifyPWTextBox.Icon = null;
            this.VerifyPWTextBox.IconIsButton = false;
            this.VerifyPWTextBox.IconMouseState = CCWin.SkinClass.ControlState.Normal;
            this.VerifyPWTextBox.IsPasswordChat = '\0';
            this.VerifyPWTextBox.IsSystemPasswordChar = true;
            this.VerifyPWTextBox.Lines = new string[0];
            this.VerifyPWTextBox.Location = new System.Drawing.Point(0, 0);
            this.VerifyPWTextBox.Margin = new System.Windows.Forms.Padding(0);
            this.VerifyPWTextBox.MaxLength = 32767;
            this.VerifyPWTextBox.MinimumSize = new System.Drawing.Size(28, 26);
            this.VerifyPWTextBox.MouseBack = null;
            this.VerifyPWTextBox.MouseState = CCWin.SkinClass.ControlState.Normal;
            this.VerifyPWTextBox.Multiline = true;
            this.VerifyPWTextBox.Name = "VerifyPWTextBox";
            this.VerifyPWTextBox.NormlBack = null;
            this.VerifyPWTextBox.Padding = new System.Windows.Forms.Padding(10, 11, 10, 10);
            this.VerifyPWTextBox.ReadOnly = false;
            this.VerifyPWTextBox.ScrollBars = System.Windows.Forms.ScrollBars.None;
            this.VerifyPWTextBox.Size = new System.Drawing.Size(300, 40);
            // 
            // 
            // 
            this.VerifyPWTextBox.SkinTxt.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.VerifyPWTextBox.SkinTxt.Dock = System.Windows.Forms.DockStyle.Fill;
            this.VerifyPWTextBox.SkinTxt.Font = new System.Drawing.Font("微软雅黑", 9.75F);
            this.VerifyPWTextBox.SkinTxt.Location = new System.Drawing.Point(10, 11);
            this.VerifyPWTextBox.SkinTxt.Multiline = true;
            this.VerifyPWTextBox.SkinTxt.Name = "BaseText";
            this.VerifyPWTextBox.SkinTxt.Size = new System.Drawing.Size(280, 19);
            this.VerifyPWTextBox.SkinTxt.TabIndex = 0;
            this.VerifyPWTextBox.SkinTxt.UseSystemPasswordChar = true;
            this.VerifyPWTextBox.SkinTxt.WaterColor = System.Drawing.Color.FromArgb(((int)(((byte)(127)))), ((int)(((byte)(127)))), ((int)(((byte)(127)))));
            this.VerifyPWTextBox.SkinTxt.WaterText = "确认密码";
            this.VerifyPWTextBox.SkinTxt.WordWrap = false;
            this.VerifyPWTextBox.TabIndex = 8;
            this.VerifyPWTextBox.TextAlign = System.Windows.Forms.HorizontalAlignment.Left;
            this.VerifyPWTextBox.WaterColor = System.Drawing.Color.FromArgb(((int)(((byte)(127)))), ((int)(((byte)(127)))), ((int)(((byte)(127)))));
            this.VerifyPWTextBox.WaterText = "确认密码";
            this.VerifyPWTextBox.WordWrap = false;
            this.VerifyPWTextBox.Paint += new System.Windows.Forms.PaintEventHandler(this.VerifyPWTextBox_Paint);
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.OldPasswordTextBox);
            this.panel1.Location = new System.Drawing.Point(40, 182);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(300, 40);
            this.panel1.TabIndex = 35;
            // 
            // panel2
            // 
            this.panel2.Controls.Add(this.NewPasswordTextBox);
            this.panel2.Location = new System.Drawing.Point(40, 238);
            this.panel2.Name = "panel2";
            this.panel2.Size = new System.Drawing.Size(300, 40);
            this.panel2.TabIndex = 36;
            // 
            // panel3
            // 
            this.panel3.Controls.Add(this.VerifyPWTextBox);
            this.panel3.Location = new System.Drawing.Point(40, 294);
            this.panel3.Name = "panel3";
            this.panel3.Size = new System.Drawing.Size(300, 40);
            this.panel3.TabIndex = 37;
            // 
            // ChangePasswordForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(245)))), ((int)(((byte)(246)))), ((int)(((byte)(247)))));
            this.Controls.Add(this.panel3);
            this.Controls.Add(this.panel2);
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.VerifyPWErrorLabel);
            this.Controls.Add(this.OldPWErrorLabel);
            this.Controls.Add(this.NewPWErrorLabel);
            this.Controls.Add(this.DoneBtn);
            this.Controls.Add(this.panel9);
            this.Name = "ChangePasswordForm";
            this.Size = new System.Drawing.Size(374, 440);
            this.Load += new System.EventHandler(this.ChangePasswordForm_Load);
            this.MouseDown += new System.Windows.Forms.MouseEventHandler(this.panel9_MouseDown);
            this.panel9.ResumeLayout(false);
            this.panel9.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.CloseBox)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox2)).EndInit();
            this.panel1.ResumeLayout(false);
            this.panel2.ResumeLayout(false);
            this.panel3.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private Label OldPWErrorLabel;
        private Label NewPWErrorLabel;
        private SkinButton DoneBtn;
        private SkinTextBox NewPasswordTextBox;
        private SkinTextBox OldPasswordTextBox;
        private Panel panel9;
        private PictureBox CloseBox;
        private Panel panel13;
        private Label label3;
        private PictureBox pictureBox2;
        private Label label2;
        private Label VerifyPWErrorLabel;
        private SkinTextBox VerifyPWTextBox;
        private Panel panel1;
        private Panel panel2;
        private Panel panel3;
    }
}
