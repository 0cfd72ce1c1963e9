using System.Windows.Media;

namespace WPFMindControls.Visualize
{
    /// <summary>
    /// 画布上可点击的绘制元素：节点、按钮和缩放手柄的基类
    /// </summary>
    public abstract class MindVisual : DrawingVisual
    {
        /// <summary>
        /// 元素所属的节点，点击时由 Map 读取
        /// </summary>
        public object Tag { get; set; }
    }
}
