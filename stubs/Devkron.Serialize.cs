// Stand-in for the Devkron.Serialize library, which no registry here serves: only JSON.From, which
// prnsender calls to read its config. The parsing is handed on to System.Text.Json.
using System.Collections.Generic;
using System.Text.Json;

namespace Devkron.Serialize
{
    public static class JSON
    {
        // A JSON object becomes a dictionary whose values give their plain text through ToString().
        public static object From(string json) => JsonSerializer.Deserialize<Dictionary<string, object>>(json);
    }
}
