/*
 * Five node kinds, Root through Image, valued 0 to 4.
 */
namespace Business.Enum
{
    public enum MMNodeType
    { 
        Root,
        Main,
        Normal,
        Label,
        Image
    }
}
