/*
 * Holds the names and limits for local inter-process calls over WCF named pipes.
 * SetupBindingLimits applies a common set of sizes, timeouts and reader quotas to a
 * NetNamedPipeBinding. When stream IO is requested, it switches the binding to streamed transfer
 * with no cap on received message size.
 */
using System;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceModel;
using System.Xml.Serialization;

namespace MelnoTec.DMS
{
    class IPCGlobals
    {
        public const string Namespace                = "http://schemas.melnotec.example/TelneTec/";
        public const string ApplicationId            = "com.melnotec.melvevo";
        public const string NotificationsApplicationId = "com.melnotec.melvevo.notifications";
        public const string IPCAccessApplicationId   = "com.melnotec.sme.ipcappaccess";
        public const string IPCServerPortBase        = "com.melnotec.sme.server";

        public const int    MaxBlockSize        = 4 * 1024 * 1024;
        /// <summary>
        /// 16 MiB minus one, which is 16,777,215 bytes. It serves as the buffer pool size, the
        /// buffer size and the non-streamed received-message cap.
        /// </summary>
        public const int    MaxMessageSize      = 16 * 1024 * 1024 - 1;

        /// <summary>
        /// One hour, used as both the send timeout and the receive timeout.
        /// </summary>
        private static readonly TimeSpan SendAndReceiveTimeout = new TimeSpan(1, 0, 0); 

        /// <summary>
        /// Must be called before the binding is used to open a channel or host. Changes made after
        /// that point do not affect channels that are already open.
        /// </summary>
        public static void SetupBindingLimits(NetNamedPipeBinding binding, bool streamIO = false)
        {
            binding.MaxBufferPoolSize = MaxMessageSize;
            binding.MaxBufferSize = MaxMessageSize;
            binding.SendTimeout = SendAndReceiveTimeout;
            binding.ReceiveTimeout = SendAndReceiveTimeout;

            if (!streamIO)
            {
                binding.MaxReceivedMessageSize = MaxMessageSize;
            }
            // If stream IO required, we can receive any message size without all limits need to be changed
            else
            {
                // Int64.MaxValue removes any practical cap on the streamed body. MaxBufferSize
                // stays at the limit set above.
                binding.MaxReceivedMessageSize = Int64.MaxValue;
                binding.TransferMode = TransferMode.Streamed;
            }

            // Even when a message is accepted, any single array or string over 4,194,304 bytes or
            // characters fails to deserialize. Nesting deeper than 32 levels fails as well.
            binding.ReaderQuotas.MaxDepth = 32;
            binding.ReaderQuotas.MaxArrayLength = MaxBlockSize;
            binding.ReaderQuotas.MaxStringContentLength = MaxBlockSize;
            binding.Namespace = Namespace;
        }
    }
}
