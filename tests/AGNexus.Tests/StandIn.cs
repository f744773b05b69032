using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace AGNexus.Tests
{
    // The stand-in server that .ci/test starts (STANDIN_URL, STANDIN_DATA): what it has stored, and
    // its 503 switch.
    static class StandIn
    {
        public static readonly string Url = Environment.GetEnvironmentVariable("STANDIN_URL") ?? "http://127.0.0.1:18080";
        public static readonly string Data = Environment.GetEnvironmentVariable("STANDIN_DATA") ?? Path.GetFullPath("standin-data");

        public static JObject State() => JObject.Parse(File.ReadAllText(Path.Combine(Data, "state.json")));

        // The file of an uploaded object.
        public static string S3(string key) => Path.Combine(new[] { Data, "s3", "standin-uploads" }.Concat(key.Split('/')).ToArray());

        // While the returned object lives, the stand-in answers 503.
        public static IDisposable Fail503()
        {
            var path = Path.Combine(Data, "fail503");
            File.WriteAllText(path, "");
            return new Undo(() => File.Delete(path));
        }

        sealed class Undo : IDisposable
        {
            readonly Action undo;
            public Undo(Action undo) { this.undo = undo; }
            public void Dispose() => undo();
        }
    }
}
