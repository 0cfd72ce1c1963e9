/*
 * Exports one node's image to a target file on a background task. When the image is larger than
 * the ImageMaxSize setting in megabytes, it is first recompressed as JPEG. The image comes from
 * the node's ContentImage bytes or, failing those, from a cached PNG in the user's
 * application-data image folder found by GetContentImagePath. When the work ends, FailedCallback
 * or SucceedCallback is invoked, which is how ImgExportProcessor learns the task has left its
 * pool. Errors are also published as a SendMessageEvent.
 */
using Business.BusinessModel;
using Infrastucture;
using Infrastucture.EventNames;
using System;
using System.Configuration;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace MindNetCommon.Helper
{
    public class ImgExportTask
    {
        /// <summary>
        /// Created fresh on every ExportImage2TargetPath call. Cancel acts on the latest one and
        /// does nothing before the first start.
        /// </summary>
        private CancellationTokenSource cancelTokenSource;
        public string ImagePath { get; set; }
        public NodeModel NodeModel { get; set; }
        public ImageExportSucceedCallback SucceedCallback { get; set; }
        public ImageExportFailedCallback FailedCallback { get; set; }
        
        public ImgExportTask()
        {
            
        }
        public void Cancel()
        {
            if(cancelTokenSource != null)
            {
                cancelTokenSource.Cancel();
            }
        }
        public void ExportImage2TargetPath()
        {
            try
            {
                // The token is handed only to Task.Run, so cancelling prevents the work only if it
                // has not started yet; the body itself never checks it.
                cancelTokenSource = new System.Threading.CancellationTokenSource();
                CancellationToken token = cancelTokenSource.Token;
                Task.Run(() =>
                {
                    try
                    {
                        string contentImagePath = GetContentImagePath(NodeModel);
                        int imageMaxSize;
                        // A missing or non-numeric ImageMaxSize leaves imageMaxSize at 0, so
                        // maxBytes becomes 0 and every non-empty image takes the compression path.
                        Int32.TryParse(ConfigurationManager.AppSettings["ImageMaxSize"], out imageMaxSize);
                        // 1048576 is one megabyte, so maxBytes is the limit in bytes; with
                        // ImageMaxSize 2, maxBytes is 2097152.
                        int maxBytes = 1048576 * imageMaxSize;
                        if (NodeModel.ContentImage != null && NodeModel.ContentImage.Length > 0)
                        {
                            if (NodeModel.ContentImage.Length > maxBytes)
                            {
                                using (Bitmap imageBitmap = ByteToBitmap(NodeModel.ContentImage))
                                {
                                    // The JPEG quality is the limit as a percentage of the current
                                    // size, computed in long. With maxBytes at 2097152 and a
                                    // 4194304-byte image, the quality is 50.
                                    long compressQualityRate = 100L * maxBytes / NodeModel.ContentImage.Length;
                                    // The compressed image is written over contentImagePath, the
                                    // cached file, and that file is then copied to ImagePath; with
                                    // no cached file it is written to ImagePath directly, and a
                                    // failed compression has then written nothing.
                                    if (!SaveImageWithAfterCompress(imageBitmap, compressQualityRate, contentImagePath ?? ImagePath) && contentImagePath == null)
                                    {
                                        FailedCallback?.Invoke(NodeModel);
                                        return;
                                    }
                                }
                                if (contentImagePath != null)
                                    File.Copy(contentImagePath, ImagePath, true);
                            }
                            else
                            {
                                // Images within the limit are written as their original bytes,
                                // unchanged.
                                System.IO.File.WriteAllBytes(ImagePath, NodeModel.ContentImage);
                            }
                        }
                        else if (!string.IsNullOrEmpty(contentImagePath))
                        {

                            FileInfo fi = new FileInfo(contentImagePath);
                            if (fi.Length > maxBytes)
                            {
                                // The image is read from the file's bytes, so the file is not held
                                // open while the compressed JPEG replaces it; the copy below
                                // overwrites any existing target.
                                using (MemoryStream stream = new MemoryStream(File.ReadAllBytes(contentImagePath)))
                                using (Bitmap imageBitmap = (Bitmap)Image.FromStream(stream))
                                {
                                    long compressQualityRate = 100L * maxBytes / fi.Length;
                                    SaveImageWithAfterCompress(imageBitmap, compressQualityRate, contentImagePath);
                                }
                            }
                            System.IO.File.Copy(contentImagePath, ImagePath, true);
                        }
                    }
                    catch (Exception taskEx)
                    {
                        TrackedMessage taskMessage = new TrackedMessage("导出节点图片时出错！", MessageType.Error, taskEx);
                        EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(taskMessage);
                        FailedCallback?.Invoke(NodeModel);
                        return;
                    }
                    // Success is reported whenever no exception occurred, including when the node
                    // had neither bytes nor a cached file and nothing was written.
                    SucceedCallback?.Invoke(NodeModel);
                },token);
            }
            catch(Exception ex)
            {
                TrackedMessage message = new TrackedMessage("导出节点图片时出错！", MessageType.Error, ex);
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
                FailedCallback?.Invoke(NodeModel);
            }
            
        }

        public bool SaveImageWithAfterCompress(Bitmap bitmap, long quality, string targetPath)
        {
            try
            {
                // Encodes a copy of the bitmap as JPEG with the given quality, from 0 to 100,
                // straight to targetPath. If anything throws, it returns false after publishing an
                // error message.
                using (Bitmap resultBitmap = new Bitmap(bitmap))
                {
                    using (MemoryStream ms = new MemoryStream())
                    {
                        EncoderParameter eQuality = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, quality);
                        ImageCodecInfo[] arrayICI = ImageCodecInfo.GetImageEncoders();
                        ImageCodecInfo jpegICI = arrayICI.FirstOrDefault(o => o.FormatID == ImageFormat.Jpeg.Guid);
                        EncoderParameters encoderParameters = new EncoderParameters(1);
                        encoderParameters.Param[0] = eQuality;
                        resultBitmap.Save(targetPath, jpegICI, encoderParameters);
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                TrackedMessage message = new TrackedMessage("压缩Image出错！", MessageType.Error, ex);
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
                return false;
            }
            
        }

        public static Bitmap ByteToBitmap(byte[] bytes)
        {
            try
            {
                Bitmap result;
                // Builds a Bitmap from the bytes and returns a clone, disposing the stream-backed
                // original. Invalid image data gives null after an error message.
                using (MemoryStream memoryStream = new MemoryStream(bytes))
                {
                    Bitmap image = new Bitmap(memoryStream);
                    result = (Bitmap)image.Clone();
                    image.Dispose();
                    memoryStream.Close();
                }
                return result;
            }
            catch (Exception ex)
            {
                TrackedMessage message = new TrackedMessage("Bytes 转 Bitmap 出错", MessageType.Error, ex);
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
                return null;
            }
        }

        public string GetContentImagePath(NodeModel node)
        {
            // Looks in the Images folder under the roaming application-data path, creating the
            // folder if it is missing. It tries the node's Identifier with .png first, then its
            // SourceImageID with .png, and returns null when neither file exists. With an empty
            // SourceImageID, the second try repeats the first name.
            string localAppDataPath = System.Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\MindNetAPP\MindNet\1.0.0.0\Images";
            //检查文件名
            string imageName = node.Identifier + ".png";
            if (!Directory.Exists(localAppDataPath))
            {
                Directory.CreateDirectory(localAppDataPath);
            }
            string imagePath = System.IO.Path.Combine(localAppDataPath, imageName);
            if (System.IO.File.Exists(imagePath))
            {
                return imagePath;
            }
            else
            {
                if(!string.IsNullOrEmpty(node.SourceImageID))
                {
                    imageName = node.SourceImageID + ".png";
                }
                
                imagePath = System.IO.Path.Combine(localAppDataPath, imageName);
                if (System.IO.File.Exists(imagePath))
                {
                    return imagePath;
                }
            }
            return null;
        }
    }
}
