/*
 * Exercises WinForms controls, asynchronous image export and two utility helpers through xUnit.
 * The control tests reach private fields and the protected OnMouseClick by reflection, so they
 * break if those field names change. The export tests build PNG bytes in memory, call
 * TestFolders.NewDataRoot first, write into throwaway temp folders and wait on callbacks with
 * timeouts, because export reports through callbacks. The utility tests are plain input and output
 * checks with worked sizes and styles.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Business.BusinessModel;
using Business.Enum;
using CCWin.SkinControl;
using MindNetCommon;
using MindNetCommon.FormAndCtrls;
using MindNetCommon.Helper;
using Xunit;

namespace MindNet.Tests.Common
{
    /// <summary>WinForms controls of 001 under Xvfb (one class, so they never run in parallel).</summary>
    public class MindNetCommonControlTests
    {
        /// <summary>
        /// Looks up an instance field by name, public or not, and casts it to T. A renamed field
        /// makes GetField return null and so throws NullReferenceException, and a wrong T throws
        /// InvalidCastException.
        /// </summary>
        static T Field<T>(object o, string name) =>
            (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).GetValue(o);

        /// <summary>
        /// Invokes the protected Control.OnMouseClick with a single left click at (2, 2), which
        /// runs the control's MouseClick handlers without a real pointer event.
        /// </summary>
        static void Click(Control c) =>
            typeof(Control).GetMethod("OnMouseClick", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(c, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 2, 2, 0) });

        [Fact]
        public void ChangePasswordEnablesConfirmOnlyWhenAllFilledAndNewEntriesMatch()
        {
            // The control is hosted in a form that is shown, so that it gets a handle and its
            // text-changed handlers run as they do in the application.
            using (var form = new Form())
            {
                var ctrl = new ChangePasswordForm();
                form.Controls.Add(ctrl);
                form.ClientSize = ctrl.Size;
                form.Show();
                // Pumps the message loop for about 200 ms (20 rounds of 10 ms) so creation and
                // layout messages are handled before the fields are read.
                for (int i = 0; i < 20; i++) { Application.DoEvents(); Thread.Sleep(10); }
                var oldBox = Field<SkinTextBox>(ctrl, "OldPasswordTextBox");
                var newBox = Field<SkinTextBox>(ctrl, "NewPasswordTextBox");
                var verifyBox = Field<SkinTextBox>(ctrl, "VerifyPWTextBox");
                var done = Field<SkinButton>(ctrl, "DoneBtn");
                var mismatch = Field<Label>(ctrl, "VerifyPWErrorLabel");

                // With old and new filled but verify empty, the button stays disabled and the
                // mismatch label stays hidden, so the label appears only once verify holds
                // something.
                oldBox.Text = "old";
                newBox.Text = "abc";
                Assert.False(done.Enabled);
                Assert.False(mismatch.Visible);
                // A verify entry differing by one character keeps the button disabled and shows
                // the mismatch label with its text.
                verifyBox.Text = "abd";
                Assert.False(done.Enabled);
                Assert.True(mismatch.Visible);
                Assert.Equal("密码不匹配", mismatch.Text);
                // Matching entries enable the button and hide the label at once, without pumping
                // messages.
                verifyBox.Text = "abc";
                Assert.True(done.Enabled);
                Assert.False(mismatch.Visible);
                // After queued messages are handled the button must still be enabled, so no
                // deferred handler resets it.
                Application.DoEvents();
                Assert.True(done.Enabled);
                // Clearing the old password disables the button even though the new entries still
                // match, and the mismatch label stays hidden.
                oldBox.Text = "";
                Assert.False(done.Enabled);
                Assert.False(mismatch.Visible);
                oldBox.Text = "x";
                Assert.True(done.Enabled);
                // each box is single-line and masked (the masking Mono's TextBox actually draws with)
                Application.DoEvents();
                foreach (var box in new[] { oldBox, newBox, verifyBox })
                {
                    Assert.False(box.SkinTxt.Multiline);
                    // Reads TextBoxBase's private document field and its non-public PasswordChar
                    // property; the assertion only requires that value to differ from the empty
                    // string.
                    var document = typeof(TextBoxBase).GetField("document", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box.SkinTxt);
                    Assert.NotEqual("", document.GetType().GetProperty("PasswordChar", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(document));
                }
            }
        }

        [Fact]
        public void ListItemRowClickTogglesCheck()
        {
            // A new row starts unchecked, and a click on the row, on its label or on its picture
            // each flips the state, giving true, false, true.
            var row = new ListItemCtrl("项目", 1, "cloud-id");
            Assert.False(row.IsChecked);
            Click(row);
            Assert.True(row.IsChecked);
            Click(Field<Label>(row, "label1"));
            Assert.False(row.IsChecked);
            Click(Field<PictureBox>(row, "pictureBox1"));
            Assert.True(row.IsChecked);
        }
    }

    /// <summary>Image export of 001 (ImageMaxSize is 1 MB in the tests' App.config).</summary>
    public class MindNetCommonImageExportTests
    {
        /// <summary>
        /// Encodes a w by h 32-bit ARGB bitmap as PNG. With noise the locked pixel buffer is filled
        /// from Random seeded with 7, so the bytes repeat from run to run and compress poorly; for
        /// 640 by 480 the stride is 2560 and the buffer 1,228,800 bytes. Without noise the pixels
        /// stay zero and the PNG is small.
        /// </summary>
        internal static byte[] Png(int w, int h, bool noise)
        {
            using (var bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb))
            using (var ms = new MemoryStream())
            {
                if (noise)
                {
                    var data = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, bmp.PixelFormat);
                    var bytes = new byte[data.Stride * h];
                    new Random(7).NextBytes(bytes);
                    Marshal.Copy(bytes, 0, data.Scan0, bytes.Length);
                    bmp.UnlockBits(data);
                }
                bmp.Save(ms, ImageFormat.Png);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Creates a fresh folder under the temp path, named from a GUID in "N" form, so runs do
        /// not share output files.
        /// </summary>
        static string TempDir()
        {
            var dir = Path.Combine(Path.GetTempPath(), "mnc-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// An image node carrying only its type and the raw bytes to export.
        /// </summary>
        static NodeModel Image(byte[] bytes) => new NodeModel { NodeType = MMNodeType.Image, ContentImage = bytes };

        [Fact]
        public void TaskRecompressesOnlyImagesOverImageMaxSize()
        {
            TestFolders.NewDataRoot();
            var dir = TempDir();
            try
            {
                // Guards the premise: the configured limit must be 1, which the sizes below treat
                // as 1,048,576 bytes.
                Assert.Equal("1", ConfigurationManager.AppSettings["ImageMaxSize"]);
                // an oversized image that can't be compressed (bad, with no cached file) reports failure
                byte[] big = Png(640, 480, true), small = Png(16, 16, false), bad = new byte[1048577];
                // The noisy PNG must exceed the limit, otherwise its recompression would not be
                // exercised; bad is 1,048,577 zero bytes, one over the limit and not an image.
                Assert.True(big.Length > 1048576);
                foreach (var bytes in new[] { big, small, bad })
                {
                    // Either callback sets the event, and the wait is bounded at 20 seconds so a
                    // missing callback fails the test instead of hanging it.
                    var done = new ManualResetEventSlim();
                    bool ok = false;
                    // Each output file is named after the input's byte length.
                    var task = new ImgExportTask { NodeModel = Image(bytes), ImagePath = Path.Combine(dir, bytes.Length.ToString()) };
                    task.SucceedCallback = n => { ok = true; done.Set(); };
                    task.FailedCallback = n => done.Set();
                    task.ExportImage2TargetPath();
                    Assert.True(done.Wait(20000));
                    // Success is expected for big and small and failure only for bad.
                    Assert.Equal(bytes != bad, ok);
                }
                var bigOut = File.ReadAllBytes(Path.Combine(dir, big.Length.ToString()));
                // The recompressed big image starts with the JPEG start marker FF D8 and is
                // smaller than the input, while the small one is written byte for byte.
                Assert.Equal(new byte[] { 0xFF, 0xD8 }, bigOut.Take(2));
                Assert.True(bigOut.Length < big.Length);
                Assert.Equal(small, File.ReadAllBytes(Path.Combine(dir, small.Length.ToString())));
            }
            finally
            {
                // Removes the folder and everything in it even when an assertion failed.
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void ProcessorExportsEveryImageOfMapAndSubMapsAndFinishesOnceAfterRestart()
        {
            TestFolders.NewDataRoot();
            var png = Png(32, 32, false);
            // A root map with one sub map; of the 12 image nodes those with i % 3 == 0 (0, 3, 6
            // and 9) go into the sub map and the other 8 into the root, plus one Normal node that
            // must produce no file.
            var root = new MapModel { RootNodeModel = new NodeModel { NodeType = MMNodeType.Root } };
            var sub = new MapModel { RootNodeModel = new NodeModel { NodeType = MMNodeType.Root } };
            root.ChildFileModels.Add(sub);
            var images = new List<NodeModel>();
            for (int i = 0; i < 12; i++)
            {
                var node = Image(png);
                images.Add(node);
                (i % 3 == 0 ? sub : root).RootNodeModel.SubNodeModels.Add(node);
            }
            var text = new NodeModel { NodeType = MMNodeType.Normal };
            root.RootNodeModel.SubNodeModels.Add(text);
            var dirs = new[] { TempDir(), TempDir() };
            try
            {
                // Each round starts an export and a second one at once: the first is cancelled and
                // the second must still finish, once, and leave the processor usable for the next round.
                var processor = ImgExportProcessor.GetInstance();
                // calls[r] counts how many times round r's second export completed; every entry
                // must end at exactly 1.
                var calls = new int[8];
                for (int round = 0; round < calls.Length; round++)
                {
                    // Copies the loop variable so each callback increments its own round's
                    // counter.
                    int r = round;
                    var done = new ManualResetEventSlim();
                    // The first export has a no-op callback and is superseded at once by the
                    // second one to dirs[1].
                    processor.ExportImgForMapModel(root, dirs[0], () => { });
                    processor.ExportImgForMapModel(root, dirs[1], () => { Interlocked.Increment(ref calls[r]); done.Set(); });
                    Assert.True(done.Wait(10000), "round " + r);
                }
                // Waits after the last round so that any late or duplicate callback has time to
                // change a count before it is checked.
                Thread.Sleep(300);
                Assert.All(calls, c => Assert.Equal(1, c));
                // dirs[1] must hold exactly one file per image node from both maps, named by the
                // node's Identifier, and nothing for the text node.
                Assert.Equal(images.Select(n => n.Identifier).OrderBy(s => s), Directory.GetFiles(dirs[1]).Select(Path.GetFileName).OrderBy(s => s));
            }
            finally
            {
                // Gives export threads time to finish writing before the folders are deleted.
                Thread.Sleep(300);
                foreach (var dir in dirs) Directory.Delete(dir, true);
            }
        }
    }

    public class MindNetCommonUtilTests
    {
        [Fact]
        public void AdjustImageSizeFitsInsideBoxWithoutUpscaling()
        {
            // 150 by 80 already fits and is kept, so no upscaling; 800 by 400 scales by 1/4 to 200
            // by 100; 100 by 400 scales by 1/2 to 50 by 200; 400 by 400 scales to 200 by 200.
            Assert.Equal(new Size(150, 80), Util.AdjustImageSize(150, 80, 200, 200));
            Assert.Equal(new Size(200, 100), Util.AdjustImageSize(800, 400, 200, 200));
            Assert.Equal(new Size(50, 200), Util.AdjustImageSize(100, 400, 200, 200));
            Assert.Equal(new Size(200, 200), Util.AdjustImageSize(400, 400, 200, 200));
        }

        [Fact]
        public void FontStyleTextRoundTripsTheSixNamedStyles()
        {
            // Each of the six named styles survives conversion to text and back; Bold with
            // Underline has no name and gives "", and the lowercase "bold" is not recognised and
            // yields Regular.
            foreach (var style in new[] { FontStyle.Regular, FontStyle.Bold, FontStyle.Italic, FontStyle.Underline, FontStyle.Strikeout, FontStyle.Bold | FontStyle.Italic })
            {
                Assert.Equal(style, Util.StringToFontStyle(Util.FontStyleToStr(style)));
            }
            Assert.Equal("", Util.FontStyleToStr(FontStyle.Bold | FontStyle.Underline));
            Assert.Equal(FontStyle.Regular, Util.StringToFontStyle("bold"));
        }
    }
}
