/*
 * Holds window position, size and maximized flag; opt-in serialization writes and reads only the
 * [JsonProperty] members.
 */
using Newtonsoft.Json;

namespace TorroNix.HomeView
{
  [JsonObject(MemberSerialization.OptIn)]
  public class WindowSaveState
  {
    [JsonProperty]
    public int WindowTop { get; set; }
    [JsonProperty]
    public int WindowLeft { get; set; }
    [JsonProperty]
    public int WindowWidth { get; set; }
    [JsonProperty]
    public int WindowHeight { get; set; }
    [JsonProperty]
    public bool WindowMaximized { get; set; }
  }
}
