/*
 * Undoable action whose execute and undo steps are two caller-supplied delegates. It keeps no
 * state of its own, so the delegates must capture whatever undo needs.
 */
using System;

namespace Business.BusinessModel.Undo.Actions
{
    /// <summary>
    /// 回调一个方法进行执行和撤销操作的封装
    /// </summary>
    public class CallMethodAction : AbstractAction
    {
        public CallMethodAction(Action execute, Action unexecute)
        {
            ExecuteDelegate = execute;
            UnexecuteDelegate = unexecute;
        }

        /// <summary>
        /// 回调执行的方法
        /// </summary>
        public Action ExecuteDelegate { get; set; }

        /// <summary>
        /// 回调撤销的方法
        /// </summary>
        public Action UnexecuteDelegate { get; set; }

        // 调用给定的执行和撤销方法
        protected override void ExecuteCore()
        {
            // A null delegate makes that step do nothing instead of throwing.
            ExecuteDelegate?.Invoke();
        }

        protected override void UnExecuteCore()
        {
            UnexecuteDelegate?.Invoke();
        }
    }
}
