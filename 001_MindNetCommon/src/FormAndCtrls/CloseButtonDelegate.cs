namespace MindNetCommon.FormAndCtrls
{
    /// <summary>
    /// 关闭按钮被点击时的回调
    /// </summary>
    public delegate void CloseButtonDelegate();
}
