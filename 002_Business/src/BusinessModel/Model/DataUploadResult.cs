namespace Business.BusinessModel.Model
{
    /// <summary>
    /// Class DataUploadResult.
    /// </summary>
    public class DataUploadResult
    {
        /// <summary>
        /// 上传时间
        /// </summary>
        public string UploadTime { get; set; }

        /// <summary>
        /// 用户Email
        /// </summary>
        public string UserEmail { get; set; }

        /// <summary>
        /// 用户ID
        /// </summary>
        public string UserId { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="DataUploadResult"/> class.
        /// </summary>
        public DataUploadResult()
        {
            // Only UploadTime starts as an empty string; UserEmail and UserId stay null until set.
            UploadTime = string.Empty;
        }
    }
}
