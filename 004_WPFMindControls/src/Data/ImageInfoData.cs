/*
 * Holds the current image's ID, display size and server address in one shared, bindable instance.
 * ShareInstance creates it on the first call and returns that same object on every later call.
 * Each setter raises PropertyChanged with the property's name only when the new string differs, so
 * bound views refresh once for each real change.
 */
using System.ComponentModel;
using System.Resources;

namespace WPFMindControls.Data
{
    public class ImageInfoData:INotifyPropertyChanged
    {
        private static ImageInfoData _instance = null;


        //图片ID
        private string _ImageID;
        //图片显示尺寸
        private string _ImageSize;
        //映射图片ID的服务器对应地址
        private string _ImageUrl;


        public static ImageInfoData ShareInstance()
        {
            if (_instance == null)
            {
                _instance = new ImageInfoData();
            }

            return _instance;
        }
    
        #region 图片操作类
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The event is raised only when there are subscribers.
        /// </summary>
        void OnPropertyChanged(string name)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }
       
        #endregion

        public string ImageID
        {
            get {
                return this._ImageID;
            }
            set {
                // Strings are compared by value here, so assigning an equal string raises no
                // notification.
                if (this._ImageID != value)
                {
                    this._ImageID = value;
                    OnPropertyChanged("ImageID");
                }
            }
        }

        public string ImageSize
        {
            get
            {
                return this._ImageSize;
            }
            set
            {
                if (this._ImageSize != value)
                {
                    this._ImageSize = value;
                    OnPropertyChanged("ImageSize");
                }
            }
        }

        public string ImageUrl
        {
            get
            {
                return this._ImageUrl;
            }
            set
            {
                if (this._ImageUrl != value)
                {
                    this._ImageUrl = value;
                    OnPropertyChanged("ImageUrl");
                }
            }
        }

    }
}
