/*
 * Shortcut extension methods that route changes through the undo system. SetProperty and AddItem
 * wrap the change in an action object and pass it to Execute, which either runs it at once or
 * hands it to the manager for recording.
 */
using System.Collections.Generic;
using Business.BusinessModel.Undo.Actions;

namespace Business.BusinessModel.Undo
{
    public static class Extensions
    {
        /// <summary>
        /// 根据ActionManager是否可用，执行或者记录Action
        /// </summary>
        /// <param name="actionManager"></param>
        /// <param name="action"></param>
        public static void Execute(this ActionManager actionManager, IAction action)
        {
            // Extension methods can be called on a null receiver, so a caller without a manager
            // still gets the change applied, with nothing recorded for undo.
            if (actionManager == null)
            {
                action.Execute();
            }
            else
            {
                actionManager.RecordAction(action);
            }
        }

        /// <summary>
        /// 设置指定实例的属性值
        /// </summary>
        /// <param name="actionManager"></param>
        /// <param name="instance"></param>
        /// <param name="propertyName"></param>
        /// <param name="value"></param>
        public static void SetProperty(this ActionManager actionManager, object instance, string propertyName, object value)
        {
            var action = new SetPropertyAction(instance, propertyName, value);
            actionManager.Execute(action);
        }

        /// <summary>
        /// 把一个项添加到集合
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="actionManager"></param>
        /// <param name="list"></param>
        /// <param name="item"></param>
        public static void AddItem<T>(this ActionManager actionManager, ICollection<T> list, T item)
        {
            // Add already fits Action<T>, but ICollection<T>.Remove returns bool, so it is wrapped
            // in a lambda to match the remover delegate.
            var action = new AddItemAction<T>(list.Add, t => list.Remove(t), item);
            actionManager.Execute(action);
        }
    }
}
