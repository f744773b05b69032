using System;
using System.Collections.Specialized;
using ZalriTix_Library.Enums;

namespace ZalriTix_Queue_Service.Models
{
    /// <summary>
    /// Registered by ipcServer as "workspace": creates the sync workspace of the signed-in
    /// organization (v1 workspaces, post) and answers its key.
    /// </summary>
    public class IpcRemoteWorkspaceObject : MarshalByRefObject
    {
        public string crtWorkspace(NameValueCollection requestData)
        {
            using (var https = new ZalriTix_Library.Services.v1.httpsService())
            {
                https.workspaces(structures.httpMethod.post, requestData);
            }
            ZalriTix_Library.Properties.Settings.Default.Save();
            return ZalriTix_Library.Properties.Settings.Default.workspaceId;
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }
    }
}
