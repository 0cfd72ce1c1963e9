/*
 * Integer width and height pair with no validation or defaults.
 */
namespace Business.JsonData;


public class ImageSize
{
    public int Width { get; set; }
    public int Height { get; set; }
}
