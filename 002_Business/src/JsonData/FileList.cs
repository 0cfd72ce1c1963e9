/*
 * Name and identifier pair; the parameterless constructor leaves both null, while the other
 * constructor sets both.
 */
namespace Business.JsonData;


public class FileList
{
    public string name { get; set; }
    public string identifier { get; set; }

    public FileList()
    {
    }

    public FileList(string _name, string _identifier)
    {
        name = _name;
        identifier = _identifier;
    }
}
