/*
 * Checks two undo mechanisms. MMUndoManager runs actions, records their reverses and can group
 * several into one transaction step. ActionManager sets properties and list items and merges
 * repeated edits of one property into one step.
 */
using System.Collections.Generic;
using Business.BusinessModel;
using Business.BusinessModel.Undo;
using Xunit;

namespace MindNet.Tests.Business
{
    public class UndoTests
    {
        /// <summary>
        /// The property that SetProperty edits by name in the test below.
        /// </summary>
        public int Value { get; set; }

        [Fact]
        public void TransactionIsOneUndoStepAndRedoReplaysIt()
        {
            var manager = new MMUndoManager();
            var log = new List<string>();
            int refreshed = 0;
            manager.ReflushUndoState += m => refreshed++;

            manager.RunAndRegisterUndoAction(() => log.Add("a"), () => log.Remove("a"));
            manager.runActionInUndoTransaction(() =>
            {
                manager.RunAndRegisterUndoAction(() => log.Add("b"), () => log.Remove("b"));
                manager.RunAndRegisterUndoAction(() => log.Add("c"), () => log.Remove("c"));
            });
            Assert.Equal(new[] { "a", "b", "c" }, log);
            // Four refresh events were raised for three registered actions and one transaction.
            Assert.Equal(4, refreshed);

            // The transaction is a single step: one Undo removes both b and c.
            manager.Undo();
            Assert.Equal(new[] { "a" }, log);
            Assert.True(manager.CanRedo());
            manager.Redo();
            Assert.Equal(new[] { "a", "b", "c" }, log);
            manager.Undo();
            manager.Undo();
            Assert.Empty(log);
            Assert.False(manager.CanUndo());
            // Undo on an empty history does nothing.
            manager.Undo();
            Assert.Empty(log);
        }

        [Fact]
        public void NewActionAfterUndoDropsRedoAndFailingTransactionKeepsItsSteps()
        {
            var manager = new MMUndoManager();
            var log = new List<string>();
            manager.RunAndRegisterUndoAction(() => log.Add("a"), () => log.Remove("a"));
            manager.Undo();
            manager.RunAndRegisterUndoAction(() => log.Add("b"), () => log.Remove("b"));
            // Registering an action after an undo drops the redo history.
            Assert.False(manager.CanRedo());

            manager.runActionInUndoTransaction(() =>
            {
                manager.RunAndRegisterUndoAction(() => log.Add("c"), () => log.Remove("c"));
                throw new System.InvalidOperationException();
            });
            // The exception doesn't escape and the transaction is closed; c stays recorded as a
            // step, so undoing it leaves b.
            Assert.False(manager.isInTransection);
            manager.Undo();
            Assert.Equal(new[] { "b" }, log);
        }

        [Fact]
        public void RepeatedPropertyEditsMergeIntoOneStep()
        {
            var actions = new ActionManager();
            Value = 1;
            actions.SetProperty(this, nameof(Value), 2);
            // The second set merges with the first, so one Undo restores 1 and nothing remains to
            // undo.
            actions.SetProperty(this, nameof(Value), 3);
            Assert.Equal(3, Value);
            actions.Undo();
            Assert.Equal(1, Value);
            Assert.False(actions.CanUndo);
            actions.Redo();
            Assert.Equal(3, Value);

            var items = new List<int>();
            ((ActionManager)null).AddItem(items, 5);
            actions.AddItem(items, 6);
            actions.Undo();
            Assert.Equal(new[] { 5 }, items);
        }
    }
}
