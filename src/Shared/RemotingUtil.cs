/*
 * Helpers for .NET remoting over IPC. A running program serves a ServiceObject, which hands every
 * request to the static RequestHandler. A client registers an IPC client channel and connects by
 * URL, and UnregisterChannels removes every channel registered in the app domain.
 */
using System;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;

namespace Shared
{
    internal static class RemotingUtil
    {
        // The object that a running program serves over IPC; its callers hold only a proxy.
        public class ServiceObject : MarshalByRefObject
        {
            public static Func<object, object> RequestHandler { get; set; }

            public object ProcessRequest(object request)
            {
                // RequestHandler is static, so every instance in the app domain shares one
                // handler. With none set, the call throws.
                return RequestHandler(request);
            }
        }

        public static void RegisterIpcClientChannel()
        {
            ChannelServices.RegisterChannel(new IpcClientChannel(), false);
        }

        public static void UnregisterChannels()
        {
            foreach (var channel in ChannelServices.RegisteredChannels)
                ChannelServices.UnregisterChannel(channel);
        }
    }
}
