/*
 * Keeps undo and redo stacks of IAction objects and executes each action as it is recorded.
 * Outside a transaction, a recorded action may merge into the top undo entry. Inside a
 * transaction, actions collect in a list that becomes one TransactionAction on the outermost
 * commit. Undo and Redo move one entry between the stacks and set a flag so that any action
 * recorded meanwhile runs without entering history.
 */
using System.Collections.Generic;

namespace Business.BusinessModel.Undo
{
    /// <summary>
    /// 撤销/重做历史。记录操作时即执行它；事务（可嵌套）中记录的操作在最外层提交时成为一个撤销步骤。
    /// 撤销或重做进行中记录的操作只执行，不进入历史。
    /// </summary>
    public class ActionManager
    {
        private readonly Stack<IAction> undoStack = new Stack<IAction>();
        private readonly Stack<IAction> redoStack = new Stack<IAction>();
        private List<IAction> transaction;
        private int transactionDepth;
        private bool isRunningHistory;

        public bool CanUndo => undoStack.Count > 0;

        public bool CanRedo => redoStack.Count > 0;

        public void RecordAction(IAction action)
        {
            if (isRunningHistory)
            {
                action.Execute();
                return;
            }
            if (transaction != null)
            {
                // Merging is tried only against the transaction's last action. A merged action is
                // not executed here, since the merge has already applied it.
                if (transaction.Count == 0 || !transaction[transaction.Count - 1].TryToMerge(action))
                {
                    action.Execute();
                    transaction.Add(action);
                }
                return;
            }
            // Merging into the top undo entry is allowed only when there is nothing to redo, and
            // any recording outside a transaction clears the redo stack.
            if (redoStack.Count > 0 || undoStack.Count == 0 || !undoStack.Peek().TryToMerge(action))
            {
                action.Execute();
                undoStack.Push(action);
            }
            redoStack.Clear();
        }

        public void CreateTransaction()
        {
            // Only the outermost call starts a new list; nested calls just raise the depth.
            if (transactionDepth++ == 0)
            {
                transaction = new List<IAction>();
            }
        }

        public void CommitTransaction()
        {
            // A commit with no open transaction is ignored, and inner commits only lower the
            // depth. For example, Create, Create, record a, Commit, record b, Commit gives one
            // undo step holding a then b.
            if (transactionDepth == 0 || --transactionDepth > 0)
            {
                return;
            }
            var actions = transaction;
            transaction = null;
            // An empty transaction adds no undo step and leaves the redo stack as it was.
            if (actions.Count > 0)
            {
                undoStack.Push(new TransactionAction(actions));
                redoStack.Clear();
            }
        }

        public void Undo()
        {
            if (CanUndo)
            {
                Run(undoStack, redoStack, false);
            }
        }

        public void Redo()
        {
            if (CanRedo)
            {
                Run(redoStack, undoStack, true);
            }
        }

        private void Run(Stack<IAction> from, Stack<IAction> to, bool execute)
        {
            // If the action throws, the flag is still cleared and the exception propagates; the
            // action is not pushed onto the other stack.
            var action = from.Pop();
            isRunningHistory = true;
            try
            {
                if (execute)
                {
                    action.Execute();
                }
                else
                {
                    action.UnExecute();
                }
            }
            finally
            {
                isRunningHistory = false;
            }
            to.Push(action);
        }

        /// <summary>
        /// 一个事务中记录的全部操作，作为一个撤销步骤
        /// </summary>
        private class TransactionAction : AbstractAction
        {
            private readonly List<IAction> actions;

            public TransactionAction(List<IAction> actions)
            {
                this.actions = actions;
            }

            protected override void ExecuteCore()
            {
                actions.ForEach(a => a.Execute());
            }

            protected override void UnExecuteCore()
            {
                // Actions are undone in reverse order, so each one is undone after the actions
                // that followed it.
                for (int i = actions.Count - 1; i >= 0; i--)
                {
                    actions[i].UnExecute();
                }
            }
        }
    }
}
