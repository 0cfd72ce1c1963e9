namespace Business.BusinessModel.Undo
{
    /// <summary>
    /// 可执行、可撤销的一步操作
    /// </summary>
    public interface IAction
    {
        void Execute();

        void UnExecute();

        /// <summary>
        /// 尝试把紧随其后的操作合并到本操作中，合并成功时该操作已生效
        /// </summary>
        bool TryToMerge(IAction followingAction);
    }
}
