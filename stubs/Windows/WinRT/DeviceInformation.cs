// Stand-in for WinRT Windows.Devices.Enumeration.DeviceInformation on a non-Windows build. The
// devices are the audio endpoints of $STANDIN_HOME/audio/endpoints.json (helper-005's format):
// Id = "id", Name = "name". An AQS filter's System.Devices.InterfaceClassGuid values select
// endpoints: the audio render class matches "flow": "Render", the capture class "Capture", and any
// class listed in the endpoint's optional "interfaceClasses" array matches it too.
// "System.Devices.InterfaceEnabled:=...#True" keeps only endpoints whose "state" is Active (or absent).
using System.Collections;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Windows.Foundation;

namespace Windows.Devices.Enumeration;

public sealed class DeviceInformation
{
    private const string DEVINTERFACE_AUDIO_RENDER = "{E6327CAD-DCEC-4949-AE8A-991E976A79D2}";
    private const string DEVINTERFACE_AUDIO_CAPTURE = "{2EEF81BE-33FA-4800-9670-1CD474972C3F}";

    private DeviceInformation(string id, string name, bool isEnabled)
    {
        Id = id;
        Name = name;
        IsEnabled = isEnabled;
    }

    public string Id { get; }
    public string Name { get; }
    public bool IsEnabled { get; }

    public static IAsyncOperation<DeviceInformationCollection> FindAllAsync(string aqsFilter) =>
        new TaskAsyncOperation<DeviceInformationCollection>(Task.Run(() => FindAll(aqsFilter)));

    private static DeviceInformationCollection FindAll(string aqsFilter)
    {
        // Only the InterfaceClassGuid and InterfaceEnabled terms are read, and several classes
        // match when any one matches. Every other AQS term is ignored, while WinRT applies the
        // whole filter.
        var classes = Regex.Matches(aqsFilter, "InterfaceClassGuid:=\"(\\{[^}]+\\})\"")
            .Select(m => m.Groups[1].Value).ToList();
        var enabledOnly = aqsFilter.Contains("InterfaceEnabled:=System.StructuredQueryType.Boolean#True");
        var found = new List<DeviceInformation>();
        foreach (var endpoint in ReadEndpoints())
        {
            var flow = (string?)endpoint["flow"];
            var state = endpoint["state"]?.ToString();
            var isEnabled = state == null || state.Equals("Active", StringComparison.OrdinalIgnoreCase) || state == "1";
            var endpointClasses = endpoint["interfaceClasses"]?.AsArray().Select(c => (string?)c).ToList() ?? [];
            var matches = classes.Count == 0 || classes.Any(c =>
                c.Equals(DEVINTERFACE_AUDIO_RENDER, StringComparison.OrdinalIgnoreCase) && "Render".Equals(flow, StringComparison.OrdinalIgnoreCase) ||
                c.Equals(DEVINTERFACE_AUDIO_CAPTURE, StringComparison.OrdinalIgnoreCase) && "Capture".Equals(flow, StringComparison.OrdinalIgnoreCase) ||
                endpointClasses.Any(e => c.Equals(e, StringComparison.OrdinalIgnoreCase)));
            if (matches && (isEnabled || !enabledOnly))
            {
                found.Add(new DeviceInformation((string)endpoint["id"]!, (string?)endpoint["name"] ?? "", isEnabled));
            }
        }

        return new DeviceInformationCollection(found);
    }

    private static IEnumerable<JsonNode> ReadEndpoints()
    {
        var path = StandIn.StandInHome.PathOf("audio", "endpoints.json");
        if (!File.Exists(path))
        {
            return [];
        }

        var options = new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };
        var root = JsonNode.Parse(File.ReadAllText(path), documentOptions: options);
        return root?["endpoints"]?.AsArray().OfType<JsonNode>() ?? [];
    }
}

public sealed class DeviceInformationCollection(IReadOnlyList<DeviceInformation> devices) : IReadOnlyList<DeviceInformation>
{
    public DeviceInformation this[int index] => devices[index];
    public int Count => devices.Count;
    public IEnumerator<DeviceInformation> GetEnumerator() => devices.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
