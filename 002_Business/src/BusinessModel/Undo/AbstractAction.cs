/*
 * A base for undoable actions: Execute and UnExecute forward to the subclass's Core methods.
 * TryToMerge returns false, so actions merge only where a subclass overrides it.
 */
namespace Business.BusinessModel.Undo
{
    public abstract class AbstractAction : IAction
    {
        public void Execute()
        {
            ExecuteCore();
        }

        public void UnExecute()
        {
            UnExecuteCore();
        }

        protected abstract void ExecuteCore();

        protected abstract void UnExecuteCore();

        public virtual bool TryToMerge(IAction followingAction)
        {
            return false;
        }
    }
}
