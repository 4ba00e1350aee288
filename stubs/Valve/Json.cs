// Stand-in for the game's Valve.Newtonsoft.Json, its renamed Json.NET: hands on to the real Newtonsoft.Json.
// Compiled into the plugin.
global using JArray = Newtonsoft.Json.Linq.JArray;
global using JObject = Newtonsoft.Json.Linq.JObject;
global using JToken = Newtonsoft.Json.Linq.JToken;

namespace Valve.Newtonsoft.Json.Linq
{
}
