// Stands in for the receiver of photos sent from an Android phone: there is no phone link here, so
// each image file dropped into the folder MyPictures\MindNetPhone is handed over as a received photo.
using System;
using System.Drawing;
using System.IO;
using System.Threading;

namespace AndroidDataTransportor
{
    public class AndroidPhotoSniffer
    {
        public delegate void SnifferCallbackHandler(Image picImage);

        private static AndroidPhotoSniffer _instance;

        public static readonly string PhotoFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "MindNetPhone");

        private FileSystemWatcher _watcher;
        private SnifferCallbackHandler _handler;

        public static AndroidPhotoSniffer GetInstance()
        {
            if (_instance == null)
            {
                _instance = new AndroidPhotoSniffer();
            }
            return _instance;
        }

        /// <summary>
        /// Photos arriving from now on go to this handler (the last one started).
        /// </summary>
        public void StartSniffer(SnifferCallbackHandler handler)
        {
            _handler = handler;
            if (_watcher == null)
            {
                Directory.CreateDirectory(PhotoFolder);
                _watcher = new FileSystemWatcher(PhotoFolder);
                _watcher.Created += (sender, e) => HandOver(e.FullPath);
                _watcher.Renamed += (sender, e) => HandOver(e.FullPath);
                _watcher.EnableRaisingEvents = true;
            }
        }

        private void HandOver(string path)
        {
            // The file appears before its copy ends. It is opened alone, which fails while the copy
            // still has it open, so it is read whole: try for a few seconds before giving up on it.
            for (int i = 0; i < 20; i++)
            {
                try
                {
                    Image photo;
                    using (var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None))
                    using (var memory = new MemoryStream())
                    {
                        file.CopyTo(memory);
                        using (Image image = Image.FromStream(memory))
                        {
                            photo = new Bitmap(image);
                        }
                    }
                    _handler?.Invoke(photo);
                    return;
                }
                catch (ArgumentException)
                {
                    // not an image
                    return;
                }
                catch (IOException)
                {
                    Thread.Sleep(250);
                }
            }
        }
    }
}
