// Stand-in: a local server on 127.0.0.1 that replaces the three cloud APIs (G-Share, FutureCareNavi, SubKarte),
// the S3 object storage and the version server that the uploader and its updater call. It is not the real service.
// This file: the three APIs, with the endpoints and fields that the library's httpsService classes use.
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

namespace StandInServer
{
    internal static partial class Program
    {
        // {base}/api/{version}/...: base is /gshare, /carenavi or /subkarte; the version segment is not checked.
        static void Api(Call c, string api)
        {
            string[] s = c.Segments;
            // Segments here begin with the base, so /gshare/api/v2/ag-workspaces/ws-1/ag-patients
            // gives s = [gshare, api, v2, ag-workspaces, ws-1, ag-patients]; at least four are
            // needed for a route after the version.
            Need(s.Length >= 4 && s[1] == "api", 404, "no such endpoint");
            // This runs before the health check, so while the switch file exists even health-check
            // answers 503.
            Need(!File.Exists(FailSwitch), 503, "the stand-in answers 503 while " + FailSwitch + " exists");
            // r drops base, api and version; every route pattern below is matched against these
            // remaining segments, and path is the same segments joined by slashes.
            string[] r = s.Skip(3).ToArray();
            string path = string.Join("/", r);
            if (path == "health-check")
            {
                c.Reply(200, new JObject { ["status"] = "ok" });
                return;
            }
            // Sign-in routes are handled before Authorize because the caller has no token yet;
            // organizations/login is the v1 form, the others are v2.
            if (c.Method == "POST" && (path == "ag/auth" || path == "nexus/auth" || path == "organizations/login"))
            {
                SignIn(c, api, path == "organizations/login");
                return;
            }
            if (c.Method == "POST" && (path == "ag/auth/refresh" || path == "nexus/auth/refresh"))
            {
                // For a refresh the bearer carries the refresh token, not an access token, so
                // Authorize is not used here.
                string refresh = Bearer(c);
                var entry = Table("tokens")[refresh] as JObject;
                // The refresh token must have been issued by Issue for this same API; an access
                // token or a token from another API gets 401.
                Need(entry != null && (string)entry["api"] == api && (string)entry["kind"] == "refresh", 401, "refresh token not issued by this server");
                var account = (JObject)Table("accounts")[(string)entry["account"]];
                // Only a new access token comes back: refresh is passed as null, so the answer has
                // no refresh_token and the old refresh token stays in the table and can be used
                // again.
                var answer = SignInAnswer(account, Issue(api, account, "access"), null);
                Save("token for " + account["id"], answer);
                c.Reply(200, answer);
                return;
            }
            // Every other route needs a Basic credential or an access token for this API; the API
            // name picks the handler, and any name other than gshare or carenavi goes to SubKarte.
            Authorize(c, api);
            bool handled = api == "gshare" ? Gshare(c, r) : api == "carenavi" ? CareNavi(c, r) : SubKarte(c, r);
            // Each handler returns false when no pattern matched, which becomes this 404.
            Need(handled, 404, "no such endpoint");
        }

        // Any non-empty activation token (bearer), user/password (Basic) or v1 login body is accepted;
        // the same credential gets the same account again, with a new token.
        static void SignIn(Call c, string api, bool v1)
        {
            // A Basic header gives its user name; otherwise the bearer token itself is the
            // identity.
            string identity = BasicUser(c) ?? Bearer(c);
            JObject body = c.Json();
            if (v1)
            {
                // The login body is cloned so the removals below do not change body, which is
                // still read later for the user's name and email.
                var given = (JObject)body.DeepClone();
                given.Remove("device_name");
                // device_name is dropped first, so a body holding only a device name counts as an
                // empty login; the password is still present during this check.
                Need(given.Properties().Any(p => p.Value.ToString() != ""), 401, "empty login");
                Need(given["password"] == null || given["password"].ToString() != "", 401, "empty password");
                // The password is not part of the identity:
                // {"login_id":"a","password":"p","device_name":"d"} gives identity
                // {"login_id":"a"}, so the same login with another password finds the same
                // account.
                given.Remove("password");
                identity = given.ToString(Newtonsoft.Json.Formatting.None);
            }
            // For v1 the identity is always a JSON string by now; for v2 it is null when neither a
            // Basic nor a Bearer header was sent, and empty for a bare "Bearer ".
            Need(!string.IsNullOrEmpty(identity), 401, "no activation token");
            string kind = v1 ? "v1" : "v2";
            // An account is matched by API, kind and identity together, so one token used against
            // two APIs, or as v1 and v2, makes separate accounts.
            var account = Table("accounts").Properties().Select(p => (JObject)p.Value)
                .FirstOrDefault(a => (string)a["api"] == api && (string)a["kind"] == kind && (string)a["identity"] == identity);
            if (account == null)
            {
                int count = Table("accounts").Count + 1;
                account = new JObject
                {
                    ["id"] = NewKey(api == "gshare" ? (v1 ? "org" : "ws") : "org"),
                    ["api"] = api,
                    ["kind"] = kind,
                    ["identity"] = identity,
                    ["name"] = $"stand-in {api} {count}",
                    ["clinic_id"] = NewKey("clinic"),
                    ["config"] = new JObject(),
                    ["created_at"] = Now(),
                };
                // Only v1 accounts get a user, named from name, then email, then login_id, else
                // "user".
                if (v1)
                {
                    account["user"] = new JObject
                    {
                        ["key"] = NewKey("user"),
                        ["name"] = (string)(body["name"] ?? body["email"] ?? body["login_id"]) ?? "user",
                        ["email"] = (string)body["email"] ?? "",
                    };
                }
                Table("accounts")[(string)account["id"]] = account;
            }
            // v2 sign-ins get both an access and a refresh token; v1 sign-ins get only an access
            // token.
            var answer = SignInAnswer(account, Issue(api, account, "access"), v1 ? null : Issue(api, account, "refresh"));
            Save("sign-in of " + account["id"], answer);
            c.Reply(200, answer);
        }

        /// <summary>
        /// Builds the sign-in reply for an account, shaped by API and kind; refresh is left out
        /// when null.
        /// </summary>
        static JObject SignInAnswer(JObject account, string token, string refresh)
        {
            var d = new JObject { ["token"] = token };
            if (refresh != null)
            {
                d["refresh_token"] = refresh;
            }
            string api = (string)account["api"];
            // A G-Share v1 sign-in answers with organization and user and no clinic id, and
            // returns early.
            if (api == "gshare" && (string)account["kind"] == "v1")
            {
                d["organization"] = new JObject { ["name"] = account["name"], ["key"] = account["id"] };
                d["user"] = account["user"];
                return Data(d);
            }
            // All other shapes carry the clinic id; the account id appears as workspace key for
            // G-Share v2, as route_key for CareNavi and as public_id for SubKarte.
            d["g_plus_oc_clinic_id"] = account["clinic_id"];
            if (api == "gshare")
            {
                d["workspace"] = new JObject { ["key"] = account["id"], ["name"] = account["name"] };
                d["config"] = account["config"];
            }
            else if (api == "carenavi")
            {
                d["organization"] = new JObject { ["name"] = account["name"], ["route_key"] = account["id"] };
            }
            else
            {
                d["organization"] = new JObject { ["name"] = account["name"], ["public_id"] = account["id"], ["g_plus_oc_clinic_id"] = account["clinic_id"] };
            }
            return Data(d);
        }

        static string Issue(string api, JObject account, string kind)
        {
            // Tokens are the kind plus a 32-digit hex GUID, such as "access-" followed by 32 hex
            // digits, so the kind can be read from the prefix as well as from the stored entry.
            string token = kind + "-" + Guid.NewGuid().ToString("N");
            // Tokens are stored with API, account and kind; nothing here expires them, only the v1
            // expire and renew routes remove them.
            Table("tokens")[token] = new JObject { ["api"] = api, ["account"] = account["id"], ["kind"] = kind, ["issued_at"] = Now() };
            return token;
        }

        static string Bearer(Call c)
        {
            string h = c.Header("Authorization") ?? "";
            // "Bearer " is seven characters; any other scheme or a missing header gives null,
            // while "Bearer " with nothing after it gives an empty string.
            return h.StartsWith("Bearer ") ? h.Substring(7).Trim() : null;
        }

        static string BasicUser(Call c)
        {
            string h = c.Header("Authorization") ?? "";
            if (!h.StartsWith("Basic "))
            {
                return null;
            }
            // Convert.FromBase64String throws FormatException for text that is not valid Base64.
            string pair = Encoding.ASCII.GetString(Convert.FromBase64String(h.Substring(6).Trim()));
            int colon = pair.IndexOf(':');
            // The first colon splits user and password, so a user name cannot contain a colon;
            // "u:p" has colon 1 and length 3 and passes, while "u:" or ":p" gives 401.
            Need(colon > 0 && colon < pair.Length - 1, 401, "empty user or password");
            return pair.Substring(0, colon);
        }

        // A bearer token this server issued for this API, or any non-empty Basic user/password; else 401.
        static void Authorize(Call c, string api)
        {
            // Any non-empty Basic user and password passes for every API without being checked
            // against an account.
            if (BasicUser(c) != null)
            {
                return;
            }
            string token = Bearer(c) ?? "";
            var entry = Table("tokens")[token] as JObject;
            // Only access tokens pass; a refresh token or a token issued for another API gets 401.
            Need(entry != null && (string)entry["api"] == api && (string)entry["kind"] == "access", 401, "token not issued by this server");
        }

        /// <summary>
        /// Matches the method and the segments of r against pattern, where each "*" matches one
        /// segment.
        /// </summary>
        static bool Match(Call c, string method, string[] r, string pattern, out string[] args)
        {
            string[] p = pattern.Split('/');
            args = null;
            // The segment count must match exactly, so a pattern never matches a longer or shorter
            // path.
            if (c.Method != method || p.Length != r.Length)
            {
                return false;
            }
            for (int i = 0; i < p.Length; i++)
            {
                if (p[i] != "*" && p[i] != r[i])
                {
                    return false;
                }
            }
            args = Enumerable.Range(0, p.Length).Where(i => p[i] == "*").Select(i => r[i]).ToArray();
            return true;
        }

        static JObject Account(string api, string id)
        {
            // The account must belong to this API, so an organization id from one API gives 404
            // under another.
            var account = Table("accounts")[id ?? ""] as JObject;
            Need(account != null && (string)account["api"] == api, 404, "unknown organization or workspace " + id);
            return account;
        }

        static JObject Node(string key, string type)
        {
            var node = Table("nodes")[key ?? ""] as JObject;
            // A null type accepts a node of any type.
            Need(node != null && (type == null || (string)node["type"] == type), 404, "unknown node " + key);
            return node;
        }

        static JObject NewNode(string type, string parent, string workspace, JObject fields)
        {
            // The fields are cloned so the caller's body is not changed, and key, type, parent,
            // workspace and time are set afterwards so the fields cannot override them.
            var node = (JObject)fields.DeepClone();
            node["key"] = NewKey(type == "directory" ? "dir" : "file");
            node["type"] = type;
            node["parent_key"] = parent;
            node["workspace_key"] = workspace;
            node["created_at"] = Now();
            Table("nodes")[(string)node["key"]] = node;
            return node;
        }

        // Keeps a patient sent by number (patient_number, patient_code or karte_number); a G-Share patient gets an entry node.
        static JObject SavePatient(string api, string scope, JObject body, bool entryNode)
        {
            // The first non-empty of the three fields is the number, checked in that order.
            string number = new[] { "patient_number", "patient_code", "karte_number" }.Select(f => (string)body[f]).FirstOrDefault(v => !string.IsNullOrEmpty(v));
            Need(number != null, 422, "patient number is required");
            // Patients are keyed per API and scope, such as "gshare/ws-1/123", so the same number
            // in two workspaces is two patients.
            string key = $"{api}/{scope}/{number}";
            var old = Table("patients")[key] as JObject;
            var patient = (JObject)body.DeepClone();
            // Sending the same number again replaces the stored fields but keeps the first id,
            // created_at and entry node; only updated_at changes.
            patient["id"] = old?["id"] ?? NewKey("patient");
            patient["created_at"] = old?["created_at"] ?? Now();
            patient["updated_at"] = Now();
            if (entryNode)
            {
                // The entry node is a top-level directory named after the patient number, in the
                // scope's workspace.
                patient["entry_node_key"] = old?["entry_node_key"] ?? NewNode("directory", null, scope, new JObject { ["name"] = number })["key"];
            }
            Table("patients")[key] = patient;
            Save("patient " + key, patient);
            return patient;
        }

        static void SaveLatest(Call c, string api, string scope)
        {
            var list = (JObject)c.Json().DeepClone();
            list["received_at"] = Now();
            // Each call replaces the previous list for this API and scope.
            Table("latest_patients")[$"{api}/{scope}"] = list;
            Save($"latest patients {api}/{scope}", list);
            c.Reply(200, Data(list));
        }

        // Upload keys for the S3 stand-in; a new key pair each time, which S3 requests must then carry.
        static JObject S3Config()
        {
            // The key id is the 11-letter prefix plus 9 upper-case hex digits of a GUID, 20
            // characters in all.
            string id = "AKIASTANDIN" + Guid.NewGuid().ToString("N").Substring(0, 9).ToUpperInvariant();
            // Thirty random bytes give a 40-character Base64 secret.
            var bytes = new byte[30];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(bytes);
            }
            var credential = new JObject { ["secret_access_key"] = Convert.ToBase64String(bytes), ["session_token"] = "session-" + Guid.NewGuid().ToString("N"), ["issued_at"] = Now() };
            // Credentials are stored by key id so later S3 requests can be checked against them.
            Table("s3_credentials")[id] = credential;
            return new JObject { ["access_key_id"] = id, ["secret_access_key"] = credential["secret_access_key"], ["session_token"] = credential["session_token"], ["bucket"] = bucket };
        }

        static void NeedObject(string key)
        {
            // The object must already be in the bucket, so the client has to upload to S3 between
            // getting an upload config and registering the file; otherwise 422.
            Need(!string.IsNullOrEmpty(key) && File.Exists(ObjectPath(bucket, key)), 422, "object not uploaded: " + key);
        }

        static JObject With(JObject value, string name, JToken extra)
        {
            // Works on a copy, so the stored or received object is not changed.
            var copy = (JObject)value.DeepClone();
            copy[name] = extra;
            return copy;
        }

        static bool Gshare(Call c, string[] r)
        {
            string[] a;
            // GET requests have no body read, so body lookups below give null for them.
            JObject body = c.Method == "GET" ? new JObject() : c.Json();
            // v2
            if (Match(c, "GET", r, "ag-workspaces/*/ag-patients/*/entry-node", out a))
            {
                Account("gshare", a[0]);
                // a[1] is the patient number, the same number SavePatient used in the key.
                var patient = Table("patients")[$"gshare/{a[0]}/{a[1]}"];
                Need(patient != null, 404, "patient not registered: " + a[1]);
                c.Reply(200, Data(Node((string)patient["entry_node_key"], "directory")));
            }
            else if (Match(c, "POST", r, "ag-workspaces/*/ag-patients", out a))
            {
                Account("gshare", a[0]);
                c.Reply(200, Data(SavePatient("gshare", a[0], body, true)));
            }
            else if (Match(c, "PUT", r, "ag-workspaces/*/latest_patients", out a))
            {
                Account("gshare", a[0]);
                SaveLatest(c, "gshare", a[0]);
            }
            else if (Match(c, "POST", r, "directory-nodes/*/files/upload-config", out a))
            {
                var dir = Node(a[0], "directory");
                // The object key is gshare/{workspace}/{directory}/{new obj key}/{name}; the
                // client uploads there and then sends it to the files route.
                string key = $"gshare/{dir["workspace_key"]}/{a[0]}/{NewKey("obj")}/{SafeName((string)body["name"])}";
                c.Reply(200, Data(new JObject { ["s3_config"] = S3Config(), ["s3_object_key"] = key }));
            }
            else if (Match(c, "POST", r, "directory-nodes/*/files", out a))
            {
                var dir = Node(a[0], "directory");
                NeedObject((string)body["s3_object_key"]);
                // The file node keeps every field of the body, including the s3_object_key just
                // checked.
                var file = NewNode("file", a[0], (string)dir["workspace_key"], body);
                Save("file node " + file["key"], file);
                c.Reply(200, Data(file));
            }
            else if (Match(c, "GET", r, "nodes/*/thumbnail/upload-config", out a))
            {
                var node = Node(a[0], null);
                // The thumbnail name comes from the query string, since this is a GET without a
                // body.
                string key = $"gshare/{node["workspace_key"]}/{a[0]}/thumbnail/{NewKey("obj")}/{SafeName(c.Query["name"])}";
                c.Reply(200, Data(new JObject { ["s3_config"] = S3Config(), ["s3_object_key"] = key }));
            }
            else if (Match(c, "PUT", r, "nodes/*/thumbnail", out a))
            {
                var node = Node(a[0], null);
                NeedObject((string)body["s3_object_key"]);
                // The whole body becomes the node's thumbnail, replacing any earlier one.
                node["thumbnail"] = body;
                Save("thumbnail of " + a[0], body);
                c.Reply(200, Data(node));
            }
            else if (Match(c, "PUT", r, "nodes/*/meta-data", out a))
            {
                var node = Node(a[0], null);
                // A body with a meta_data field stores that field; otherwise the whole body is
                // stored.
                node["meta_data"] = body["meta_data"] ?? body;
                Save("meta data of " + a[0], node["meta_data"]);
                c.Reply(200, Data(node));
            }
            // v1
            else if (Match(c, "POST", r, "organizations/auth/token/expire", out a))
            {
                // This route is reached only after Authorize, so with a bearer token it removes a
                // valid access token; with Basic credentials Bearer is null and nothing is
                // removed, yet the answer is still 200.
                Table("tokens").Remove(Bearer(c) ?? "");
                Save("expired token", Bearer(c) ?? "");
                c.Reply(200, Data(new JObject()));
            }
            else if (Match(c, "POST", r, "organizations/auth/token/renew", out a))
            {
                // With Basic credentials there is no bearer token, so renew answers 401.
                var old = Table("tokens")[Bearer(c) ?? ""] as JObject;
                Need(old != null, 401, "renew needs a bearer token");
                var account = (JObject)Table("accounts")[(string)old["account"]];
                // The old token is removed before the new one is issued, so renewing always leaves
                // exactly one token in its place.
                Table("tokens").Remove(Bearer(c));
                var answer = Data(new JObject { ["token"] = Issue("gshare", account, "access") });
                Save("renewed token of " + account["id"], answer);
                c.Reply(200, answer);
            }
            else if (Match(c, "GET", r, "organizations/*/workspaces/syncs/attachable", out a))
            {
                Account("gshare", a[0]);
                // An empty or missing identifier lists every sync workspace of the organization.
                string identifier = c.Query["identifier"] ?? "";
                var found = Table("workspaces").Properties().Select(p => p.Value)
                    .Where(w => (string)w["organization_key"] == a[0] && (identifier == "" || (string)w["identifier"] == identifier));
                c.Reply(200, Data(new JArray(found)));
            }
            else if (Match(c, "POST", r, "organizations/*/workspaces/syncs", out a))
            {
                Account("gshare", a[0]);
                var ws = (JObject)body.DeepClone();
                // Sync workspaces are kept in their own table, apart from the accounts, with a new
                // key and a name that defaults to that key.
                ws["key"] = NewKey("ws");
                ws["name"] = (string)body["name"] ?? (string)ws["key"];
                ws["organization_key"] = a[0];
                // Each new workspace gets a top-level directory node as its entry, named like the
                // workspace.
                ws["entry_node_key"] = NewNode("directory", null, (string)ws["key"], new JObject { ["name"] = ws["name"] })["key"];
                ws["devices"] = new JArray();
                Table("workspaces")[(string)ws["key"]] = ws;
                Save("workspace " + ws["key"], ws);
                c.Reply(200, Data(ws));
            }
            else if (Match(c, "PUT", r, "workspaces/*/device/attach", out a))
            {
                var ws = Table("workspaces")[a[0]] as JObject;
                Need(ws != null, 404, "unknown workspace " + a[0]);
                ((JArray)ws["devices"]).Add(With(body, "attached_at", Now()));
                Save("device of workspace " + a[0], body);
                c.Reply(200, Data(ws));
            }
            else if (Match(c, "GET", r, "workspaces/*/nodes", out a))
            {
                Need(Table("workspaces")[a[0]] != null, 404, "unknown workspace " + a[0]);
                // Lists directories and files of the workspace alike; a node without a trashed
                // flag counts as not trashed.
                var nodes = Table("nodes").Properties().Select(p => p.Value)
                    .Where(n => (string)n["workspace_key"] == a[0] && (bool?)n["trashed"] != true);
                c.Reply(200, Data(new JArray(nodes)));
            }
            else if (Match(c, "POST", r, "directory-nodes/*/directories", out a))
            {
                var dir = Node(a[0], "directory");
                var created = NewNode("directory", a[0], (string)dir["workspace_key"], body);
                Save("directory node " + created["key"], created);
                c.Reply(200, Data(created));
            }
            else if (Match(c, "POST", r, "directory-nodes/*/files/prepare-for-store", out a))
            {
                var dir = Node(a[0], "directory");
                var file = NewNode("file", a[0], (string)dir["workspace_key"], body);
                file["status"] = "storing";
                // The file starts as "storing" with its object key fixed now:
                // gshare/{workspace}/{file key}/{name}.
                file["s3_object_key"] = $"gshare/{dir["workspace_key"]}/{file["key"]}/{SafeName((string)body["name"])}";
                Save("file node " + file["key"], file);
                var answer = With(file, "s3_config", S3Config());
                // The completion URL keeps the caller's version segment, such as
                // {base}/gshare/api/v1/file-nodes/{file key}/store/success.
                answer["end_process_url"] = $"{c.BaseUrl}/gshare/api/{c.Segments[2]}/file-nodes/{file["key"]}/store/success";
                c.Reply(200, Data(answer));
            }
            else if (Match(c, "POST", r, "file-nodes/*/store/success", out a) || Match(c, "POST", r, "file-nodes/*/update/success", out a))
            {
                var file = Node(a[0], "file");
                // After prepare-for-update the pending key wins; for a first store the key from
                // prepare-for-store is used.
                string key = (string)(file["pending_s3_object_key"] ?? file["s3_object_key"]);
                NeedObject(key);
                file["s3_object_key"] = key;
                // Only once the uploaded object exists is the pending key promoted and removed, so
                // a failed update leaves the old object key in place.
                file.Remove("pending_s3_object_key");
                file["status"] = "stored";
                file["stored_with"] = body;
                Save("stored file " + a[0], file);
                c.Reply(200, Data(file));
            }
            else if (Match(c, "POST", r, "file-nodes/*/store/failed", out a))
            {
                var file = Node(a[0], "file");
                // A failed store only sets the status; the node stays and still appears in the
                // workspace listing.
                file["status"] = "failed";
                Save("failed file " + a[0], file);
                c.Reply(200, Data(file));
            }
            else if (Match(c, "POST", r, "file-nodes/*/prepare-for-update", out a))
            {
                var file = Node(a[0], "file");
                // The new version gets its own key segment, so the old object is not overwritten;
                // the name is the body's, else the file's current name.
                file["pending_s3_object_key"] = $"gshare/{file["workspace_key"]}/{a[0]}/{NewKey("v")}/{SafeName((string)(body["name"] ?? file["name"]))}";
                file["update"] = body;
                Save("update of file " + a[0], file);
                var answer = With(file, "s3_config", S3Config());
                answer["s3_object_key"] = file["pending_s3_object_key"];
                c.Reply(200, Data(answer));
            }
            else if (Match(c, "PUT", r, "nodes/*/rename", out a))
            {
                var node = Node(a[0], null);
                // A missing or empty name gives 422 and leaves the node unchanged.
                Need(!string.IsNullOrEmpty((string)body["name"]), 422, "name is required");
                node["name"] = body["name"];
                Save("renamed node " + a[0], node);
                c.Reply(200, Data(node));
            }
            else if (Match(c, "PUT", r, "nodes/*/move", out a))
            {
                // Nothing in the repository calls move: any body value that names a directory node becomes the parent.
                var node = Node(a[0], null);
                // The first body value, in property order, that is the key of a directory node
                // other than the node itself becomes the parent.
                string parent = body.Properties().Select(p => p.Value.ToString())
                    .FirstOrDefault(v => v != a[0] && (string)Table("nodes")[v]?["type"] == "directory");
                Need(parent != null, 422, "no directory node key in the body");
                node["parent_key"] = parent;
                Save("moved node " + a[0], node);
                c.Reply(200, Data(node));
            }
            else if (Match(c, "PUT", r, "nodes/*/move-to-trash", out a))
            {
                var node = Node(a[0], null);
                // Only this node is flagged; its children keep their state and Node still finds
                // the trashed node.
                node["trashed"] = true;
                Save("trashed node " + a[0], node);
                c.Reply(200, Data(node));
            }
            else if (Match(c, "GET", r, "node-storages/config", out a) || Match(c, "GET", r, "storage/config", out a))
            {
                // Both paths answer a fresh key pair on each call.
                c.Reply(200, Data(S3Config()));
            }
            else if (Match(c, "POST", r, "error-logs", out a))
            {
                // Error logs are kept in order of arrival, each with the time received.
                var entry = With(body, "received_at", Now());
                List("error_logs").Add(entry);
                Save("error log", entry);
                c.Reply(200, Data(entry));
            }
            else
            {
                return false;
            }
            return true;
        }

        static bool CareNavi(Call c, string[] r)
        {
            string[] a;
            JObject body = c.Method == "GET" ? new JObject() : c.Json();
            // CareNavi takes the latest patient list by POST, where G-Share takes it by PUT.
            if (Match(c, "POST", r, "organizations/*/ag_patients/latest_patients", out a))
            {
                Account("carenavi", a[0]);
                SaveLatest(c, "carenavi", a[0]);
            }
            else if (Match(c, "POST", r, "organizations/*/ag-patients", out a) || Match(c, "PUT", r, "organizations/*/ag_patients", out a))
            {
                // Creation uses the hyphenated path with POST and update the underscored path with
                // PUT; both go through SavePatient, and CareNavi patients get no entry node.
                Account("carenavi", a[0]);
                c.Reply(200, Data(SavePatient("carenavi", a[0], body, false)));
            }
            else if (Match(c, "GET", r, "organizations/*/ag_file_outboxes", out a))
            {
                // Files handed to the clinic: whatever a person puts in {data}/outbox/{organization}/.
                Account("carenavi", a[0]);
                string folder = Path.Combine(dataDir, "outbox", a[0]);
                var files = Directory.Exists(folder) ? Directory.GetFiles(folder) : new string[0];
                // This reply is not passed through Data; each file's id is its file name, and size
                // is in bytes.
                c.Reply(200, new JObject { ["ag_files"] = new JArray(files.Select(f => new JObject { ["id"] = Path.GetFileName(f), ["name"] = Path.GetFileName(f), ["size"] = new FileInfo(f).Length })) });
            }
            else if (Match(c, "POST", r, "organizations/*/ag_file_outboxes/*/s3/get_config", out a))
            {
                Account("carenavi", a[0]);
                // a[1] is the id from the listing, that is, the file name.
                string file = Path.Combine(dataDir, "outbox", a[0], SafeName(a[1]));
                Need(File.Exists(file), 404, "no outbox file " + a[1]);
                string key = $"carenavi/{a[0]}/outbox/{SafeName(a[1])}";
                Directory.CreateDirectory(Path.GetDirectoryName(ObjectPath(bucket, key)));
                File.Copy(file, ObjectPath(bucket, key), true);
                c.Reply(200, Data(new JObject { ["s3_config"] = S3Config(), ["s3_object_key"] = key }));
            }
            else
            {
                return false;
            }
            return true;
        }

        static bool SubKarte(Call c, string[] r)
        {
            string[] a;
            JObject body = c.Method == "GET" ? new JObject() : c.Json();
            string[] kinds = { "scans", "questionnaires", "kartes" };
            // The first segment is the organization id, which must be a SubKarte account.
            if (Match(c, "POST", r, "*/patient_visits", out a))
            {
                Account("subkarte", a[0]);
                SaveLatest(c, "subkarte", a[0]);
            }
            else if (Match(c, "POST", r, "organizations/*/ag-patients", out a) || Match(c, "POST", r, "*/patients", out a))
            {
                Account("subkarte", a[0]);
                c.Reply(200, Data(SavePatient("subkarte", a[0], body, false)));
            }
            else if (Match(c, "POST", r, "*/patients/*/*", out a) && kinds.Contains(a[2]))
            {
                // A document for a patient this server does not hold answers 404, so the caller registers the patient and tries again.
                Account("subkarte", a[0]);
                // a[1] is the patient number from the path, matched against the key SavePatient
                // made.
                Need(Table("patients")[$"subkarte/{a[0]}/{a[1]}"] != null, 404, "patient not registered: " + a[1]);
                var record = (JObject)body.DeepClone();
                // The public id's prefix is the kind without its trailing s: scans give scan,
                // questionnaires give questionnaire, kartes give karte.
                record["public_id"] = NewKey(a[2].TrimEnd('s'));
                record["kind"] = a[2];
                record["karte_number"] = a[1];
                // The document and its thumbnail get fixed object keys under the record's public
                // id; the client uploads both and then patches the record's file.
                record["s3_object_key"] = $"subkarte/{a[0]}/{a[1]}/{record["public_id"]}/{SafeName((string)body["name"])}";
                record["thumbnail_s3_object_key"] = $"subkarte/{a[0]}/{a[1]}/{record["public_id"]}/thumbnail/{SafeName((string)body["thumbnail_name"])}";
                record["status"] = "registered";
                Table("records")[(string)record["public_id"]] = record;
                Save(a[2] + " record " + record["public_id"], record);
                var config = S3Config();
                // The reply shape differs by kind: for kartes, s3_config and karte are each passed
                // through Data at the top level; for scans and questionnaires, the whole object is
                // passed through Data once.
                if (a[2] == "kartes")
                {
                    c.Reply(200, new JObject { ["s3_config"] = Data(config), ["karte"] = Data(record) });
                }
                else
                {
                    c.Reply(200, Data(new JObject { ["s3_config"] = config, [a[2] == "scans" ? "scan" : "questionnaire"] = record }));
                }
            }
            else if (Match(c, "PATCH", r, "*/patients/*/*/*/file", out a) && kinds.Contains(a[2]))
            {
                var record = Table("records")[a[3]] as JObject;
                // The record must match the kind and patient number in the path as well as the id,
                // else 404.
                Need(record != null && (string)record["kind"] == a[2] && (string)record["karte_number"] == a[1], 404, "unknown record " + a[3]);
                // Both the document and its thumbnail must already be uploaded before the record
                // is marked stored.
                NeedObject((string)body["s3_object_key"]);
                NeedObject((string)body["thumbnail_s3_object_key"]);
                record["file"] = body;
                record["status"] = "stored";
                Save(a[2] + " file " + a[3], record);
                c.Reply(200, Data(record));
            }
            else
            {
                return false;
            }
            return true;
        }
    }
}
