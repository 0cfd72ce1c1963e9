/*
 * Pairs an identifier with an image URL string; it has no logic.
 */
using Newtonsoft.Json;

namespace Business.ICloud;


public class CloudImageURI
{
    public string identifier { get; set; }
    public string imageUrl { get; set; }
}
