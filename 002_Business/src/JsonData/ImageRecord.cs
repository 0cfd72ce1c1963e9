/*
 * Public fields pairing an identifier with an image path string.
 */
namespace Business.JsonData;


public class ImageRecord
{
    public string identifier;
    public string imagePath;
}
