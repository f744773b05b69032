/*
 * Publishes two remote objects over an IPC server channel so that other local processes can call
 * them by URI. StartThread must run once before clients connect, and any failure during
 * registration is only logged.
 */
using System;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using ZalriTix_Queue_Service.Models;
using ZalriTix_Library.Enums;
using ZalriTix_Library.Models;
using ZalriTix_Library.Services;


namespace ZalriTix_Queue_Service.Services
{
    public class ipcServer
    {
        // class変数xmlRemoteObjectにインスタンスを作成(このクラスでインスタンスを保持しないとack情報ou ないとrpcサーバが落ちます。)
        public static IpcRemoteUploadObject xmlRemoteObject { get; set; }
        /// <summary>
        /// Held in a static property for the same reason as xmlRemoteObject, published under the
        /// URI "workspace".
        /// </summary>
        public static IpcRemoteWorkspaceObject wsRemoteObject { get; set; }

        public static void StartThread()
        {
            // データチャネルを登録。
            try
            {
                // "ipcZalriTix" is the port name clients must use; passing true asks for a secure
                // channel, and registering the same name twice throws into the catch below.
                var channel = new IpcServerChannel("ipcZalriTix");
                ChannelServices.RegisterChannel(channel, true);

                // RemotingServicesにオブジェクトとして登録。
                // 登録する際、クライアントが読み込む情報を指定する
                // xmlPath
                xmlRemoteObject = new IpcRemoteUploadObject();
                // Marshal publishes this existing instance under "xmlPath", so every client call
                // reaches the same object.
                RemotingServices.Marshal(xmlRemoteObject, "xmlPath", typeof(IpcRemoteUploadObject));
                GC.KeepAlive(xmlRemoteObject);
                // crtworkspace
                wsRemoteObject = new IpcRemoteWorkspaceObject();
                RemotingServices.Marshal(wsRemoteObject, "workspace", typeof(IpcRemoteWorkspaceObject));
                GC.KeepAlive(wsRemoteObject);
            }
            catch (Exception ex)
            {
                loggerService.Exception(ex);
            }

        }
    }
}
