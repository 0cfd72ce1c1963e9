/*
 * Holds the token and state strings of a request result.
 */
using Newtonsoft.Json;

namespace Business.JsonData;


public class RequestResult
{
    public string token { get; set; }
    public string state { get; set; }
}
