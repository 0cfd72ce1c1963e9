// Stands in for CSkin's CCWin.SkinClass.ControlState (the mouse state of a skinned control).
namespace CCWin.SkinClass
{
    public enum ControlState
    {
        Normal
    }
}
