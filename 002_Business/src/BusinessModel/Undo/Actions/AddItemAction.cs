/*
 * Undoable action that adds one stored item on execute and removes that same item on undo. It uses
 * whichever add and remove delegates it was given, so it is not tied to one collection type.
 */
using System;

namespace Business.BusinessModel.Undo.Actions
{
    public class AddItemAction<T> : AbstractAction
    {
        public AddItemAction(Action<T> adder, Action<T> remover, T item)
        {
            Adder = adder;
            Remover = remover;
            Item = item;
        }

        #region Properties

        /// <summary>
        /// 执行Action时项添加到集合中的方法
        /// </summary>
        public Action<T> Adder { get; set; }

        /// <summary>
        /// 撤销Action时项从集合中删除的方法
        /// </summary>
        public Action<T> Remover { get; set; }

        /// <summary>
        /// 要删除/添加的项
        /// </summary>
        public T Item { get; set; }

        #endregion

        // 实现基类的执行过程：添加项
        protected override void ExecuteCore()
        {
            Adder(Item);
        }

        // 实现基类的撤销过程：删除项
        protected override void UnExecuteCore()
        {
            Remover(Item);
        }
    }
}
