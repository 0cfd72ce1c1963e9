/*
 * Undoable assignment of one named property by reflection. Execute remembers the current value and
 * writes the new one, undo writes the remembered value back, and later edits to the same property
 * can be folded into one action.
 */
using System.Reflection;

namespace Business.BusinessModel.Undo.Actions
{
    public class SetPropertyAction : AbstractAction
    {
        public SetPropertyAction(object parentObject, string propertyName, object value)
        {
            ParentObject = parentObject;
            // GetDeclaredProperty looks only at properties declared on the object's runtime type
            // itself, so a property inherited from a base type is not found.
            Property = parentObject.GetType().GetTypeInfo().GetDeclaredProperty(propertyName);
            Value = value;
        }
        #region Properties

        /// <summary>
        /// 属性的持有对象
        /// </summary>
        public object ParentObject { get; set; }

        /// <summary>
        /// 要修改的属性
        /// </summary>
        public PropertyInfo Property { get; set; }

        /// <summary>
        /// 属性值
        /// </summary>
        public object Value { get; set; }

        /// <summary>
        /// 执行前属性原始值
        /// </summary>
        public object OldValue { get; set; }

        #endregion

        protected override void ExecuteCore()
        {
            // Read at execute time rather than at construction, so undo restores whatever value
            // was there just before the change.
            OldValue = Property.GetValue(ParentObject);
            Property.SetValue(ParentObject, Value);
        }

        protected override void UnExecuteCore()
        {
            Property.SetValue(ParentObject, OldValue);
        }
        /// <summary>
        /// 如果是修改同一个对象的同一个属性，则合并(即把Action修改后的新值设置为属性值)
        /// </summary>
        /// <param name="followingAction"></param>
        /// <returns></returns>
        public override bool TryToMerge(IAction followingAction)
        {
            var action = followingAction as SetPropertyAction;
            // OldValue stays from the first action, so after edits 1→2 and 2→3 are merged, a
            // single undo returns the property to 1. ParentObject is compared by reference.
            if (action != null && action.ParentObject == ParentObject && action.Property == Property)
            {
                Value = action.Value;
                Property.SetValue(ParentObject, Value);
                return true;
            }
            return false;
        }

    }
}
