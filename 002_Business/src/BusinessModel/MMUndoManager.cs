/*
 * Wraps an ActionManager to record undoable operations, group them into transactions, and run undo
 * and redo. It raises ReflushUndoState after recording, after a transaction run by
 * runActionInUndoTransaction, and after each undo or redo, so listeners can reread CanUndo and
 * CanRedo. beginTransaction and endTransaction raise nothing.
 */
using Business.BusinessModel.Undo;
using System;
using Business.BusinessModel.Undo.Actions;
using Infrastucture;
using Infrastucture.EventNames;

namespace Business.BusinessModel
{
    public class MMUndoManager
    {
        public delegate void UndoMGEventHandler(MMUndoManager mg);

        private ActionManager actionManager;
        public bool isInTransection;
        public event UndoMGEventHandler ReflushUndoState;

        public MMUndoManager()
        {
            // A failure while building the ActionManager is published as an error message and then
            // rethrown, so no manager is returned without an ActionManager.
            try
            {
                actionManager = new ActionManager();
            }
            catch (Exception e)
            {
                var message = new TrackedMessage($"{GetType().FullName}", MessageType.Error, e);
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<SendMessageEvent>().Publish(message);
                throw;
            }
        }

        /// <summary>
        /// Pairs the operation with its inverse in a CallMethodAction and records that with the
        /// ActionManager.
        /// </summary>
        public void RunAndRegisterUndoAction(Action action, Action undoAction)
        {
            var undoActionForOperation = new CallMethodAction(action, undoAction);
            actionManager.RecordAction(undoActionForOperation);

            ReflushUndoState?.Invoke(this);
        }

        public void runActionInUndoTransaction(Action action)
        {
            actionManager.CreateTransaction();
            isInTransection = true;
            try
            {
                // Exceptions from the action are logged and swallowed, so the transaction is still
                // committed, isInTransection is reset, and listeners are notified.
                action.Invoke();
            }
            catch (Exception e)
            {
                Logger.LogException("出现未知错误", e);
            }

            actionManager.CommitTransaction();
            isInTransection = false;

            ReflushUndoState?.Invoke(this);
        }

        public void beginTransaction()
        {
            actionManager.CreateTransaction();
            isInTransection = true;
        }

        public void endTransaction()
        {
            actionManager.CommitTransaction();
            isInTransection = false;
        }

        public void Undo()
        {
            actionManager.Undo();
            ReflushUndoState?.Invoke(this);
        }

        public void Redo()
        {
            actionManager.Redo();
            ReflushUndoState?.Invoke(this);
        }

        public bool CanUndo()
        {
            return actionManager.CanUndo;
        }

        public bool CanRedo()
        {
            return actionManager.CanRedo;
        }
    }
}
