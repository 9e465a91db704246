/*
 * Applies one set of size, quota, timeout and streaming limits to WCF bindings: a NetTcpBinding,
 * an HTTP binding, or a custom binding passed as its encoder and HTTP transport elements. Each
 * overload sets the buffer limits to 16777215 bytes and the reader quotas to depth 32 with 4194304
 * for arrays and strings. It also sets the same namespace on the binding. With streamIO it lifts
 * the received-message cap and switches to streamed transfer with one-hour timeouts.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Configuration;
using MelnoTec.Common;

namespace MelnoTec.DMS
{
    internal class WCFGlobals
    {
        /// <summary>
        /// One hour, used as send and receive timeout for streamed transfers.
        /// </summary>
        public static readonly TimeSpan StreamTimeout = new TimeSpan(1, 0, 0);

        /// <summary>
        /// 4194304 bytes = 4 MiB; MinHttpBlockSize below is 131072 bytes = 128 KiB.
        /// </summary>
        public const int MaxHttpBlockSize = 4194304;

        public const int MinHttpBlockSize = 131072;
        
        /// <summary>
        /// 16777215 = 2^24 − 1 bytes, just under 16 MiB. The setup methods write these numbers as
        /// literals instead of reading the constants, so a change here must be repeated there.
        /// </summary>
        public const int MaxMessageSize = 16777215;

        public WCFGlobals()
        {
        }

        public static void SetupBindingLimits(NetTcpBinding binding, bool streamIO)
        {
            binding.MaxBufferPoolSize = 16777215L;
            binding.MaxBufferSize = 16777215;
            if (streamIO)
            {
                // With streaming the received-message cap is long.MaxValue, so message length is
                // effectively unbounded.
                binding.MaxReceivedMessageSize = 9223372036854775807L;
                binding.SendTimeout = StreamTimeout;
                binding.ReceiveTimeout = StreamTimeout;
                binding.TransferMode = TransferMode.Streamed;
            }
            else
            {
                // In buffered mode the cap equals MaxBufferSize, since the whole message has to
                // fit in the buffer.
                binding.MaxReceivedMessageSize = 16777215L;
            }
            binding.ReaderQuotas.MaxDepth = 32;
            binding.ReaderQuotas.MaxArrayLength = 4194304;
            binding.ReaderQuotas.MaxStringContentLength = 4194304;
            binding.Namespace = al.atn(-1784064463);
        }

        public static void SetupBindingLimits(HttpBindingBase binding, bool streamIO)
        {
            binding.MaxBufferPoolSize = 16777215L;
            binding.MaxBufferSize = 16777215;
            if (streamIO)
            {
                binding.MaxReceivedMessageSize = 9223372036854775807L;
                binding.SendTimeout = StreamTimeout;
                binding.ReceiveTimeout = StreamTimeout;
                binding.TransferMode = TransferMode.Streamed;
            }
            else
            {
                binding.MaxReceivedMessageSize = 16777215L;
            }
            binding.ReaderQuotas.MaxDepth = 32;
            binding.ReaderQuotas.MaxArrayLength = 4194304;
            binding.ReaderQuotas.MaxStringContentLength = 4194304;
            binding.Namespace = al.atn(-1784064463);
        }

        /// <summary>
        /// A custom binding keeps its limits on its elements: buffer and message sizes go on the
        /// transport, timeouts on the binding.
        /// </summary>
        public static void SetupBindingLimits(Binding binding, MessageEncodingBindingElement encoder, HttpTransportBindingElement transport, bool streamIO)
        {
            transport.MaxBufferPoolSize = 16777215L;
            transport.MaxBufferSize = 16777215;
            if (streamIO)
            {
                transport.MaxReceivedMessageSize = 9223372036854775807L;
                binding.SendTimeout = StreamTimeout;
                binding.ReceiveTimeout = StreamTimeout;
                transport.TransferMode = TransferMode.Streamed;
            }
            else
            {
                transport.MaxReceivedMessageSize = 16777215L;
            }
            // Reader quotas are set only for text or MTOM encoders; any other encoder keeps its
            // own quotas.
            if (encoder is TextMessageEncodingBindingElement)
            {
                TextMessageEncodingBindingElement textMessageEncodingBindingElement = encoder as TextMessageEncodingBindingElement;
                textMessageEncodingBindingElement.ReaderQuotas.MaxDepth = 32;
                textMessageEncodingBindingElement.ReaderQuotas.MaxArrayLength = 4194304;
                textMessageEncodingBindingElement.ReaderQuotas.MaxStringContentLength = 4194304;
            }
            else if (encoder is MtomMessageEncodingBindingElement)
            {
                (encoder as MtomMessageEncodingBindingElement).MaxBufferSize = 16777215;
                // MTOM also gets the 16777215-byte buffer limit before its quotas are set.
                MtomMessageEncodingBindingElement mtomMessageEncodingBindingElement = encoder as MtomMessageEncodingBindingElement;
                mtomMessageEncodingBindingElement.ReaderQuotas.MaxDepth = 32;
                mtomMessageEncodingBindingElement.ReaderQuotas.MaxArrayLength = 4194304;
                mtomMessageEncodingBindingElement.ReaderQuotas.MaxStringContentLength = 4194304;
            }
            binding.Namespace = al.atn(-1784064463);
        }
    }
}
